namespace JalveNix.Launcher;

using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;

/// A second copy while one is open only adds a clock to patch, a folder
/// lock and a pair of update replies fighting over the same files.
public partial class App : Application
{
    private Mutex? instance;

    protected override void OnStartup(StartupEventArgs e)
    {
        // Older data is migrated first; a migration run ends here.
        if (Migration.TryRun(DataRootFromArgs(e.Args), e.Args))
        {
            this.Shutdown();
            return;
        }

        var smoke = e.Args.Contains("--smoke");
        // A smoke run uses its own name, so it can run beside a normal copy. Local\ limits the
        // lock to the current session.
        var name = smoke ? @"Local\JalveNixLauncherSmoke" : @"Local\JalveNixLauncher";
        // The mutex is held until OnExit disposes it; first is false when another copy already
        // created it.
        this.instance = new Mutex(true, name, out var first);

        if (!first)
        {
            MessageBox.Show(
                "Le launcher JalveNix est déjà ouvert. / The JalveNix launcher is already open.",
                "JalveNix");
            this.Shutdown();
            return;
        }

        base.OnStartup(e);
    }

    // The folder given after --data-root, else one under local app data.
    internal static string DataRootFromArgs(string[] args)
    {
        var index = Array.IndexOf(args, "--data-root");
        // A trailing --data-root with no value falls back to the default folder.
        return index >= 0 && index + 1 < args.Length
            ? args[index + 1]
            : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "JalveNix");
    }

    protected override void OnExit(ExitEventArgs e)
    {
        this.instance?.Dispose();
        base.OnExit(e);
    }
}
