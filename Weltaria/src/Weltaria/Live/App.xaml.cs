using System.IO;
using System.Text.Json;
using System.Windows;

namespace Weltaria.Live;

public partial class App : Application
{
    private Mutex? instance;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Obronex.Meter.LivePalette.Set("weltaria");
        // Each mode switch needs exactly two arguments, the flag and a path; any other argument
        // count falls through to a normal start.
        if (e.Args.Length == 2 && e.Args[0] == "--self-test")
        {
            try
            {
                File.WriteAllText(e.Args[1], JsonSerializer.Serialize(SelfTest.Run()));
                Shutdown(0);
            }
            catch (Exception error)
            {
                // Failures are written to the same output path as a JSON error object with exit
                // code 1, so a caller can read a result file; where that path can't be written
                // either, such as in a missing folder, exit code 1 alone tells of it.
                try { File.WriteAllText(e.Args[1], JsonSerializer.Serialize(new { error = error.ToString() })); } catch { }
                Shutdown(1);
            }
            return;
        }
        if (e.Args.Length == 2 && e.Args[0] == "--capture-probe")
        {
            // The probe opens no window, so the app would otherwise have no window to keep it
            // running; it stays alive until Probe calls Shutdown.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            _ = Probe(e.Args[1]);
            return;
        }
        if (e.Args.Length == 2 && e.Args[0] == "--preview")
        {
            var preview = new MainWindow(true);
            preview.Preview(e.Args[1]);
            preview.Close();
            Shutdown(0);
            return;
        }
        // Only one normal instance per user name: the named mutex is created owned, and a second
        // launch sees first == false and exits. The test, probe and preview modes return earlier
        // and skip this check.
        instance = new Mutex(true, @"Local\Obronex.WeltariaLive." + Environment.UserName, out var first);
        if (!first)
        {
            MessageBox.Show("Weltaria Live est déjà ouvert.", "Weltaria Live");
            Shutdown();
            return;
        }
        var main = new MainWindow(false);
        MainWindow = main;
        main.Show();
    }

    private async Task Probe(string path)
    {
        try
        {
            using var reader = new WeltariaReader();
            reader.Start();
            // Collects whatever the reader gathers during a fixed five-second window before draining
            // it.
            await Task.Delay(5000);
            File.WriteAllText(path, JsonSerializer.Serialize(new { messages = reader.Drain(), running = false }));
            Shutdown(0);
        }
        catch
        {
            // The task is discarded, so a failure, such as a missing output folder, ends the app
            // here with code 1.
            Shutdown(1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        instance?.Dispose();
        base.OnExit(e);
    }

}
