/*
 * Keeps a local game client in step with a signed file list fetched over HTTPS, then starts it.
 * InstallAsync downloads the list and its RSA signature and verifies them. It filters entries
 * through Parse and Target so only paths under Client are ever written. It checks existing files
 * against a size-and-timestamp cache before hashing them, and fetches the rest as gzip blobs named
 * by their SHA-256. InstalledVersion and RemoteVersionAsync reduce a signature to an 8-hex-digit
 * tag so the two can be compared, and Play writes the ini settings before starting the client that
 * AutoLoginAsync can then type into.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Runtime.InteropServices;

namespace JalveNix.Launcher;

public sealed class FlyffHub
{
    public const string DefaultUpdateUrl = "https://jalvenix.fr/flyff/updates/";
    private readonly string baseUrl;
    /// <summary>
    /// One client serves every request, including the parallel downloads, so the headers set in the
    /// constructor apply to all of them.
    /// </summary>
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromMinutes(5) };

    public string Root { get; }
    public string ClientDir => Path.Combine(Root, "Client");
    private string State => Path.Combine(Root, "state");

    public FlyffHub(string root, string? updateUrl = null)
    {
        Root = Path.GetFullPath(root);
        baseUrl = (updateUrl ?? DefaultUpdateUrl).TrimEnd('/') + "/";
        var uri = new Uri(baseUrl);
        // Only https is accepted, except for loopback addresses, which may also use plain http.
        if (uri.Scheme != "https" && !uri.IsLoopback)
            throw new InvalidDataException("Adresse de mise à jour non sécurisée.");
        http.DefaultRequestHeaders.UserAgent.ParseAdd("JalveNixLauncher/2.3");
        // Together with the "?t=" tick query added to each manifest request, this asks caches
        // between here and the server not to serve stale copies.
        http.DefaultRequestHeaders.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
    }

    /// <summary>
    /// Returns an empty string when no install has been recorded, when Neuz.exe is missing, or when
    /// reading the saved signature fails with an IOException.
    /// </summary>
    public string InstalledVersion()
    {
        try
        {
            var m = Path.Combine(State, "installed-manifest.sig");
            return File.Exists(m) && File.Exists(Path.Combine(ClientDir, "Neuz.exe"))
                ? Short(File.ReadAllBytes(m)) : "";
        }
        catch (IOException) { return ""; }
    }

    public bool Playable => File.Exists(Path.Combine(ClientDir, "Neuz.exe")) && InstalledVersion().Length > 0;

    public async Task<string> RemoteVersionAsync(CancellationToken token)
    {
        var sig = await http.GetByteArrayAsync(baseUrl + "manifest.sig?t=" + DateTime.UtcNow.Ticks, token);
        // Any length other than 256 bytes, the size of a 2048-bit RSA signature, gives an empty
        // tag. The signature is only tagged here, not verified.
        return sig.Length == 256 ? Short(sig) : "";
    }

    /// <summary>
    /// Takes the first 8 hex digits of the SHA-256 of the signature bytes, in lowercase, so a hash
    /// starting "3FA2C0D1…" gives the tag "3fa2c0d1".
    /// </summary>
    static string Short(byte[] sig) => Convert.ToHexString(SHA256.HashData(sig)).Substring(0, 8).ToLowerInvariant();

    /// <summary>
    /// Checks a PKCS#1 v1.5 RSA signature over the SHA-256 of the exact manifest bytes, using the
    /// public key rebuilt from FlyffKey's base64 modulus and exponent, and returns false on a
    /// mismatch.
    /// </summary>
    static bool Verify(byte[] data, byte[] sig)
    {
        using var rsa = RSA.Create();
        rsa.ImportParameters(new RSAParameters
        {
            Modulus = Convert.FromBase64String(FlyffKey.Modulus),
            Exponent = Convert.FromBase64String(FlyffKey.Exponent),
        });
        return rsa.VerifyData(data, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    /// <summary>
    /// Sha is 64 lowercase hex digits and Size is in bytes. Path uses forward slashes and always
    /// starts with "Client/".
    /// </summary>
    public sealed record Entry(string Sha, long Size, string Path);

    /// <summary>
    /// The first line must be the header. Every later non-blank line is
    /// "sha&lt;TAB&gt;size&lt;TAB&gt;path", and a trailing CR is tolerated so CRLF lists parse too.
    /// </summary>
    public static List<Entry> Parse(byte[] manifest)
    {
        var lines = Encoding.UTF8.GetString(manifest).Split('\n');
        if (lines.Length == 0 || lines[0].Trim() != "FLYFF-UPDATE-1")
            throw new InvalidDataException("Liste de mise à jour invalide.");
        var result = new List<Entry>(lines.Length);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 1; i < lines.Length; i++)
        {
            var line = lines[i].TrimEnd('\r');
            if (line.Length == 0) continue;
            var fields = line.Split('\t');
            // A single malformed line rejects the whole list. Uppercase hex digits also fail the
            // pattern.
            if (fields.Length != 3 || !Regex.IsMatch(fields[0], "^[a-f0-9]{64}$")
                || !long.TryParse(fields[1], out var size) || size < 0)
                throw new InvalidDataException("Liste de mise à jour invalide.");
            var rel = fields[2].Replace('\\', '/');
            // The prefix test is ordinal, so a path like "client/x" is dropped silently here
            // rather than rejected.
            if (!rel.StartsWith("Client/", StringComparison.Ordinal))
                continue;                              // ignoré côté client, jamais écrit
            // Rejecting colons and empty, "." or ".." segments keeps a path from naming a drive or
            // climbing out of Client. Target checks again after full resolution.
            if (rel.Contains(':') || rel.Split('/').Any(part => part.Length == 0 || part == "." || part == ".."))
                throw new InvalidDataException("Fichier de mise à jour invalide.");
            var fileName = rel[(rel.LastIndexOf('/') + 1)..];
            // These names are matched in any folder and regardless of case. They are the settings
            // files that Play writes, so an update never overwrites them.
            if (Protected.Contains(fileName)) continue;
            // Duplicates are compared case-insensitively, so "Client/A.dll" and "Client/a.dll",
            // which name one file on Windows, are rejected together.
            if (!seen.Add(rel))
                throw new InvalidDataException("Fichier de mise à jour répété.");
            result.Add(new Entry(fields[0], size, rel));
        }
        return result;
    }

    static readonly HashSet<string> Protected = new(StringComparer.OrdinalIgnoreCase)
    {
        "neuz.ini", "serveur.ini", "reginfo.dat", "resolution",
    };

    /// <summary>
    /// Resolves the path under Root and requires the result to lie strictly inside ClientDir plus a
    /// separator. ClientDir itself and a sibling such as "ClientX" both fail.
    /// </summary>
    string Target(string path)
    {
        var full = Path.GetFullPath(Path.Combine(Root, path.Replace('/', Path.DirectorySeparatorChar)));
        if (!full.StartsWith(ClientDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Chemin de mise à jour invalide.");
        return full;
    }

    /// <summary>
    /// Lowercase hex, to match the manifest's hash format.
    /// </summary>
    static string FileHash(string file)
    {
        using var stream = File.OpenRead(file);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// Each line of cache.txt is "path&lt;TAB&gt;path|size:ticks|sha", and lines without exactly
    /// one tab are ignored. A missing file or folder raises an IOException, which leaves the cache
    /// empty and forces every file to be hashed.
    /// </summary>
    Dictionary<string, string> LoadCache()
    {
        var cache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var line in File.ReadAllLines(Path.Combine(State, "cache.txt")))
            {
                var parts = line.Split('\t');
                if (parts.Length == 2) cache[parts[0]] = parts[1];
            }
        }
        catch (IOException) { }
        return cache;
    }

    /// <summary>
    /// When limit is above zero, only the first limit entries in list order are processed, and the
    /// manifest is not saved, so a partial run never marks the client as installed.
    /// </summary>
    public async Task InstallAsync(IProgress<double> progress, IProgress<string> note, CancellationToken token,
        int limit = 0)
    {
        note.Report("Vérification des mises à jour…");
        var stamp = "?t=" + DateTime.UtcNow.Ticks;
        // Both downloads share one stamp, and the verified bytes are the same bytes that get saved
        // afterwards.
        var sig = await http.GetByteArrayAsync(baseUrl + "manifest.sig" + stamp, token);
        var manifestBytes = await http.GetByteArrayAsync(baseUrl + "manifest.txt" + stamp, token);
        if (!Verify(manifestBytes, sig))
            throw new InvalidDataException("La signature de la mise à jour est invalide.");

        var entries = Parse(manifestBytes);
        // This check runs before limit trims the list, so any signed list must contain the game
        // executable.
        if (!entries.Any(e => e.Path == "Client/Neuz.exe"))
            throw new InvalidDataException("Liste de mise à jour sans le jeu.");
        if (limit > 0) entries = entries.Take(limit).ToList();

        Directory.CreateDirectory(State);
        var cache = LoadCache();
        var todo = new ConcurrentBag<Entry>();
        int checkedCount = 0;
        var newCache = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Vérification en parallèle : cache sur mtime+taille, sinon hachage.
        await Task.Run(() => Parallel.ForEach(entries,
            new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = token }, e =>
        {
            var file = Target(e.Path);
            var info = new FileInfo(file);
            if (info.Exists && info.Length == e.Size)
            {
                // For example, Client/a.dll at 1200 bytes with a write time of T ticks gives the
                // key "Client/a.dll|1200:T". The cached hash is reused only if the stored value
                // starts with that key, meaning the size and timestamp are unchanged; otherwise
                // the file is hashed again.
                var stat = info.Length + ":" + info.LastWriteTimeUtc.Ticks;
                var key = e.Path + "|" + stat;
                var hash = cache.TryGetValue(e.Path, out var hit) && hit.StartsWith(key + "|")
                    ? hit[(key.Length + 1)..] : FileHash(file);
                // newCache starts empty, so entries for files no longer in the list drop out of
                // the cache. Downloaded files are added only after they have been moved into
                // place.
                if (hash == e.Sha) newCache[e.Path] = key + "|" + hash;   // garde pour re-verif
                else todo.Add(e);
            }
            else todo.Add(e);
            var n = Interlocked.Increment(ref checkedCount);
            if (n % 500 == 0) note.Report("Vérification des fichiers : " + n + " / " + entries.Count);
        }), token);

        // Ordinal sorting gives a fixed download order. total is the byte count that drives the
        // progress bar.
        var files = todo.OrderBy(e => e.Path, StringComparer.Ordinal).ToList();
        var total = files.Sum(e => e.Size);
        long done = 0;
        // The staging folder sits under Root but outside Client, so a half-written file is never
        // visible at its final path.
        var work = Path.Combine(Root, ".flyff-update");
        Directory.CreateDirectory(work);
        if (files.Count > 0)
            note.Report("Téléchargement : " + files.Count + " fichiers (" + Math.Round(total / 1048576.0) + " Mo)");

        await Parallel.ForEachAsync(files,
            new ParallelOptions { MaxDegreeOfParallelism = 6, CancellationToken = token },
            async (Entry e, CancellationToken ct) =>
        {
            var dest = Target(e.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            // Each download gets its own random file name, so parallel downloads never share a
            // partial file.
            var part = Path.Combine(work, Guid.NewGuid().ToString("N"));
            try
            {
                // Blobs are addressed by content hash, so identical contents share one URL.
                using (var response = await http.GetAsync(baseUrl + "files/" + e.Sha + ".gz", HttpCompletionOption.ResponseHeadersRead, ct))
                {
                    response.EnsureSuccessStatusCode();
                    using var source = await response.Content.ReadAsStreamAsync(ct);
                    using (var target = File.Create(part))
                    {
                        using var gzip = new GZipStream(source, CompressionMode.Decompress);
                        using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                        var buf = new byte[262144];
                        while (true)
                        {
                            var n = await gzip.ReadAsync(buf, ct);
                            if (n == 0) break;
                            target.Write(buf, 0, n);
                            hasher.AppendData(buf, 0, n);
                            var now = Interlocked.Add(ref done, n);
                            // Progress stays below 1 until the end. Max(1, total) avoids dividing
                            // by zero when every pending file is empty; for example, 50 MB done
                            // out of 100 MB reports 0.5.
                            progress.Report(Math.Min(0.999, (double)now / Math.Max(1, total)));
                        }
                        // The hash is computed over the decompressed bytes and compared before the
                        // move, so corrupt data never replaces the destination.
                        if (Convert.ToHexString(hasher.GetHashAndReset()).ToLowerInvariant() != e.Sha.ToLowerInvariant())
                            throw new InvalidDataException("Fichier de mise à jour corrompu : " + e.Path);
                    }
                    // Runs after the target stream is disposed, so Length reflects everything that
                    // was written.
                    if (new FileInfo(part).Length != e.Size)
                        throw new InvalidDataException("Fichier de mise à jour incomplet : " + e.Path);
                }
                await Task.Run(() => { File.Move(part, dest, true); File.Delete(part); }, ct);
                var info = new FileInfo(dest);
                // Records the new file's real size and write time, so the next run can trust the
                // cache for it without hashing.
                newCache[e.Path] = e.Path + "|" + info.Length + ":" + info.LastWriteTimeUtc.Ticks + "|" + e.Sha;
            }
            finally
            {
                // Removes a partial file left by a failure or cancellation. IOException is
                // swallowed so cleanup does not hide the original error.
                try { if (File.Exists(part)) File.Delete(part); } catch (IOException) { }
            }
        });

        try { Directory.Delete(work, true); } catch (IOException) { }
        // Cache fichier par fichier, complété au fur et à mesure.
        File.WriteAllLines(Path.Combine(State, "cache.txt.new"),
            newCache.Select(kv => kv.Key + "\t" + kv.Value));
        // The cache is written to a side file and moved over the old one, so an interrupted write
        // leaves the previous cache whole.
        File.Move(Path.Combine(State, "cache.txt.new"), Path.Combine(State, "cache.txt"), true);
        // InstalledVersion reads this saved signature, so only a complete run changes the reported
        // version.
        if (limit == 0)
        {
            File.WriteAllBytes(Path.Combine(State, "installed-manifest.txt"), manifestBytes);
            File.WriteAllBytes(Path.Combine(State, "installed-manifest.sig"), sig);
        }
        progress.Report(1);
        note.Report("Client à jour.");
    }

    /// <summary>
    /// serverHost must be a literal IP address, because hostnames are rejected. Launching is
    /// refused while a Neuz process from this same executable is running; processes whose module
    /// path cannot be read are skipped.
    /// </summary>
    public Process Play(string serverHost, string resolution, bool fullscreen, bool compatibility, string account = "")
    {
        var exe = Path.Combine(ClientDir, "Neuz.exe");
        if (!File.Exists(exe))
            throw new FileNotFoundException("Client introuvable : installez d'abord le jeu.");
        if (!System.Net.IPAddress.TryParse(serverHost, out _))
            throw new InvalidDataException("Adresse du serveur invalide.");
        foreach (var process in Process.GetProcessesByName("Neuz"))
        using (process)
        {
            try
            {
                if (string.Equals(process.MainModule?.FileName, exe, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Le jeu est déjà ouvert.");
            }
            catch (System.ComponentModel.Win32Exception) { }
        }
        // Rewritten on every launch. ASCII is enough because serverHost has already parsed as an
        // IP address.
        File.WriteAllText(Path.Combine(ClientDir, "serveur.ini"),
            "[Reseau]\r\nAdresse=" + serverHost + "\r\n[Affichage]\r\nCompatibilite=" + (compatibility ? "1" : "0") + "\r\n",
            Encoding.ASCII);
        var ini = Path.Combine(ClientDir, "neuz.ini");
        // The backup is made only once and never overwritten, so it keeps the first neuz.ini seen
        // before any display changes.
        if (File.Exists(ini) && !File.Exists(ini + ".avant-affichage"))
            File.Copy(ini, ini + ".avant-affichage");
        var text = File.Exists(ini) ? File.ReadAllText(ini, Encoding.Default) : "";
        text = DisplaySettings(text, resolution, fullscreen);
        // Only names of 3 to 32 letters, digits or underscores are written; otherwise any existing
        // account line is left untouched.
        if (Regex.IsMatch(account, "^[A-Za-z0-9_]{3,32}$"))
            text = AccountLine(text, account);
        File.WriteAllText(ini, text, Encoding.Default);
        return Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = ClientDir, UseShellExecute = true })!;
    }

    /// <summary>
    /// Mirrors the Win32 INPUT structure, where type 1 means keyboard input.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct KeyInput
    {
        public uint type; public KeyboardData ki; public long pad; // taille MOUSEINPUT sur x64
    }
    [StructLayout(LayoutKind.Sequential)]
    struct KeyboardData { public ushort vk, scan; public uint flags, time; public nint extra; }

    [DllImport("user32.dll", SetLastError = true)]
    static extern uint SendInput(uint n, KeyInput[] inputs, int size);
    [DllImport("user32.dll")]
    static extern bool SetForegroundWindow(nint h);
    [DllImport("user32.dll")]
    static extern nint GetForegroundWindow();

    /// <summary>
    /// Sends a key-down followed by a key-up (flag 0x2). In Unicode mode (flag 0x4) vk is 0 and
    /// scan carries one UTF-16 code unit, so a character outside the BMP goes out as two surrogate
    /// taps.
    /// </summary>
    static void Tap(ushort vk, ushort scan, bool unicode)
    {
        var inputs = new KeyInput[]
        {
            new() { type = 1, ki = new() { vk = vk, scan = scan, flags = unicode ? 0x4u : 0u } },
            new() { type = 1, ki = new() { vk = vk, scan = scan, flags = (unicode ? 0x4u : 0u) | 0x2u } },
        };
        SendInput(2, inputs, Marshal.SizeOf<KeyInput>());
    }

    /// <summary>
    /// Tries once to bring the window to the front, waits 250 ms, and reports whether it actually
    /// became the foreground window.
    /// </summary>
    static bool Focused(nint window)
    {
        if (GetForegroundWindow() == window) return true;
        SetForegroundWindow(window);
        Thread.Sleep(250);
        return GetForegroundWindow() == window;
    }

    // Saisit le mot de passe dans la fenêtre Neuz au premier plan (caractères
    // Unicode) puis appuie sur Entrée. La saisie n'est jamais journalisée.
    public static async Task<bool> AutoLoginAsync(Process game, string password, CancellationToken token)
    {
        try
        {
            // Attend la fenêtre du jeu (90 s au plus).
            var deadline = DateTime.UtcNow.AddSeconds(90);
            nint window = nint.Zero;
            // Polls every 300 ms until the process has a main window that is responding.
            while (DateTime.UtcNow < deadline && !game.HasExited)
            {
                game.Refresh();
                if (game.MainWindowHandle != nint.Zero && game.Responding)
                {
                    window = game.MainWindowHandle;
                    break;
                }
                await Task.Delay(300, token);
            }
            if (window == nint.Zero || game.HasExited) return false;
            await Task.Delay(5500, token); // laisse l'écran de connexion s'afficher

            if (!Focused(window)) return false;
            foreach (var c in password)
            {
                // Focus is checked before every character, so typing stops if the player switches
                // to another window.
                if (GetForegroundWindow() != window) return false;
                Tap(0, c, unicode: true);
                await Task.Delay(35, token);
            }
            await Task.Delay(250, token);
            if (!Focused(window)) return false;
            Tap(0x0D, 0, false); // Entrée : lance la connexion
            await Task.Delay(4000, token);
            if (game.HasExited || !Focused(window)) return false;
            // A second Enter is sent 4 s later, but only if the game is still running and still
            // focused.
            Tap(0x0D, 0, false);
            return true;
        }
        catch (Exception ex) when (ex is OperationCanceledException or InvalidOperationException
            or System.ComponentModel.Win32Exception)
        {
            return false; // connexion automatique impossible : le joueur se connecte à la main
        }
    }

    /// <summary>
    /// Replaces every line that starts with "account" followed by whitespace (case-sensitive,
    /// anchored per line). If there is none, the line is appended after trimming trailing
    /// whitespace, ending with CRLF.
    /// </summary>
    public static string AccountLine(string text, string account)
    {
        var line = "account \"" + account + "\"";
        if (!Regex.IsMatch(text, @"(?m)^account\s+[^\r\n]*"))
            return text.TrimEnd() + "\r\n" + line + "\r\n";
        return Regex.Replace(text, @"(?m)^account\s+[^\r\n]*", line);
    }

    /// <summary>
    /// Each entry uses the "W x H" form that DisplaySettings splits on 'x'.
    /// </summary>
    public static readonly string[] Resolutions =
    {
        "800 x 600", "1024 x 768", "1280 x 720", "1280 x 800",
        "1360 x 768", "1440 x 900", "1600 x 1200", "1680 x 1050", "1920 x 1080",
    };

    // neuz.ini : lignes « resolution L H » et « fullscreen N », remplacées
    // si elles existent, ajoutées sinon.
    public static string DisplaySettings(string text, string resolution, bool fullscreen)
    {
        // "1280 x 720" splits into "1280 " and " 720" and becomes "resolution 1280 720". Text that
        // does not parse as two integers throws a FormatException.
        var parts = resolution.Split('x');
        var wanted = "resolution " + int.Parse(parts[0].Trim()) + " " + int.Parse(parts[1].Trim());
        text = Regex.IsMatch(text, @"(?m)^resolution\s+[^\r\n]*")
            ? Regex.Replace(text, @"(?m)^resolution\s+[^\r\n]*", wanted)
            : wanted + "\r\n" + text;
        var mode = "fullscreen " + (fullscreen ? "1" : "0");
        if (!Regex.IsMatch(text, @"(?m)^fullscreen\s+[^\r\n]*"))
            return text.TrimEnd() + "\r\n" + mode + "\r\n";
        return Regex.Replace(text, @"(?m)^fullscreen\s+[^\r\n]*", mode);
    }
}
