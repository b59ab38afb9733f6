/*
 * Checks that SiteClient saves the last good manifest, refuses a body that does not parse, and
 * still gives the saved copy through Cached once the site cannot be reached.
 */
using System.Text;

namespace JalveNix.Launcher.Tests;

public class SiteTests
{
    [Fact]
    public async Task FetchAsync_keeps_the_manifest_that_Cached_gives_back_when_the_site_is_gone()
    {
        var root = Folder.New();
        var body = """{"site":"JalveNix","games":[{"id":"aetherioncraft","version":"1.2"}],"news":[{"game":"aetherioncraft","title":"Sortie"}]}""";
        // The lambda captures reply, so assigning it later changes what the running server sends.
        var reply = body;
        string address;
        using (var server = new Loopback((_, _) => (200, Encoding.UTF8.GetBytes(reply))))
        {
            address = server.Address + "jeux.php?v=2";
            var manifest = await new SiteClient(root, address).FetchAsync(CancellationToken.None);
            Assert.Equal("1.2", manifest.Game("aetherioncraft")!.version);

            // A body that does not parse never replaces the saved copy.
            reply = "null";
            // The body null parses to no manifest, and the save from the first fetch must stay.
            await Assert.ThrowsAsync<InvalidDataException>(() => new SiteClient(root, address).FetchAsync(CancellationToken.None));
        }

        // The server is disposed by now, so this fetch fails to connect.
        var client = new SiteClient(root, address);
        await Assert.ThrowsAsync<HttpRequestException>(() => client.FetchAsync(CancellationToken.None));
        Assert.Equal("Sortie", client.Cached()!.news.Single().title);
    }
}
