using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace Weltaria.Tests;

public class InstallTests
{
    static int Uninstall(params string[] args) =>
        (int)typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [args])!;

    [Theory]
    [InlineData("ObronexInstallerQA2")]
    [InlineData("WeltariaLive")]
    public void TheUninstallerLeavesAFolderOutsideItsSandboxAlone(string parent)
    {
        var folder = Path.Combine(Path.GetTempPath(), parent, Guid.NewGuid().ToString("N"));
        var file = Path.Combine(Directory.CreateDirectory(folder).FullName, "Uninstall.exe");
        File.WriteAllText(file, "");
        Assert.Equal(2, Uninstall("--qa", folder));
        Assert.Equal(2, Uninstall("--remove", folder, "qa", "1"));
        Assert.True(File.Exists(file));
        Directory.Delete(folder, true);
    }

    [Fact]
    public void TheSetupCarriesAPayloadThatInstallAccepts()
    {
        var path = typeof(InstallTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "SetupAssembly").Value!;
        var setup = Assembly.LoadFile(Path.GetFullPath(path));
        using var hashes = JsonDocument.Parse(setup.GetManifestResourceStream("Payload.json")!);
        using var archive = new ZipArchive(setup.GetManifestResourceStream("Payload.zip")!);
        string[] files = ["Weltaria Live.exe", "Uninstall.exe", "Source.zip", "LICENSE.txt"];
        Assert.Equal(files.Order(), archive.Entries.Select(e => e.FullName).Order());
        foreach (var file in files)
        {
            using var stream = archive.GetEntry(file)!.Open();
            Assert.Equal(hashes.RootElement.GetProperty(file).GetString(), Convert.ToHexString(SHA256.HashData(stream)), ignoreCase: true);
        }
    }
}
