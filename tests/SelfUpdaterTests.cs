/*
 * Checks SelfUpdater's version comparison and how it stages a package. Answer.Into feeds the
 * updater the bytes returned for each requested URI, and Package.Zip builds a zip holding one
 * launcher executable. A script named powershell.exe is put first on PATH and writes out the
 * arguments it receives. The test can then read which staged folder, executable, marker and launch
 * arguments the update script gets.
 */
namespace JalveNix.Launcher.Tests;

public class SelfUpdaterTests
{
    private const string Url = "https://telechargements.example/telechargements/launcher-2.4.0.zip";

    /// <summary>
    /// Size and hash are taken from the package itself, so a descriptor built here matches unless a
    /// field is changed afterwards.
    /// </summary>
    private static LauncherInfo Info(byte[] package) =>
        new() { version = "2.4.0", url = Url, bytes = package.Length, sha256 = Package.Sha(package) };

    [Fact]
    public async Task PrepareAndRestartAsync_stages_the_package_and_starts_the_script_with_updated()
    {
        // The installed version, written with four parts, is not offered again.
        Assert.False(SelfUpdater.Newer(new LauncherInfo { version = SelfUpdater.Current.ToString(), url = Url }));
        var root = Folder.New();
        // The executable sits under a JalveNix folder in the zip, which is why the staged path
        // below ends in nouveau/JalveNix.
        var package = Package.Zip(("JalveNix/" + SelfUpdater.ExeName, "nouveau"));
        var updater = new SelfUpdater(root);
        Answer.Into(updater, uri => uri.AbsoluteUri == Url ? package : []);

        // A stand-in powershell.exe, first on PATH, writes the arguments it is given.
        var bin = Folder.New();
        var said = Path.Combine(bin, "arguments.txt");
        var powershell = Path.Combine(bin, "powershell.exe");
        // The arguments go to a .tmp file and are then moved into place, so the wait loop below
        // never reads a half-written file.
        File.WriteAllText(powershell, "#!/bin/sh\nprintf '%s\\n' \"$@\" > " + said + ".tmp && mv " + said + ".tmp " + said + "\n");
        File.SetUnixFileMode(powershell, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        // PATH is prepended for the call only and restored in the finally block, so other tests
        // see the original value.
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
        try
        {
            Assert.True(await updater.PrepareAndRestartAsync(Info(package), new Progress<double>(), CancellationToken.None));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }

        // The script runs in its own process, so the test waits up to 100 polls of 100 ms (about
        // 10 s) for its output.
        for (var wait = 0; wait < 100 && !File.Exists(said); wait++) await Task.Delay(100);
        var arguments = File.ReadAllLines(said);
        // Returns the argument that follows the named flag.
        string After(string name) => arguments[Array.IndexOf(arguments, name) + 1];
        var staged = Path.Combine(root, "launcher-update", "nouveau", "JalveNix");
        Assert.Equal(staged, After("-Src"));
        Assert.Equal("nouveau", File.ReadAllText(Path.Combine(staged, SelfUpdater.ExeName)));
        Assert.Equal(SelfUpdater.ExeName, After("-Exe"));
        Assert.Equal(updater.Marker, After("-Marker"));
        // The launch arguments end with --updated, which is the flag the window looks for to write
        // the marker.
        Assert.EndsWith("--updated", After("-LaunchArgs"));
        Assert.True(File.Exists(After("-File")));
    }

    [Fact]
    public async Task PrepareAndRestartAsync_refuses_a_package_whose_hash_or_size_does_not_match()
    {
        var package = Package.Zip(("JalveNix/" + SelfUpdater.ExeName, "nouveau"));
        var updater = new SelfUpdater(Folder.New());
        Answer.Into(updater, _ => package);

        // Each descriptor differs from the package in one field only: the hash, or a size one byte
        // too large.
        var wrongHash = Info(package);
        wrongHash.sha256 = new string('0', 64);
        var wrongSize = Info(package);
        wrongSize.bytes += 1;
        foreach (var info in new[] { wrongHash, wrongSize })
            await Assert.ThrowsAsync<InvalidDataException>(() => updater.PrepareAndRestartAsync(info, new Progress<double>(), CancellationToken.None));
    }
}
