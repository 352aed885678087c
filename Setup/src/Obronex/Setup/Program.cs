/*
 * Installs an embedded payload for the current user in one of three modes: from a WPF window,
 * headless with --qa into a folder under the temp QA root, or by rendering the window to a PNG
 * with --preview. Install first checks the target for links and refuses to run while the installed
 * exe is running. It then extracts every archive entry into a staging folder and checks each one's
 * SHA-256 against the embedded JSON before it touches any existing file. Next it swaps the files
 * in, keeping the old ones in staging, and writes the uninstall entry, the shortcuts and, outside
 * QA, the URL protocol. If a step fails after staging begins, the swapped files and the uninstall
 * entry are put back, and the staging folder is then emptied and removed.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
namespace Obronex.Setup;

static class Program
{
    /// <summary>
    /// This is a per-user folder under LocalApplicationData\Programs and is recomputed on each
    /// access. Outside QA, Install refuses any target that is not this exact path.
    /// </summary>
    static string InstallDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Weltaria Live");
    /// <summary>
    /// This is the exact set of payload entries. The archive must hold exactly these, the JSON must
    /// give a hash for each, and both swap loops and the rollback follow this list.
    /// </summary>
    static readonly string[] Files = [InstallIdentity.Exe, "Uninstall.exe", "Source.zip", "LICENSE.txt"];
    /// <summary>
    /// Each QA target gets its own uninstall entry, named with the first 12 hex characters of the
    /// SHA-256 of the UTF-8 path.
    /// </summary>
    internal static string QaKey(string path) => $@"Software\Microsoft\Windows\CurrentVersion\Uninstall\WeltariaLiveQA{Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(path))).Substring(0,12)}";
    /// <summary>
    /// A missing embedded resource becomes an IOException with a readable message, so it ends up in
    /// the status text like any other failure.
    /// </summary>
    static Stream Resource(string name) => Assembly.GetExecutingAssembly().GetManifestResourceStream(name) ?? throw new IOException("Fichier d’installation manquant.");
    static void SafeDirectory(string path)
    {
        // This walks from the full path up to the root and aborts at any existing ancestor that is
        // a reparse point. Parts that do not exist yet are skipped, so a folder still to be
        // created passes.
        for (var di = new DirectoryInfo(Path.GetFullPath(path)); di != null; di = di.Parent)
            if (di.Exists && di.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new IOException("Le dossier d’installation contient un lien. Installation interrompue.");
    }
    /// <summary>
    /// The trailing separator keeps a sibling such as ObronexInstallerQA2, and the base folder
    /// itself, from matching.
    /// </summary>
    static bool QaPath(string path) => Path.GetFullPath(path).StartsWith(Path.Combine(Path.GetTempPath(), "ObronexInstallerQA") + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    [STAThread]
    static int Main(string[] args)
    {
        // QA mode shows no window. It exits with 0 on success, 2 when the target is outside the QA
        // root, and 1 on any exception, whose text goes to a file in the temp folder.
        if (args.Length == 2 && args[0] == "--qa")
        {
            try
            {
                var target = Path.GetFullPath(args[1]);
                if (!QaPath(target)) return 2;
                Install(target, false, true);
                return 0;
            }
            catch (Exception ex) { File.WriteAllText(Path.Combine(Path.GetTempPath(),"obronex-setup-qa-error.txt"), ex.ToString()); return 1; }
        }
        var app=new Application();var window=new Window{Title="Installer Weltaria Live",Width=510,SizeToContent=SizeToContent.Height,ResizeMode=ResizeMode.NoResize,WindowStartupLocation=WindowStartupLocation.CenterScreen,Background=new SolidColorBrush(Color.FromRgb(24,29,38)),Foreground=Brushes.White};
        var stack=new StackPanel{Margin=new Thickness(26)};
        stack.Children.Add(new TextBlock{Text="Weltaria Live",FontSize=28,FontWeight=FontWeights.Bold});
        stack.Children.Add(new TextBlock{Text="DPS · Compétences · Progression",Foreground=Brushes.LightSteelBlue,Margin=new Thickness(0,5,0,22)});
        stack.Children.Add(new TextBlock{Text="Installation pour ton compte Windows",FontSize=16,FontWeight=FontWeights.SemiBold});
        stack.Children.Add(new TextBlock{Text=InstallDir,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,8,0,15)});
        var desktop=new CheckBox{Content="Créer un raccourci sur le bureau",Foreground=Brushes.White,IsChecked=true,Margin=new Thickness(0,0,0,12)};stack.Children.Add(desktop);
        stack.Children.Add(new TextBlock{Text=InstallIdentity.Notes, TextWrapping=TextWrapping.Wrap,Foreground=Brushes.LightSteelBlue,Margin=new Thickness(0,0,0,16)});
        var status=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,12)};stack.Children.Add(status);
        var install=new Button{Content="Installer Weltaria Live",Padding=new Thickness(14,9,14,9),HorizontalAlignment=HorizontalAlignment.Left};stack.Children.Add(install);
        // One button serves both jobs: once Tag is "installed", a click launches the installed exe
        // and closes the window.
        install.Click+=async(_,_)=>{
            if(install.Tag as string=="installed"){Process.Start(new ProcessStartInfo(Path.Combine(InstallDir,InstallIdentity.Exe)){UseShellExecute=true});window.Close();return;}
            install.IsEnabled=false;desktop.IsEnabled=false;status.Text="Installation en cours…";
            // The checkbox is read on the UI thread before Task.Run, because WPF controls cannot
            // be touched from the worker thread. On failure the message is shown and both controls
            // are re-enabled for a retry.
            try{var shortcut=desktop.IsChecked==true;await Task.Run(()=>Install(InstallDir,shortcut,false));status.Text="Installation terminée.";install.Content="Ouvrir Weltaria Live";install.IsEnabled=true;install.Tag="installed";}catch(Exception ex){status.Text=ex.Message;install.IsEnabled=true;desktop.IsEnabled=true;}
        };
        window.Content=stack;
        if(args.Length==2 && args[0]=="--preview")
        {
            // The stack is detached from the window because an element can have only one parent.
            // Its foreground is set directly, since it no longer inherits white from the window.
            window.Content=null;stack.SetValue(Control.ForegroundProperty,Brushes.White);var host=new Border{Background=window.Background,Child=stack,Width=510};
            // Measuring with unbounded height and arranging at the desired size gives
            // ActualHeight. At 96 DPI the bitmap's pixels equal device-independent units.
            host.Measure(new Size(510,double.PositiveInfinity));host.Arrange(new Rect(host.DesiredSize));host.UpdateLayout();
            var bitmap=new RenderTargetBitmap(510,(int)Math.Ceiling(host.ActualHeight),96,96,PixelFormats.Pbgra32);bitmap.Render(host);
            var png=new PngBitmapEncoder();png.Frames.Add(BitmapFrame.Create(bitmap));using var file=File.Create(args[1]);png.Save(file);return 0;
        }
        return app.Run(window);
    }
    static void Shortcut(string path,string exe)
    {
        // The shortcut is created through the WScript.Shell COM object via dynamic, and uses icon
        // index 0 of the exe.
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell") ?? throw new IOException("Les raccourcis Windows sont indisponibles."));dynamic link=shell.CreateShortcut(path);link.TargetPath=exe;link.WorkingDirectory=Path.GetDirectoryName(exe);link.IconLocation=exe+",0";link.Description="Weltaria Live";link.Save();
    }
    static void RemoveLegacyShortcut(string folder,string exe)
    {
        // Only an older name than today's goes, so the shortcut just made stays.
        const string legacy="Weltaria Live.lnk";var path=Path.Combine(folder,legacy);
        if(!legacy.Equals(InstallIdentity.Shortcut,StringComparison.OrdinalIgnoreCase)&&File.Exists(path))File.Delete(path);
    }
    static void Install(string target,bool desktop,bool qa)
    {
        SafeDirectory(target);
        // Outside QA the target must equal InstallDir, ignoring case; in QA mode it must sit under
        // the QA root, checked again here.
        if(qa ? !QaPath(target) : !target.Equals(InstallDir,StringComparison.OrdinalIgnoreCase))throw new IOException("Dossier non autorisé.");
        var exe=Path.Combine(target,InstallIdentity.Exe);
        // An IOException raised inside the try still propagates. A Win32Exception from reading
        // MainModule is swallowed, so a process whose module cannot be read does not block the
        // install.
        foreach(var process in Process.GetProcessesByName(InstallIdentity.InternalName))try{if(process.MainModule?.FileName?.Equals(exe,StringComparison.OrdinalIgnoreCase)==true)throw new IOException("Ferme Weltaria Live avant de poursuivre l’installation.");}catch(System.ComponentModel.Win32Exception){}
        // Existing installed files that are links abort the run before anything is created or
        // moved.
        foreach(var file in Files){var path=Path.Combine(target,file);if(File.Exists(path)&&File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))throw new IOException("Un fichier d’installation est un lien.");}
        // The staging folder is placed inside the target with a random name, so later moves stay
        // within the target folder.
        Directory.CreateDirectory(target);var stage=Path.Combine(target,".setup-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(stage);
        // These record progress for the rollback: which old files were set aside, which new ones
        // are in place, and which registry key was written with what earlier version.
        var moved=new List<string>();var created=new List<string>();string? key=null;object? previous=null;
        try
        {
            using var hashes=JsonDocument.Parse(Resource("Payload.json"));using var archive=new ZipArchive(Resource("Payload.zip"));
            // Exactly Files.Length entries with distinct names, combined with the GetEntry lookup
            // below, means the archive holds exactly the four listed names.
            if(archive.Entries.Count!=Files.Length||archive.Entries.Select(e=>e.FullName).Distinct().Count()!=Files.Length)throw new IOException("Archive d’installation invalide.");
            foreach(var file in Files)
            {
                var entry=archive.GetEntry(file)??throw new IOException("Archive incomplète.");var destination=Path.Combine(stage,file);entry.ExtractToFile(destination);
                // If the JSON has no property for the file, GetProperty throws inside the try.
                // ToHexString gives uppercase, hence the case-insensitive comparison.
                var expected=hashes.RootElement.GetProperty(file).GetString();using var stream=File.OpenRead(destination);
                if(!Convert.ToHexString(SHA256.HashData(stream)).Equals(expected,StringComparison.OrdinalIgnoreCase))throw new IOException("Vérification du fichier échouée : "+file);
            }
            foreach(var file in Files)
            {
                // Each existing file is moved to staging as name.old before the new one takes its
                // name, so the rollback can restore it.
                var old=Path.Combine(target,file);if(File.Exists(old)){File.Move(old,Path.Combine(stage,file+".old"));moved.Add(file);}
                File.Move(Path.Combine(stage,file),old);created.Add(file);
            }
            // Build metadata after '+' is dropped, so "1.2.3+abc" becomes "1.2.3"; the constant is
            // used when the exe has no ProductVersion.
            var version=FileVersionInfo.GetVersionInfo(exe).ProductVersion?.Split('+')[0] ?? "0.8.125";
            // The old DisplayVersion is read before CreateSubKey, so the rollback knows whether
            // this run created the key. The QA uninstall command passes --qa and the target.
            key=qa?QaKey(target):$@"Software\Microsoft\Windows\CurrentVersion\Uninstall\{InstallIdentity.RegistryName}";using(var old=Registry.CurrentUser.OpenSubKey(key))previous=old?.GetValue("DisplayVersion");using(var k=Registry.CurrentUser.CreateSubKey(key)){k.SetValue("DisplayName",InstallIdentity.Brand);k.SetValue("DisplayVersion",version);k.SetValue("Publisher","Obronex");k.SetValue("InstallLocation",target);k.SetValue("DisplayIcon",exe);k.SetValue("UninstallString","\""+Path.Combine(target,"Uninstall.exe")+"\""+(qa?" --qa \""+target+"\"":""));k.SetValue("NoModify",1);k.SetValue("NoRepair",1);}
            if(qa)
            {
                // QA puts its shortcut in the target folder and writes no Start menu, desktop or
                // protocol entries.
                Shortcut(Path.Combine(target,InstallIdentity.Shortcut),exe);RemoveLegacyShortcut(target,exe);
            }
            else
            {
                Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),InstallIdentity.Shortcut),exe);
                if(desktop)Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),InstallIdentity.Shortcut),exe);
                RemoveLegacyShortcut(Environment.GetFolderPath(Environment.SpecialFolder.Programs),exe);
                RemoveLegacyShortcut(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),exe);
                // This registers a per-user URL scheme. The empty "URL Protocol" value marks the
                // key as a URL handler, and %1 passes the URL to the exe.
                using var protocol=Registry.CurrentUser.CreateSubKey(@"Software\Classes\"+InstallIdentity.Protocol);protocol.SetValue("","URL:"+InstallIdentity.Brand);protocol.SetValue("URL Protocol","");using var command=protocol.CreateSubKey(@"shell\open\command");command.SetValue("","\""+exe+"\" \"%1\"");
            }
        }
        catch
        {
            // New files are deleted first, so the old ones can move back into their freed names.
            foreach(var file in created)File.Delete(Path.Combine(target,file));
            foreach(var file in moved)File.Move(Path.Combine(stage,file+".old"),Path.Combine(target,file));
            // The uninstall entry goes back too: removed if this run made it, else its old version.
            if(key!=null){if(previous==null)Registry.CurrentUser.DeleteSubKeyTree(key,false);else using(var k=Registry.CurrentUser.CreateSubKey(key))k.SetValue("DisplayVersion",previous);}
            throw;
        }
        finally
        {
            // After a success the staging folder still holds the .old copies, so they are deleted
            // here. Directory.Delete needs the folder to be empty.
            SafeDirectory(stage);
            foreach(var file in Directory.EnumerateFiles(stage)){if(File.GetAttributes(file).HasFlag(FileAttributes.ReparsePoint))throw new IOException("Lien inattendu dans les fichiers temporaires.");File.Delete(file);}
            Directory.Delete(stage);
        }
    }
}
