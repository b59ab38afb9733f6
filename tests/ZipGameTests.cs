/*
 * Installs zipped game versions through ZipGameHub, with package bytes served from memory by
 * address. It checks that an install keeps the previous version for Rollback. It also checks that
 * a package with the wrong hash, the wrong size or an entry that leaves its folder is refused and
 * leaves current.txt and the versions folder unchanged.
 */
namespace JalveNix.Launcher.Tests;

public class ZipGameTests
{
    /// <summary>
    /// A Progress with no handler, since these tests ignore progress.
    /// </summary>
    private static readonly Progress<double> NoProgress = new();

    /// <summary>
    /// The declared size and hash come from the package itself, so a test must change them on
    /// purpose to make them disagree.
    /// </summary>
    private static GameInfo Game(string version, byte[] package) => new()
    {
        id = "aetherioncraft",
        version = version,
        url = "https://telechargements.example/telechargements/aetherioncraft-" + version + ".zip",
        exe = "AetherionCraft.exe",
        bytes = package.Length,
        sha256 = Package.Sha(package),
    };

    // A hub in its game's folder, whose own HttpClient is answered with the packages by address.
    private static ZipGameHub Hub(Dictionary<string, byte[]> packages)
    {
        // The hub's root is the game's folder name inside a fresh temporary folder.
        var hub = new ZipGameHub(Path.Combine(Folder.New(), Migration.GameFolderOf("aetherioncraft")));
        Answer.Into(hub, uri => packages[uri.AbsoluteUri]);
        return hub;
    }

    [Fact]
    public async Task InstallAsync_keeps_the_previous_version_that_Rollback_brings_back()
    {
        var v1 = Package.Zip(("AetherionCraft.exe", "1.0"), ("data/", ""), ("data/monde.txt", "monde"));
        var v2 = Package.Zip(("AetherionCraft.exe", "1.1"));
        // Keys are the full download addresses, which Answer matches through AbsoluteUri.
        var packages = new Dictionary<string, byte[]> { [Game("1.0", v1).url] = v1, [Game("1.1", v2).url] = v2 };
        var hub = Hub(packages);
        Assert.EndsWith("AetherionCraft", hub.Root);

        await hub.InstallAsync(Game("1.0", v1), NoProgress, CancellationToken.None);
        Assert.Equal("1.0", hub.InstalledVersion());
        Assert.False(hub.HasPrevious);
        Assert.Equal("monde", File.ReadAllText(Path.Combine(Path.GetDirectoryName(hub.Executable("AetherionCraft.exe"))!, "data", "monde.txt")));

        await hub.InstallAsync(Game("1.1", v2), NoProgress, CancellationToken.None);
        Assert.Equal("1.1", hub.InstalledVersion());
        Assert.True(hub.HasPrevious);
        Assert.Equal("1.1", File.ReadAllText(hub.Executable("AetherionCraft.exe")));

        hub.Rollback();
        Assert.Equal("1.0", hub.InstalledVersion());
        Assert.Equal("1.0", File.ReadAllText(hub.Executable("AetherionCraft.exe")));
    }

    [Fact]
    public async Task InstallAsync_refuses_a_bad_package_and_keeps_the_pointers()
    {
        var v1 = Package.Zip(("AetherionCraft.exe", "1.0"));
        var good = Package.Zip(("AetherionCraft.exe", "1.1"));
        // The ../ entry would land beside the version folders, in versions/dehors.txt, if it were
        // extracted.
        var leaving = Package.Zip(("AetherionCraft.exe", "1.1"), ("../dehors.txt", "dehors"));
        var packages = new Dictionary<string, byte[]> { [Game("1.0", v1).url] = v1 };
        var hub = Hub(packages);
        await hub.InstallAsync(Game("1.0", v1), NoProgress, CancellationToken.None);
        // current.txt is later compared with the only folder name under versions, so it holds the
        // current version's folder name.
        var current = File.ReadAllText(Path.Combine(hub.Root, "current.txt"));

        var wrongHash = Game("1.1", good);
        wrongHash.sha256 = Package.Sha(v1);
        var tooShort = Game("1.1", good);
        // Declaring one byte more than the package has makes the download too short.
        tooShort.bytes += 1;
        var tooLong = Game("1.1", good);
        tooLong.bytes -= 1;
        // All four cases use the 1.1 address, so each one overwrites the package served there
        // before its install is tried.
        foreach (var (game, package) in new[] { (wrongHash, good), (tooShort, good), (tooLong, good), (Game("1.1", leaving), leaving) })
        {
            packages[game.url] = package;
            await Assert.ThrowsAsync<InvalidDataException>(() => hub.InstallAsync(game, NoProgress, CancellationToken.None));
        }

        Assert.Equal(current, File.ReadAllText(Path.Combine(hub.Root, "current.txt")));
        Assert.False(hub.HasPrevious);
        // Refused installs leave no version folder behind.
        Assert.Equal([current], Directory.GetDirectories(Path.Combine(hub.Root, "versions")).Select(Path.GetFileName));
        Assert.False(File.Exists(Path.Combine(hub.Root, "versions", "dehors.txt")));
    }
}
