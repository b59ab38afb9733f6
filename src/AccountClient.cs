/*
 * Sends account credentials as JSON over HTTP to a login endpoint and two endpoints derived from
 * it, and turns each JSON reply into a small result record. The constructor derives the key
 * endpoint from the login address, and the link endpoint is derived in turn from the key endpoint.
 * Each call posts the fields, reads the reply's "ok" flag, and takes either a name field or the
 * server's "error" text. A failed request, timeout or malformed body becomes the error
 * "unreachable". One HttpClient with a 20-second timeout serves every call.
 */
namespace JalveNix.Launcher;

using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// On failure Name is empty and Error holds either the server's error text or "unreachable".
/// </summary>
public sealed record LoginResult(bool Ok, string Name, string Error);

public sealed record KeyResult(bool Ok, string Game, string Error);

public sealed record LinkResult(bool Ok, string Account, string Error);

public sealed class AccountClient
{
    public const string DefaultAddress = "https://account.example/launcher-login.php";
    public const string DefaultKeyAddress = "https://account.example/launcher-cle.php";

    private readonly string address;
    private readonly string keyAddress;
    /// <summary>
    /// When the 20-second timeout expires, the call throws TaskCanceledException, which each method
    /// below maps to "unreachable".
    /// </summary>
    private readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

    public AccountClient(string? loginAddress = null)
    {
        // A null argument selects the default login endpoint.
        this.address = loginAddress ?? AccountClient.DefaultAddress;
        // A custom address keeps its own sibling, so a test stack reads
        // from http://x/launcher-cle.php on the same box.
        this.keyAddress = loginAddress != null && loginAddress != AccountClient.DefaultAddress
            ? loginAddress.Replace("launcher-login", "launcher-cle")
            : AccountClient.DefaultKeyAddress;
        // new Uri throws on a malformed address. An http address passes only for a loopback host,
        // so a local test server needs no certificate, while any other plain http address throws.
        Uri uri = new Uri(this.address);
        if (uri.Scheme != "https" && !uri.IsLoopback)
        {
            throw new InvalidDataException("Adresse de connexion non sécurisée.");
        }

        // Every request from this client carries this User-Agent.
        this.http.DefaultRequestHeaders.UserAgent.ParseAdd("JalveNixLauncher/1.0");
    }

    // Links a Flyff account to this account, by the account's own credentials.
    // No key goes in: linking is the credentials' own doing.
    public async Task<LinkResult> LinkFlyffAsync(
        string name, string password, CancellationToken token)
    {
        var body = JsonSerializer.Serialize(new { name, password });

        try
        {
            var content = new StringContent(body, Encoding.UTF8, "application/json");
            // The link endpoint is the key endpoint with "launcher-cle" swapped for
            // "launcher-flyff", so it follows a custom address too.
            var flyffUrl = this.keyAddress.Replace("launcher-cle", "launcher-flyff");

            using var response = await this.http.PostAsync(flyffUrl, content, token);
            // The body is parsed whatever the HTTP status is, so an error status with a JSON reply
            // still yields the server's "error" text. A non-JSON body throws JsonException and
            // becomes "unreachable".
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
            var root = document.RootElement;

            if (root.TryGetProperty("ok", out var ok) && ok.GetBoolean())
            {
                // If "account" is absent or null, the submitted name is reported instead.
                return new LinkResult(true, root.TryGetProperty("account", out var acc)
                    ? acc.GetString() ?? name
                    : name, "");
            }

            return new LinkResult(false, "",
                root.TryGetProperty("error", out var error) ? error.GetString() ?? "" : "");
        }
        catch (Exception exception) when (exception is HttpRequestException
            or TaskCanceledException or JsonException)
        {
            // Network errors, timeouts and unparsable replies all collapse to the same
            // "unreachable" error, so callers cannot tell them apart.
            return new LinkResult(false, "", "unreachable");
        }
    }

    // Activates a 64-character key: the key and the account login travel
    // over HTTPS, and the server pairs them for good.
    public async Task<KeyResult> ActivateKeyAsync(
        string name, string password, string key, CancellationToken token)
    {
        var body = JsonSerializer.Serialize(new { name, password, key });

        try
        {
            var content = new StringContent(body, Encoding.UTF8, "application/json");

            using var response = await this.http.PostAsync(this.keyAddress, content, token);
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
            var root = document.RootElement;

            if (root.TryGetProperty("ok", out var ok) && ok.GetBoolean())
            {
                // The game name comes from the reply's "name" field; if that field is missing or
                // null, Game is empty.
                return new KeyResult(true, root.TryGetProperty("name", out var game)
                    ? game.GetString() ?? "" : "", "");
            }

            return new KeyResult(false, "",
                root.TryGetProperty("error", out var error) ? error.GetString() ?? "" : "");
        }
        catch (Exception exception) when (exception is HttpRequestException
            or TaskCanceledException or JsonException)
        {
            return new KeyResult(false, "", "unreachable");
        }
    }

    public async Task<LoginResult> LoginAsync(string name, string password, CancellationToken token)
    {
        var body = JsonSerializer.Serialize(new { name, password });

        try
        {
            var content = new StringContent(body, Encoding.UTF8, "application/json");

            // Login uses the base address itself, not one of the derived endpoints.
            using var response = await this.http.PostAsync(this.address, content, token);
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
            var root = document.RootElement;

            if (root.TryGetProperty("ok", out var ok) && ok.GetBoolean())
            {
                // A null "name" in the reply falls back to the name that was entered.
                return new LoginResult(true, root.GetProperty("name").GetString() ?? name, "");
            }

            return new LoginResult(false, "", root.TryGetProperty("error", out var error)
                ? error.GetString() ?? "" : "");
        }
        catch (Exception exception) when (exception is HttpRequestException
            or TaskCanceledException or JsonException)
        {
            return new LoginResult(false, "", "unreachable");
        }
    }
}
