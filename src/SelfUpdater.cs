/*
 * Downloads a launcher package from one fixed HTTPS location, checks its length against the
 * published byte count and its SHA-256 against the published hash, and unpacks it into a staging
 * folder under the data root. It then writes the replacement script and starts it in a hidden
 * PowerShell process, passing this process's id, the staged folder, the install folder and the
 * relaunch arguments, and returns without waiting. Newer decides whether PrepareAndRestartAsync is
 * worth calling, and CanWriteInstallDir is checked again inside it before anything is downloaded.
 * The script waits up to 40 seconds for this process to end before copying over its files.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Solvitec.Launcher;

namespace JalveNix.Launcher;

/// <summary>
/// Met à jour le launcher. Le paquet est téléchargé puis vérifié (taille et
/// SHA-256) avant d'être déballé. Le remplacement et le redémarrage sont confiés
/// à un script PowerShell qui remet l'ancienne version si la nouvelle ne démarre pas.
/// </summary>
public sealed class SelfUpdater
{
    /// <summary>
    /// Script PowerShell de remplacement, écrit en UTF-8 sans BOM dans le dossier
    /// de travail et exécuté depuis un fichier <c>.ps1</c>.
    ///
    /// Il attend la fin du launcher, sauvegarde l'ancien dossier AVANT le
    /// remplacement, relance l'exécutable par son extension <c>.exe</c>, puis
    /// attend un fichier témoin écrit par le NOUVEAU lanceur. Sans témoin, ou si
    /// la copie échoue, l'ancienne version est remise et relancée. Chaque copie
    /// est tentée au plus 8 fois.
    /// </summary>
    private const string Script = """
param([int]$ProcId,[string]$Src,[string]$Dst,[string]$Exe,[string]$Backup,[string]$Marker,[string]$LaunchArgs,[string]$Log)
$ErrorActionPreference = 'Continue'
function Say($m) { if ($Log) { Add-Content -Path $Log -Value ((Get-Date).ToString('HH:mm:ss') + ' ' + $m) } }
Say 'debut'
$name = [IO.Path]::GetFileNameWithoutExtension($Exe)
function CopyAll($from, $to) {
  for ($i = 0; $i -lt 8; $i++) {
    try { Copy-Item (Join-Path $from '*') $to -Recurse -Force -ErrorAction Stop; return $true } catch { Start-Sleep -Seconds 1 }
  }
  return $false
}
function Launch($argText) {
  if ($argText -and $argText.Trim().Length -gt 0) { Start-Process (Join-Path $Dst $Exe) -ArgumentList $argText -WorkingDirectory $Dst }
  else { Start-Process (Join-Path $Dst $Exe) -WorkingDirectory $Dst }
}
try { Wait-Process -Id $ProcId -Timeout 40 -ErrorAction SilentlyContinue } catch {}
Start-Sleep -Milliseconds 500
if (Test-Path $Backup) { Remove-Item $Backup -Recurse -Force -ErrorAction SilentlyContinue }
New-Item -ItemType Directory -Force $Backup | Out-Null
Copy-Item (Join-Path $Dst '*') $Backup -Recurse -Force -ErrorAction SilentlyContinue
Remove-Item $Marker -Force -ErrorAction SilentlyContinue
$ok = CopyAll $Src $Dst
Say ('copie nouvelle version : ' + $ok)
if ($ok) {
  Launch $LaunchArgs
  Say 'nouvelle version lancee'
  $t = 0
  while ($t -lt 30 -and -not (Test-Path $Marker)) { Start-Sleep -Seconds 1; $t++ }
  if (Test-Path $Marker) { Say 'temoin recu : mise a jour reussie'; exit 0 }
  Say 'pas de temoin : retour arriere'
  Get-Process -Name $name -ErrorAction SilentlyContinue | Where-Object { $_.Path -like ($Dst + '*') } | ForEach-Object { try { $_.Kill(); $_.WaitForExit(10000) | Out-Null } catch {} }
  Start-Sleep -Seconds 1
}
$back = CopyAll $Backup $Dst
Say ('ancienne version remise : ' + $back)
Launch (($LaunchArgs -replace '--updated','').Trim())
Say 'ancienne version relancee'

""";

    public static Version Current =>
        Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(2, 0, 0, 0);

    /// <summary>
    /// The install folder without a trailing separator; the script copies the new files into it and
    /// backs it up from it.
    /// </summary>
    public static string InstallDir =>
        Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);

    /// <summary>
    /// Used both to find the program inside the staged package and, through the script, to relaunch
    /// it.
    /// </summary>
    public static string ExeName =>
        Path.GetFileName(Environment.ProcessPath ?? "JalveNix.Launcher.exe");

    /// <summary>
    /// Depends on dataRoot, so it is per instance; the script deletes this file before copying and
    /// then waits up to 30 seconds for it to appear.
    /// </summary>
    public string Marker => Path.Combine(dataRoot, "launcher-ok.txt");

    /// <summary>
    /// One client per updater; the 10-minute timeout is the client's own setting.
    /// </summary>
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private readonly string dataRoot;

    public SelfUpdater(string root)
    {
        dataRoot = root;
        http.DefaultRequestHeaders.UserAgent.ParseAdd("JalveNixLauncher/2.0");
    }

    /// <summary>
    /// Une mise à jour n'est proposée que si la version publiée est plus récente
    /// que la version installée.
    /// </summary>
    public static bool Newer(LauncherInfo info)
    {
        // A null description or an empty url means there is nothing to offer.
        if (info == null || info.url.Length == 0) return false;
        return Version.TryParse(info.version, out var available) && available > NormalizedCurrent;
    }

    /// <summary>
    /// Replaces any undefined component (-1) with 0, so 2.1 compares as 2.1.0.0.
    /// </summary>
    private static Version NormalizedCurrent =>
        new(Current.Major, Current.Minor, Math.Max(0, Current.Build), Math.Max(0, Current.Revision));

    /// <summary>Essai d'écriture : crée puis supprime un fichier témoin.</summary>
    public static bool CanWriteInstallDir()
    {
        try
        {
            // The probe is written and deleted at once; any exception, such as a denied write in a
            // protected folder, turns into false.
            var probe = Path.Combine(InstallDir, ".ecriture");
            File.WriteAllText(probe, "1");
            File.Delete(probe);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public async Task<bool> PrepareAndRestartAsync(
        LauncherInfo info, IProgress<double> progress, CancellationToken token)
    {
        // The address must be https on that exact host and under the /telechargements/ path,
        // otherwise nothing is fetched; a malformed url already throws in the Uri constructor.
        var uri = new Uri(info.url);
        if (uri.Scheme != "https" || uri.Host != "telechargements.example"
            || !uri.AbsolutePath.StartsWith("/telechargements/", StringComparison.Ordinal))
            throw new InvalidDataException("Adresse de téléchargement inattendue.");
        if (info.bytes is < 1 or > 512L * 1024 * 1024 || info.sha256.Length != 64
            || !Regex.IsMatch(info.version, @"^[0-9]+(\.[0-9]+){1,3}$"))
            throw new InvalidDataException("Informations de mise à jour invalides.");
        // Checked before downloading, so a read-only install folder fails fast instead of after a
        // full download.
        if (!CanWriteInstallDir())
            throw new InvalidDataException(
                "Le dossier du launcher n'est pas modifiable : déplacez-le hors de Program Files.");

        var work = Path.Combine(dataRoot, "launcher-update");
        // A delete blocked by an IOException is ignored; leftover files are then overwritten
        // during extraction, and File.Create truncates any old package.
        if (Directory.Exists(work))
            try { Directory.Delete(work, true); } catch (IOException) { }
        Directory.CreateDirectory(work);
        var package = Path.Combine(work, "paquet.zip");

        // ResponseHeadersRead lets the body be streamed to disk in 64 KiB chunks instead of being
        // buffered in memory.
        using (var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token))
        {
            response.EnsureSuccessStatusCode();
            await using var input = await response.Content.ReadAsStreamAsync(token);
            await using var output = File.Create(package);
            var buffer = new byte[64 * 1024];
            long total = 0; int n;
            // The running total is checked before each write, so an oversized body stops before
            // the excess reaches the disk; progress covers 0 to 0.8, so 50 MB of a 100 MB package
            // reports 0.4.
            while ((n = await input.ReadAsync(buffer, token)) > 0)
            {
                total += n;
                if (total > info.bytes) throw new InvalidDataException("Téléchargement trop volumineux.");
                await output.WriteAsync(buffer.AsMemory(0, n), token);
                progress.Report((double)total / info.bytes * 0.8);
            }
            // A short body fails here even when no read error occurred.
            if (total != info.bytes) throw new InvalidDataException("Téléchargement incomplet.");
        }
        // Runs after the using block has closed the file, so the hash covers the fully flushed
        // package.
        if (!UpdateHub.Hash(package).Equals(info.sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Le téléchargement est endommagé.");

        var stage = Path.Combine(work, "nouveau");
        Directory.CreateDirectory(stage);
        await Task.Run(() =>
        {
            // Case-insensitive because Windows paths are, so "App.dll" and "app.dll" count as the
            // same target and the archive is rejected.
            var seenTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long expanded = 0;
            using var archive = ZipFile.OpenRead(package);
            foreach (var entry in archive.Entries)
            {
                token.ThrowIfCancellationRequested();
                // Backslashes are normalised so that directory entries can be recognised by a
                // trailing '/'.
                var rel = entry.FullName.Replace('\\', '/');
                var target = UpdateHub.Contained(stage, rel);
                if (!seenTargets.Add(target))
                    throw new InvalidDataException("Fichier en double dans l'archive.");
                // Sums the uncompressed lengths the entries declare and stops once they pass 2
                // GiB.
                expanded += entry.Length;
                if (expanded > 2L * 1024 * 1024 * 1024)
                    throw new InvalidDataException("Archive trop volumineuse.");
                if (rel.EndsWith('/'))
                {
                    Directory.CreateDirectory(target);
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // A file left in the stage by an earlier attempt is overwritten.
                entry.ExtractToFile(target, true);
            }
        }, token);

        // Searches the stage recursively and takes the first file named like the running program;
        // its folder becomes the copy source, so a package holding "app/launcher.exe" copies only
        // the contents of "app".
        var exe = Directory.GetFiles(stage, ExeName, SearchOption.AllDirectories).FirstOrDefault()
                  ?? throw new InvalidDataException("Le programme est absent du paquet.");
        var src = Path.GetDirectoryName(exe)!;
        progress.Report(0.95);

        var scriptFile = Path.Combine(work, "remplacer.ps1");
        File.WriteAllText(scriptFile, Script, new UTF8Encoding(false));
        // With UseShellExecute off, each ArgumentList item is quoted by the runtime, so paths with
        // spaces reach the script as single parameters.
        var start = new ProcessStartInfo("powershell.exe")
        {
            UseShellExecute = false, CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };
        // Keeps this launch's arguments after the program path, drops any earlier --updated, wraps
        // each in quotes with inner quotes escaped, then appends --updated; for the arguments
        // --profile and "a b" this gives "--profile" "a b" --updated, which the script passes
        // whole as one argument string.
        var launchArgs = string.Join(" ",
            Environment.GetCommandLineArgs().Skip(1)
                .Where(x => x != "--updated")
                .Select(x => "\"" + x.Replace("\"", "\\\"") + "\"")) + " --updated";
        // The backup and log live under the data root, next to the marker file, so they are
        // outside the folder being replaced.
        foreach (var argument in new[]
        {
            "-NoProfile", "-ExecutionPolicy", "Bypass", "-WindowStyle", "Hidden",
            "-File", scriptFile,
            "-ProcId", Environment.ProcessId.ToString(),
            "-Src", src, "-Dst", InstallDir, "-Exe", ExeName,
            "-Backup", Path.Combine(dataRoot, "launcher-previous"),
            "-Marker", Marker, "-LaunchArgs", launchArgs,
            "-Log", Path.Combine(dataRoot, "launcher-update.log")
        })
            start.ArgumentList.Add(argument);
        // Not awaited: the script outlives this process, and progress reaches 1 as soon as it has
        // started.
        Process.Start(start);
        progress.Report(1);
        return true;
    }
}
