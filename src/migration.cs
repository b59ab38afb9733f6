using System.Diagnostics;
using System.IO;

namespace JalveNix.Launcher;

// Le lanceur quitte le dossier d'un jeu pour s'installer dans <données>/Launcher :
// la nouvelle copie est relancée avec le jeu d'origine, et les raccourcis sont
// redirigés vers elle.
public static class Migration
{
    /// <summary>
    /// The files copied to the shared folder. Any that are absent beside the running exe are
    /// skipped.
    /// </summary>
    private static readonly string[] Files =
    [
        "JalveNix.Launcher.exe",
        "JalveNix.Launcher.dll",
        "JalveNix.Launcher.deps.json",
        "JalveNix.Launcher.runtimeconfig.json",
    ];

    // Vrai uniquement en tournant depuis <données>/LE-JEU/versions/<version>/ :
    // retourne aussi le dossier du jeu concerné, pour le relancer.
    private static bool FromGameFolder(string dataRoot, out string gameFolderName)
    {
        gameFolderName = "";
        // BaseDirectory ends with a separator. Trimming it makes GetDirectoryName return the
        // parent: for <data>\AetherionCraft\versions\<version>\, here is
        // <data>\AetherionCraft\versions.
        var here = Path.GetDirectoryName(Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar));
        if (here is null || !Path.GetFileName(here).Equals("versions", StringComparison.OrdinalIgnoreCase)) return false;
        var game = Path.GetDirectoryName(here);
        if (game is null) return false;
        var data = Path.GetDirectoryName(game);
        // Both paths are normalised and compared ignoring case, so a differently written dataRoot
        // still matches.
        if (data is null || !Path.GetFullPath(data).Equals(Path.GetFullPath(dataRoot), StringComparison.OrdinalIgnoreCase)) return false;
        gameFolderName = Path.GetFileName(game);
        return true;
    }

    /// <summary>
    /// Folder names must match exactly, case included. Any other folder maps to "", and then no
    /// --play argument is passed.
    /// </summary>
    private static string GameIdOf(string folder) => folder switch
    {
        "AetherionCraftAlpha" => "aetherioncraft-alpha",
        "AetherionCraft" => "aetherioncraft",
        _ => "",
    };

    // Le dossier d'un jeu sous <données> : celui que GameIdOf lui associe, sinon son id.
    public static string GameFolderOf(string id) =>
        new[] { "AetherionCraftAlpha", "AetherionCraft" }.FirstOrDefault(folder => GameIdOf(folder) == id) ?? id;

    public static string InstallDir(string dataRoot) => Path.Combine(dataRoot, "Launcher");

    // Vrai si cette exécution a lancé la copie migrée (elle doit alors quitter).
    public static bool TryRun(string dataRoot, string[] args)
    {
        // False means the current process carries on. That includes any failure part-way, even
        // after some files were already copied.
        if (!FromGameFolder(dataRoot, out var gameFolderName)) return false;
        var target = InstallDir(dataRoot);
        try
        {
            Directory.CreateDirectory(target);
            var here = Path.GetFullPath(AppContext.BaseDirectory);
            foreach (var file in Files)
            {
                var from = Path.Combine(here, file);
                // Overwrite replaces an older shared copy on a later migration.
                if (File.Exists(from)) File.Copy(from, Path.Combine(target, file), overwrite: true);
            }
            var exe = Path.Combine(target, "JalveNix.Launcher.exe");
            // Shortcuts are repointed before the new copy starts, so a later click already opens
            // the shared exe.
            Retarget(exe, target);
            var keepId = GameIdOf(gameFolderName);
            var info = new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = target };
            if (keepId.Length > 0)
            {
                info.ArgumentList.Add("--play");
                info.ArgumentList.Add(keepId);
            }
            info.ArgumentList.Add("--migrated");
            // If starting fails, the exception is caught below and TryRun reports false.
            Process.Start(info);
            return true;
        }
        catch (Exception) { return false; }
    }

    // Les raccourcis ne se mettent pas à jour d'eux-mêmes : ceux qui visent
    // l'ancien exe sont redirigés vers le nouveau.
    private static void Retarget(string newExe, string newDir)
    {
        try
        {
            // Null when WScript.Shell is not registered. Shortcuts are then left untouched.
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType is null) return;
            dynamic shell = Activator.CreateInstance(shellType)!;
            var roots = new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Internet Explorer", "Quick Launch", "User Pinned", "TaskBar"),
            };
            foreach (var root in roots)
            {
                if (!Directory.Exists(root)) continue;
                foreach (var lnk in Directory.EnumerateFiles(root, "*.lnk", SearchOption.AllDirectories))
                {
                    try
                    {
                        dynamic s = shell.CreateShortcut(lnk);
                        string target = s.TargetPath ?? "";
                        // Matched by file name alone, so shortcuts to any copy of the launcher, in
                        // any folder, are redirected.
                        if (target.Length == 0 || !Path.GetFileName(target).Equals("JalveNix.Launcher.exe", StringComparison.OrdinalIgnoreCase)) continue;
                        // Shortcuts already aimed at the shared exe are not saved again.
                        if (Path.GetFullPath(target).Equals(Path.GetFullPath(newExe), StringComparison.OrdinalIgnoreCase)) continue;
                        s.TargetPath = newExe;
                        s.WorkingDirectory = newDir;
                        s.Save();
                    }
                    catch (Exception) { }
                }
            }
            // Et en filet de sécurité : un raccourci au menu Démarrer, créé
            // s'il n'existe pas encore.
            var startLink = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "JalveNix.lnk");
            // Only created, never overwritten, so a user's own JalveNix.lnk keeps its settings.
            if (!File.Exists(startLink))
            {
                dynamic s = shell.CreateShortcut(startLink);
                s.TargetPath = newExe;
                s.WorkingDirectory = newDir;
                s.Description = "JalveNix";
                s.Save();
            }
        }
        catch (Exception) { }
    }
}
