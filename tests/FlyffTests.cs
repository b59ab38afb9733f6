/*
 * Checks FlyffHub's signed install, list parsing and client start. UpdateServer builds a local
 * server from a dictionary of files. It writes the list in the FLYFF-UPDATE-1 format, one SHA-256,
 * size and path per line, signs the exact bytes with FlyffKey.Pair and serves each file gzipped
 * under its hash. Loopback records the requested paths, so the install test can count downloads.
 * Parse, Play, DisplaySettings and AccountLine are called directly on text, on a folder and on a
 * shell script named Neuz.exe.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace JalveNix.Launcher.Tests;

public class FlyffTests
{
    /// <summary>
    /// Lowercase hex, 64 characters, as used both in the list lines and in the file urls.
    /// </summary>
    private static string Sha(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));

    private static byte[] Gz(byte[] data)
    {
        var output = new MemoryStream();
        // The using block closes the GZipStream before ToArray, which writes the gzip trailer;
        // without it the blob would be truncated.
        using (var gzip = new GZipStream(output, CompressionMode.Compress)) gzip.Write(data);
        return output.ToArray();
    }

    // An update server: the signed list and the files it names, by their hash.
    private static Loopback UpdateServer(Dictionary<string, byte[]> files, bool badSignature = false)
    {
        var list = new StringBuilder("FLYFF-UPDATE-1\n");
        // One line per file, for example "<64 hex>\t3\tClient/Neuz.exe".
        foreach (var (path, data) in files) list.Append(Sha(data) + "\t" + data.Length + "\t" + path + "\n");
        var manifest = Encoding.UTF8.GetBytes(list.ToString());
        // PKCS#1 v1.5 over SHA-256 of the exact list bytes that are served at /manifest.txt.
        var sig = FlyffKey.Pair.SignData(manifest, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Flipping one bit is enough to break the signature while the list itself stays valid.
        if (badSignature) sig[10] ^= 1;
        var blobs = files.Values.ToDictionary(d => "/files/" + Sha(d) + ".gz", Gz);
        // Any unknown path answers 404, so a request for a file the hub should skip would fail the
        // install.
        return new Loopback((path, _) => path switch
        {
            "/manifest.txt" => (200, manifest),
            "/manifest.sig" => (200, sig),
            _ => blobs.TryGetValue(path, out var blob) ? (200, blob) : (404, []),
        });
    }

    /// <summary>
    /// Reporters with no handler, for calls that need them but whose output is not checked.
    /// </summary>
    private static readonly Progress<double> NoProgress = new();
    private static readonly Progress<string> NoNote = new();

    [Fact]
    public async Task InstallAsync_installs_the_signed_list_then_has_nothing_to_download()
    {
        var files = new Dictionary<string, byte[]>
        {
            ["Client/Neuz.exe"] = Encoding.ASCII.GetBytes("jeu"),
            ["Client/Data/monde.dat"] = Encoding.ASCII.GetBytes("donnees du monde"),
            ["Client/neuz.ini"] = Encoding.ASCII.GetBytes("jamais ecrit"),
        };
        using var server = UpdateServer(files);
        var hub = new FlyffHub(Folder.New(), server.Address);

        await hub.InstallAsync(NoProgress, NoNote, CancellationToken.None);

        Assert.Equal("jeu", File.ReadAllText(Path.Combine(hub.ClientDir, "Neuz.exe")));
        Assert.Equal("donnees du monde", File.ReadAllText(Path.Combine(hub.ClientDir, "Data", "monde.dat")));
        // neuz.ini is in the signed list but is never written from it.
        Assert.False(File.Exists(Path.Combine(hub.ClientDir, "neuz.ini")));
        Assert.True(hub.Playable);
        // After an install, the installed version is the same string the remote reports.
        Assert.Equal(await hub.RemoteVersionAsync(CancellationToken.None), hub.InstalledVersion());

        var downloads = server.Paths.Count(p => p.StartsWith("/files/"));
        // Three entries but two downloads: the neuz.ini entry is skipped.
        Assert.Equal(2, downloads);
        // A fresh hub on the same root reads the installed state from disk, and its install
        // downloads nothing new.
        await new FlyffHub(hub.Root, server.Address).InstallAsync(NoProgress, NoNote, CancellationToken.None);
        Assert.Equal(downloads, server.Paths.Count(p => p.StartsWith("/files/")));
    }

    [Fact]
    public async Task InstallAsync_refuses_a_list_whose_signature_does_not_match()
    {
        using var server = UpdateServer(new() { ["Client/Neuz.exe"] = [1, 2, 3] }, badSignature: true);
        var hub = new FlyffHub(Folder.New(), server.Address);

        await Assert.ThrowsAsync<InvalidDataException>(() => hub.InstallAsync(NoProgress, NoNote, CancellationToken.None));

        // A bad signature stops the install before the client folder is created, and no version is
        // recorded.
        Assert.False(Directory.Exists(hub.ClientDir));
        Assert.Equal("", hub.InstalledVersion());
    }

    [Fact]
    public void Parse_keeps_the_rules_of_the_list()
    {
        // A well-formed hash, so each case below fails for another reason.
        var sha = new string('a', 64);
        List<FlyffHub.Entry> Parse(string text) => FlyffHub.Parse(Encoding.UTF8.GetBytes(text));

        // Wrong header line.
        Assert.Throws<InvalidDataException>(() => Parse("AUTRE-LISTE\n"));
        // A size that is not a number.
        Assert.Throws<InvalidDataException>(() => Parse("FLYFF-UPDATE-1\n" + sha + "\tdix\tClient/a"));
        // A path that climbs out with "..".
        Assert.Throws<InvalidDataException>(() => Parse("FLYFF-UPDATE-1\n" + sha + "\t1\tClient/../a"));
        // Two paths that differ only by case count as duplicates.
        Assert.Throws<InvalidDataException>(() => Parse("FLYFF-UPDATE-1\n" + sha + "\t1\tClient/a\n" + sha + "\t2\tClient/A"));

        // Shows what Parse keeps: CRLF line ends and backslashes are accepted, and the path comes
        // back with slashes. The Serveur/ entry, any neuz.ini (even in a subfolder) and
        // serveur.ini are dropped, and blank lines are ignored. Only a.dat remains.
        var entries = Parse("FLYFF-UPDATE-1\r\n" + sha + "\t5\tClient\\Data\\a.dat\r\n" + sha + "\t1\tServeur/b\n"
            + sha + "\t1\tClient/Data/Neuz.ini\n" + sha + "\t1\tClient/serveur.ini\n\n");
        Assert.Equal([new FlyffHub.Entry(sha, 5, "Client/Data/a.dat")], entries);
    }

    [Fact]
    public void Play_writes_the_settings_and_starts_the_client()
    {
        var hub = new FlyffHub(Folder.New());
        Directory.CreateDirectory(hub.ClientDir);
        var exe = Path.Combine(hub.ClientDir, "Neuz.exe");
        // The script exits at once, so Play can start it and WaitForExit returns; SetUnixFileMode
        // means this test runs on Unix.
        File.WriteAllText(exe, "#!/bin/sh\nexit 0\n");
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var ini = Path.Combine(hub.ClientDir, "neuz.ini");
        File.WriteAllText(ini, "resolution 800 600\r\nfullscreen 0\r\nlangue fr\r\n");

        // Two launches in a row: the second has no account, so the checks below show what it
        // overwrites and what it keeps.
        using (var game = hub.Play("127.0.0.1", "1280 x 720", true, false, "joueur_1")) game.WaitForExit();
        using (var game = hub.Play("127.0.0.1", "1920 x 1080", false, true)) game.WaitForExit();

        // serveur.ini is rewritten on each launch, so only the second launch's address and
        // compatibility flag remain.
        Assert.Equal("[Reseau]\r\nAdresse=127.0.0.1\r\n[Affichage]\r\nCompatibilite=1\r\n",
            File.ReadAllText(Path.Combine(hub.ClientDir, "serveur.ini")));
        // Resolution "1920 x 1080" becomes "resolution 1920 1080", fullscreen false becomes 0,
        // other lines keep their order, and the account line added by the first launch stays.
        Assert.Equal("resolution 1920 1080\r\nfullscreen 0\r\nlangue fr\r\naccount \"joueur_1\"\r\n", File.ReadAllText(ini));
        // The backup keeps the file as it was before the first launch; the second launch does not
        // overwrite it.
        Assert.Equal("resolution 800 600\r\nfullscreen 0\r\nlangue fr\r\n", File.ReadAllText(ini + ".avant-affichage"));
        // A host name in place of the address is refused with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => hub.Play("serveur.example", "1280 x 720", false, false));
    }

    [Fact]
    public void DisplaySettings_and_AccountLine_replace_or_add_their_lines()
    {
        // Missing lines are added at the end and existing lines keep their order.
        Assert.Equal("resolution 1024 768\r\nlangue fr\r\nfullscreen 1\r\n",
            FlyffHub.DisplaySettings("langue fr\r\n", "1024 x 768", true));
        // Existing lines are replaced where they stand.
        Assert.Equal("resolution 1360 768\r\nfullscreen 0\r\n",
            FlyffHub.DisplaySettings("resolution 800 600\r\nfullscreen 1\r\n", "1360 x 768", false));
        // The account line is quoted and appended when absent, or replaced in place when present.
        Assert.Equal("langue fr\r\naccount \"neuf\"\r\n", FlyffHub.AccountLine("langue fr\r\n", "neuf"));
        Assert.Equal("account \"neuf\"\r\nlangue fr\r\n", FlyffHub.AccountLine("account \"ancien\"\r\nlangue fr\r\n", "neuf"));
    }
}
