/*
 * Checks AccountClient, AccountVault and PrivateClient against local HTTP servers and temporary
 * folders. A scripted account server answers by the password in the JSON body and by the request
 * path. Each client test can therefore check, in turn, success, a server error, a refusal without
 * a message and an unreachable server. The vault test follows a saved login through reloading,
 * writing an auth file, Forget and a damaged file. The private-games test follows the cache
 * through a success, a 503 and a refusal.
 */
using System.Text;
using System.Text.Json;

namespace JalveNix.Launcher.Tests;

public class AccountTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    // The account server: "bon" is the right password, "mauvais" is refused with an error and
    // any other is refused without one.
    private static Loopback AccountServer() => new((path, body) =>
    {
        // Every request body is expected to carry the password; only the key request is read for
        // "key".
        var request = JsonDocument.Parse(body).RootElement;
        // For example, password "bon" on /launcher-login.php gives ok with name Joueur, and
        // "mauvais" on any path gives the error "Mot de passe incorrect.".
        var reply = request.GetProperty("password").GetString() switch
        {
            "bon" => path switch
            {
                "/launcher-login.php" => """{"ok":true,"name":"Joueur"}""",
                "/launcher-cle.php" when request.GetProperty("key").GetString() == "CLE" => """{"ok":true,"name":"Jeu privé"}""",
                "/launcher-flyff.php" => """{"ok":true,"account":"joueur_flyff"}""",
                _ => """{"ok":false,"error":"Demande inconnue."}""",
            },
            "mauvais" => """{"ok":false,"error":"Mot de passe incorrect."}""",
            _ => """{"ok":false}""",
        };
        // Always status 200: refusals are reported in the JSON, not by the status code.
        return (200, Encoding.UTF8.GetBytes(reply));
    });

    private static string ClosedAddress()
    {
        // The server is disposed when this method returns, and the tests expect requests to the
        // returned address to come back as "unreachable".
        using var server = new Loopback((_, _) => (404, []));
        return server.Address + "launcher-login.php";
    }

    [Fact]
    public async Task LoginAsync_gives_the_server_name_its_error_or_unreachable()
    {
        using var server = AccountServer();
        var client = new AccountClient(server.Address + "launcher-login.php");

        // The lowercase login "joueur" comes back with the server's spelling "Joueur".
        Assert.Equal(new LoginResult(true, "Joueur", ""), await client.LoginAsync("joueur", "bon", None));
        Assert.Equal(new LoginResult(false, "", "Mot de passe incorrect."), await client.LoginAsync("joueur", "mauvais", None));
        Assert.Equal(new LoginResult(false, "", ""), await client.LoginAsync("joueur", "autre", None));
        // An unreachable server gives no exception; the word "unreachable" comes back in the error
        // field.
        Assert.Equal(new LoginResult(false, "", "unreachable"), await new AccountClient(ClosedAddress()).LoginAsync("joueur", "bon", None));
    }

    [Fact]
    public async Task ActivateKeyAsync_gives_the_game_its_error_or_unreachable()
    {
        using var server = AccountServer();
        var client = new AccountClient(server.Address + "launcher-login.php");

        Assert.Equal(new KeyResult(true, "Jeu privé", ""), await client.ActivateKeyAsync("joueur", "bon", "CLE", None));
        Assert.Equal(new KeyResult(false, "", "Mot de passe incorrect."), await client.ActivateKeyAsync("joueur", "mauvais", "CLE", None));
        Assert.Equal(new KeyResult(false, "", ""), await client.ActivateKeyAsync("joueur", "autre", "CLE", None));
        Assert.Equal(new KeyResult(false, "", "unreachable"), await new AccountClient(ClosedAddress()).ActivateKeyAsync("joueur", "bon", "CLE", None));
    }

    [Fact]
    public async Task LinkFlyffAsync_gives_the_game_account_its_error_or_unreachable()
    {
        using var server = AccountServer();
        var client = new AccountClient(server.Address + "launcher-login.php");

        Assert.Equal(new LinkResult(true, "joueur_flyff", ""), await client.LinkFlyffAsync("joueur", "bon", None));
        Assert.Equal(new LinkResult(false, "", "Mot de passe incorrect."), await client.LinkFlyffAsync("joueur", "mauvais", None));
        Assert.Equal(new LinkResult(false, "", ""), await client.LinkFlyffAsync("joueur", "autre", None));
        Assert.Equal(new LinkResult(false, "", "unreachable"), await new AccountClient(ClosedAddress()).LinkFlyffAsync("joueur", "bon", None));
    }

    [Fact]
    public void AccountVault_keeps_a_login_until_Forget_and_writes_it_for_a_game()
    {
        var root = Folder.New();
        // With nothing saved, no auth file is written and the result is null.
        Assert.Null(new AccountVault(root).WriteAuthFile(TimeSpan.FromMinutes(1)));

        // Each vault is a new instance, so the login can only be passing through files in root.
        new AccountVault(root).Save("Joueur", "secret-123");
        var vault = new AccountVault(root);
        Assert.Equal(("Joueur", "secret-123"), vault.Load());
        // account.dat must not contain the password as plain UTF-8 text.
        Assert.DoesNotContain("secret-123", Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(root, "account.dat"))));

        var auth = vault.WriteAuthFile(TimeSpan.FromMinutes(1))!;
        // The auth file is JSON holding the name and password.
        var written = JsonDocument.Parse(File.ReadAllText(auth)).RootElement;
        Assert.Equal("Joueur", written.GetProperty("name").GetString());
        Assert.Equal("secret-123", written.GetProperty("password").GetString());

        vault.Forget();
        Assert.Null(new AccountVault(root).Load());
        // Forget also deletes the auth file written earlier.
        Assert.False(File.Exists(auth));

        // A damaged file reads as no saved login.
        File.WriteAllBytes(Path.Combine(root, "account.dat"), new byte[64]);
        Assert.Null(vault.Load());
    }

    [Fact]
    public async Task PrivateClient_keeps_the_granted_games_for_their_account_until_a_refusal()
    {
        var refused = false;
        var status = 200;
        // status and refused are captured variables, so changing them later changes the server's
        // next answer.
        using var server = new Loopback((_, _) => (status, Encoding.UTF8.GetBytes(status != 200
            ? """{"error":"maintenance"}"""
            : refused ? """{"ok":false}"""
            : """{"ok":true,"name":"Joueur","games":[{"id":"prive","name":"Jeu privé"}]}""")));
        var root = Folder.New();
        var client = new PrivateClient(root, server.Address + "launcher-prive.php");

        Assert.Equal("prive", (await client.FetchAsync("joueur", "secret-123", None)).Single().id);
        // The private-games cache keeps no password.
        Assert.DoesNotContain("secret-123", File.ReadAllText(Path.Combine(root, "prive-cache.json")));
        // A new client with another address reads the same cache, and "JOUEUR" finds the games
        // saved for "joueur", so lookup ignores case.
        Assert.Equal("prive", new PrivateClient(root, server.Address).Cached("JOUEUR").Single().id);
        Assert.Empty(client.Cached("autre"));

        // A server in maintenance is no refusal: the granted games stay.
        status = 503;
        // A non-200 status throws HttpRequestException and leaves the cache as it was.
        await Assert.ThrowsAsync<HttpRequestException>(() => client.FetchAsync("joueur", "secret-123", None));
        Assert.Equal("prive", client.Cached("joueur").Single().id);

        status = 200;
        refused = true;
        // A refusal with ok false empties both the result and the cache.
        Assert.Empty(await client.FetchAsync("joueur", "secret-123", None));
        Assert.Empty(client.Cached("joueur"));
    }
}
