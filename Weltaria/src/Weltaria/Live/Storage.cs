/*
 * Keeps finished encounters as JSON files under the local application data folder, one file per
 * encounter, and loads them back newest first. Both saving and loading cap the history at 100
 * files by last write time.
 */
using System.IO;
using System.Text.Json;

namespace Weltaria.Live;

internal static class Storage
{
    internal static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Obronex", "WeltariaLive");
    internal static string History => Path.Combine(Root, "history");

    internal static void Save(Encounter encounter)
    {
        // Encounters with no damage are not written.
        if (encounter.Damage <= 0) return;
        Directory.CreateDirectory(History);
        File.WriteAllText(Path.Combine(History, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + "-" + Guid.NewGuid().ToString("N") + ".json"), JsonSerializer.Serialize(encounter));
        // After each save, files beyond the 100 newest by write time are deleted.
        foreach (var file in new DirectoryInfo(History).GetFiles("*.json").OrderByDescending(f => f.LastWriteTimeUtc).Skip(100)) file.Delete();
    }

    internal static Encounter[] Load()
    {
        if (!Directory.Exists(History)) return Array.Empty<Encounter>();
        // Files over 1,000,000 bytes, or ones that fail to read or parse, become null and are
        // dropped by OfType.
        return new DirectoryInfo(History).GetFiles("*.json").OrderByDescending(f => f.LastWriteTimeUtc).Take(100)
            .Select(f => { try { return f.Length > 1_000_000 ? null : JsonSerializer.Deserialize<Encounter>(File.ReadAllText(f.FullName)); } catch (IOException) { return null; } catch (JsonException) { return null; } })
            .OfType<Encounter>().ToArray();
    }
}
