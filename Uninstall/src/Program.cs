/*
 * Removes a per-user install of Weltaria Live in two stages. A plain run asks for confirmation; a
 * run with --qa and a sandbox path skips the prompt. Either way it copies its own executable into
 * a fresh temp folder, starts that copy with --remove, the target folder, the mode and its own
 * process id, then exits. The copy waits for that process and checks the folder, its uninstall
 * registry entry and its files. It refuses to go on while the installed exe is running. It then
 * deletes the known files and the key, and outside QA mode also the shortcuts and protocol
 * handler, with each exit code naming the check that stopped it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32;

internal static class Program
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBox(nint owner, string message, string title, uint flags);

    /// <summary>
    /// This is the only folder a normal-mode removal accepts, compared case-insensitively after
    /// GetFullPath.
    /// </summary>
    private static string InstallDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Programs", InstallIdentity.Brand);

    /// <summary>
    /// Appending the separator keeps a sibling such as "ObronexInstallerQA2" from counting as a
    /// sandbox.
    /// </summary>
    private static bool IsQa(string p) => Path.GetFullPath(p)
        .StartsWith(Path.Combine(Path.GetTempPath(), "ObronexInstallerQA") + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Names each sandbox's uninstall key from the first 12 hex characters of the SHA-256 of the
    /// path's UTF-8 bytes, so the same path string always maps to the same key and any difference
    /// in case or form maps to another.
    /// </summary>
    private static string QaKey(string p) =>
        $@"Software\Microsoft\Windows\CurrentVersion\Uninstall\WeltariaLiveQA{Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(p))).Substring(0, 12)}";

    /// <summary>
    /// Walks from the full path up through every ancestor to the root, skipping ones that don't
    /// exist, and throws if any is a reparse point such as a junction or symbolic link, so the
    /// deletes below never follow a link out of the folder.
    /// </summary>
    private static void SafeDirectory(string path)
    {
        for (var d = new DirectoryInfo(Path.GetFullPath(path)); d != null; d = d.Parent)
            if (d.Exists && d.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new IOException("Le dossier contient un lien : arrêt de la désinstallation.");
    }

    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            // Second stage, run from the temp copy: the arguments are the target folder, "qa" or
            // another mode word, and the launching process id.
            if (args.Length == 4 && args[0] == "--remove")
            {
                var dir = Path.GetFullPath(args[1]);
                bool qa = args[2] == "qa";
                // Exit code 2 covers a QA target outside the sandbox root, or a normal target
                // other than InstallDir.
                if (qa ? !IsQa(dir) : !dir.Equals(InstallDir, StringComparison.OrdinalIgnoreCase)) return 2;
                SafeDirectory(dir);
                var key = qa ? QaKey(dir) : @"Software\Microsoft\Windows\CurrentVersion\Uninstall\WeltariaLive";
                // Returns exit code 4 unless the key exists and its InstallLocation equals the
                // full path exactly; this comparison is case-sensitive, unlike the path check
                // above.
                using (var rk = Registry.CurrentUser.OpenSubKey(key))
                    if (rk?.GetValue("InstallLocation") as string != dir) return 4;
                // Waits up to 10 seconds for the first stage to exit; a process id that no longer
                // exists throws ArgumentException, which is ignored, and an unparsable id skips
                // the wait.
                if (int.TryParse(args[3], out int parent))
                    try { Process.GetProcessById(parent).WaitForExit(10_000); }
                    catch (ArgumentException) { }
                // Shows an error box and returns exit code 3 if a process of that name runs from
                // this folder's exe; processes whose module path can't be read throw
                // Win32Exception and are skipped.
                foreach (var p in Process.GetProcessesByName(InstallIdentity.InternalName))
                    try
                    {
                        if (p.MainModule?.FileName?.Equals(Path.Combine(dir, InstallIdentity.Exe), StringComparison.OrdinalIgnoreCase) ?? false)
                        { MessageBox(0, "Ferme Weltaria Live avant de le désinstaller.", "Obronex", 0x10); return 3; }
                    }
                    catch (System.ComponentModel.Win32Exception) { }
                // Every file is checked before any is deleted, so a reparse point among them (exit
                // code 5) stops the run with nothing removed.
                foreach (var f in new[] { InstallIdentity.Exe, "Uninstall.exe", "LICENSE.txt", "Source.zip", "Weltaria Live.lnk", InstallIdentity.Shortcut })
                {
                    var p = Path.Combine(dir, f);
                    if (File.Exists(p) && File.GetAttributes(p).HasFlag(FileAttributes.ReparsePoint)) return 5;
                }
                foreach (var f in new[] { InstallIdentity.Exe, "Uninstall.exe", "LICENSE.txt", "Source.zip", "Weltaria Live.lnk", InstallIdentity.Shortcut })
                    if (File.Exists(Path.Combine(dir, f))) File.Delete(Path.Combine(dir, f));
                // Passing false lets the call succeed when the key is already gone.
                Registry.CurrentUser.DeleteSubKeyTree(key, false);
                if (!qa)
                {
                    foreach (var s in new[]
                    {
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Weltaria Live.lnk"),
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Weltaria Live.lnk"),
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), InstallIdentity.Shortcut),
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), InstallIdentity.Shortcut)
                    }) if (File.Exists(s)) File.Delete(s);
                    // The protocol handler is removed only when its default command mentions this
                    // folder's exe, so a handler pointing elsewhere stays; the handle is closed
                    // before its tree is deleted.
                    using var cls = Registry.CurrentUser.OpenSubKey(@"Software\Classes\weltaria-live\shell\open\command");
                    if ((cls?.GetValue("") as string)?.Contains(Path.Combine(dir, InstallIdentity.Exe), StringComparison.OrdinalIgnoreCase) ?? false)
                    { cls.Close(); Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\weltaria-live", false); }
                }
                // The folder itself goes only when empty, so any entry outside the file list keeps
                // it.
                if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir);
                if (!qa) MessageBox(0, "Weltaria Live est désinstallé. Tes réglages sont conservés.", "Obronex", 0x40);
                return 0;
            }
            // First stage: --qa with a sandbox path runs without a prompt; otherwise anything but
            // a Yes answer (IDYES is 6) returns 0 with nothing changed.
            bool selfTest = args.Length == 2 && args[0] == "--qa";
            var target = selfTest ? Path.GetFullPath(args[1]) : InstallDir;
            if (selfTest && !IsQa(target)) return 2;
            if (!selfTest && MessageBox(0, "Désinstaller Weltaria Live ? Tes réglages seront conservés.", "Weltaria Live", 0x24) != 6)
                return 0;
            // Running from a copy in a unique temp folder keeps this executable's own file free to
            // delete once this process exits, which the second stage waits for.
            var tmp = Path.Combine(Path.GetTempPath(), "ObronexUninstall", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tmp);
            var copy = Path.Combine(tmp, "cleanup.exe");
            File.Copy(Environment.ProcessPath!, copy);
            var info = new ProcessStartInfo(copy) { UseShellExecute = false };
            // ArgumentList quotes each value, so a target path with spaces reaches the copy as one
            // argument.
            foreach (var a in new[] { "--remove", target, selfTest ? "qa" : "normal", Environment.ProcessId.ToString() })
                info.ArgumentList.Add(a);
            Process.Start(info);
            return 0;
        }
        catch (Exception ex) { MessageBox(0, "Désinstallation interrompue : " + ex.Message, "Obronex", 0x10); return 1; }
    }
}
