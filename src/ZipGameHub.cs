/*
 * Installs game builds from one fixed HTTPS location into uniquely named folders under versions/,
 * and selects the active build through two small text pointers, current.txt and previous.txt.
 * InstallAsync streams the package to a uniquely named zip, checks its size and hash, then Extract
 * unpacks it, checks the game program is present and only then switches the pointers and prunes
 * other version folders. Pointer validates every pointer it reads, and Executable, HasPrevious and
 * Rollback all resolve folders through it. Rollback swaps the two pointers without copying files.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text.RegularExpressions;
using Solvitec.Launcher;

namespace JalveNix.Launcher;

/// <summary>
/// Installe le jeu dans <c>versions/</c> et tient à jour <c>current.txt</c>
/// et <c>previous.txt</c>, qui désignent la version courante et la précédente.
/// </summary>
public sealed class ZipGameHub
{
    /// <summary>
    /// Made absolute once, so every later path is built from the same base.
    /// </summary>
    public string Root { get; }
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromMinutes(15) };

    public ZipGameHub(string root)
    {
        Root = Path.GetFullPath(root);
        http.DefaultRequestHeaders.UserAgent.ParseAdd("JalveNixLauncher/1.0");
    }

    /// <summary>
    /// Returns an empty string when the file is missing or its text is not a version followed by
    /// eight lowercase hex digits, so a value such as "../x" can never be used as a folder name
    /// under versions.
    /// </summary>
    private string Pointer(string name)
    {
        var path = Path.Combine(Root, name);
        if (!File.Exists(path)) return "";
        var value = File.ReadAllText(path).Trim();
        return Regex.IsMatch(value, @"^[0-9][0-9.]*-[a-f0-9]{8}$")
            ? value : "";
    }

    public string InstalledVersion()
    {
        var current = Pointer("current.txt");
        // Drops the suffix after the last '-': "1.4.2-0a1b2c3d" gives "1.4.2".
        return current.Length == 0 ? "" : current[..current.LastIndexOf('-')];
    }

    /// <summary>
    /// True only when previous.txt is valid and its folder still exists, which is the same
    /// condition Rollback checks.
    /// </summary>
    public bool HasPrevious =>
        Pointer("previous.txt").Length > 0
        && Directory.Exists(Path.Combine(Root, "versions", Pointer("previous.txt")));

    /// <summary>
    /// An empty result means no valid current version is installed.
    /// </summary>
    public string Executable(string exeName)
    {
        var current = Pointer("current.txt");
        return current.Length == 0 ? "" : Path.Combine(Root, "versions", current, exeName);
    }

    /// <summary>
    /// Télécharge le jeu, vérifie sa taille et son empreinte, puis le déballe
    /// dans une nouvelle version.
    /// </summary>
    public async Task InstallAsync(GameInfo game, IProgress<double> progress, CancellationToken token)
    {
        var uri = new Uri(game.url);
        if (uri.Scheme != "https" || uri.Host != "telechargements.example"
            || !uri.AbsolutePath.StartsWith("/telechargements/", StringComparison.Ordinal))
            throw new InvalidDataException("Adresse de téléchargement inattendue.");
        // Accepts 1 byte to 2 GiB, a 64-character hash text, a version made of digits and dots
        // starting with a digit, and a program name with no slash, backslash or colon, so it stays
        // a bare file name inside the version folder.
        if (game.bytes is < 1 or > 2048L * 1024 * 1024 || game.sha256.Length != 64
            || !Regex.IsMatch(game.version, @"^[0-9][0-9.]*$")
            || Regex.IsMatch(game.exe, @"[\\/:]") || game.exe.Length == 0)
            throw new InvalidDataException("Informations du jeu invalides.");

        Directory.CreateDirectory(Path.Combine(Root, "downloads"));
        // A fresh GUID name keeps concurrent or leftover downloads from colliding, and the finally
        // block removes the package whatever happens.
        var package = Path.Combine(Root, "downloads", Guid.NewGuid().ToString("N") + ".zip");
        try
        {
            using (var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token))
            {
                response.EnsureSuccessStatusCode();
                await using var input = await response.Content.ReadAsStreamAsync(token);
                await using var output = File.Create(package);
                var buffer = new byte[64 * 1024];
                long total = 0; int n;
                while ((n = await input.ReadAsync(buffer, token)) > 0)
                {
                    total += n;
                    if (total > game.bytes) throw new InvalidDataException("Téléchargement trop volumineux.");
                    await output.WriteAsync(buffer.AsMemory(0, n), token);
                    progress.Report((double)total / game.bytes * 0.8);
                }
                if (total != game.bytes) throw new InvalidDataException("Téléchargement incomplet.");
            }
            if (!UpdateHub.Hash(package).Equals(game.sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Le téléchargement est endommagé.");
            await Task.Run(() => Extract(package, game, progress, token), token);
        }
        finally
        {
            // A package that cannot be deleted is left in downloads/ rather than hiding the
            // original outcome.
            try { File.Delete(package); } catch (IOException) { }
        }
    }

    private void Extract(string package, GameInfo game, IProgress<double> progress, CancellationToken token)
    {
        // Version plus eight lowercase hex digits from the GUID, for example "1.4.2-3f9c0a12",
        // which matches the pattern Pointer accepts.
        var name = game.version + "-" + Guid.NewGuid().ToString("N")[..8];
        var dest = Path.Combine(Root, "versions", name);
        Directory.CreateDirectory(dest);
        try
        {
            long total = 0;
            var seenTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using var archive = ZipFile.OpenRead(package);
            int done = 0;
            foreach (var entry in archive.Entries)
            {
                token.ThrowIfCancellationRequested();
                var rel = entry.FullName.Replace('\\', '/');
                var target = UpdateHub.Contained(dest, rel);
                if (!seenTargets.Add(target))
                    throw new InvalidDataException("Fichier en double dans l'archive.");
                total += entry.Length;
                // The total of declared uncompressed lengths is capped at 8 GiB.
                if (total > 8L * 1024 * 1024 * 1024) throw new InvalidDataException("Archive trop volumineuse.");
                if (rel.EndsWith('/'))
                {
                    Directory.CreateDirectory(target);
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // The destination folder is new, so extraction never overwrites; an existing file
                // would throw.
                entry.ExtractToFile(target);
                // Directory entries skip this line, so progress can stay below 1 until the final
                // report; with 10 entries and 4 files done it reports 0.88.
                progress.Report(0.8 + 0.2 * (++done) / archive.Entries.Count);
            }
            if (!File.Exists(Path.Combine(dest, game.exe)))
                throw new InvalidDataException("Le programme du jeu est absent de l'archive.");
            // The pointers change only after every file and the program check have succeeded, so a
            // failed extraction leaves current.txt untouched.
            var tmpPointer = Path.Combine(Root, "current.new");
            File.WriteAllText(tmpPointer, name);
            var current = Path.Combine(Root, "current.txt");
            var previous = Path.Combine(Root, "previous.txt");
            // File.Replace writes the new name into current.txt and moves the old current.txt to
            // previous.txt; on the first install there is no current file to replace, so a plain
            // move is used.
            if (File.Exists(current)) File.Replace(tmpPointer, current, previous);
            else File.Move(tmpPointer, current);
            // Runs after the pointer switch so that the new current and the previous version are
            // the ones kept.
            Prune();
            progress.Report(1);
        }
        catch
        {
            // Removes the half-built folder, then rethrows the original error.
            try { Directory.Delete(dest, true); } catch (IOException) { }
            throw;
        }
    }

    private void Prune()
    {
        // Read after the switch; an invalid pointer adds an empty name, which matches no folder.
        var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            Pointer("current.txt"), Pointer("previous.txt")
        };
        var versions = Path.Combine(Root, "versions");
        if (!Directory.Exists(versions)) return;
        // Locked folders, such as a version still running, are left in place and retried on the
        // next prune.
        foreach (var dir in Directory.GetDirectories(versions))
            if (!keep.Contains(Path.GetFileName(dir)))
                try { Directory.Delete(dir, true); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Retour à la version précédente : le pointeur courant reprend la
    /// précédente, sans rien recopier.</summary>
    public void Rollback()
    {
        var previous = Pointer("previous.txt");
        // Refuses when the previous pointer is invalid or its folder was pruned or deleted.
        if (previous.Length == 0 || !Directory.Exists(Path.Combine(Root, "versions", previous)))
            throw new InvalidDataException("Ancienne version absente.");
        var tmp = Path.Combine(Root, "current.new");
        File.WriteAllText(tmp, previous);
        // Swaps the pointers: with current A and previous B, current becomes B and previous
        // becomes A, so a second call switches back.
        File.Replace(tmp, Path.Combine(Root, "current.txt"),
            Path.Combine(Root, "previous.txt"));
    }
}
