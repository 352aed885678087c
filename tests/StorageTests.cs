/*
 * Runs Storage against a throwaway data folder. The constructor points XDG_DATA_HOME at a fresh
 * temporary directory, and Dispose clears the variable and deletes that directory, so every test
 * starts with an empty history. Each test saves encounters made by the helper. It then checks the
 * files under Storage.History and what Load returns.
 */
using System.Text.Json;

namespace Weltaria.Tests;

/// <summary>
/// The local application data folder, XDG_DATA_HOME on Linux, points at a temporary folder.
/// </summary>
public class StorageTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory().FullName;
    public StorageTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);

    public void Dispose()
    {
        // The variable is cleared before the folder is deleted, so no later lookup resolves into a
        // removed path.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        Directory.Delete(root, true);
    }

    /// <summary>
    /// Every field except character and damage is fixed, and the single skill carries the whole
    /// damage, so equal arguments give equivalent encounters.
    /// </summary>
    static Encounter Encounter(string character, double damage = 300) =>
        new(DateTimeOffset.UnixEpoch, character, "Mage", 12, damage, [new("Mage_Fireball", damage, 3, 1)]);

    [Fact]
    public void ASavedEncounterLoadsBackEqual()
    {
        Storage.Save(Encounter("Aelis"));
        Assert.StartsWith(root, Storage.History);
        Assert.Equivalent(Encounter("Aelis"), Assert.Single(Storage.Load()), strict: true);
    }

    [Fact]
    public void AnEncounterWithNoDamageIsNotWritten()
    {
        Storage.Save(Encounter("Aelis", 0));
        // With zero damage not even the history folder is created.
        Assert.False(Directory.Exists(Storage.History));
    }

    [Fact]
    public void OnlyTheHundredNewestStay()
    {
        for (var i = 0; i < 100; i++) Storage.Save(Encounter(i.ToString()));
        // Write times a minute apart in saving order, as the file system's clock may give several
        // files the same one.
        foreach (var file in Directory.GetFiles(Storage.History))
            File.SetLastWriteTimeUtc(file, DateTime.UnixEpoch.AddMinutes(int.Parse(JsonSerializer.Deserialize<Encounter>(File.ReadAllText(file))!.Character)));
        // The 101st save must evict one file, and the file for character "0" has the oldest write
        // time.
        Storage.Save(Encounter("100"));
        var loaded = Storage.Load();
        Assert.Equal(100, Directory.GetFiles(Storage.History).Length);
        Assert.DoesNotContain(loaded, e => e.Character == "0");
    }

    [Fact]
    public void AnUnreadableFileIsSkipped()
    {
        Storage.Save(Encounter("Aelis"));
        // A file that is not valid JSON must neither make Load throw nor hide the valid encounter.
        File.WriteAllText(Path.Combine(Storage.History, "broken.json"), "{ pas du json");
        Assert.Equal("Aelis", Assert.Single(Storage.Load()).Character);
    }
}
