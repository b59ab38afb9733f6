using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace JalveNix.Launcher;

// Connexion au site.
public sealed class SiteClient
{
    public const string DefaultAddress = "https://jeux.example/jeux.php?v=2";
    private readonly string address;
    private readonly string cacheFile;
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public SiteClient(string dataRoot, string? manifestAddress = null)
    {
        address = manifestAddress ?? DefaultAddress;
        cacheFile = Path.Combine(dataRoot, "manifest-cache.json");
        http.DefaultRequestHeaders.UserAgent.ParseAdd("JalveNixLauncher/2.0");
    }

    public async Task<Manifest> FetchAsync(CancellationToken token)
    {
        // Cache-buster : jamais de copie périmée du CDN.
        var url = address + (address.Contains('?') ? "&" : "?") + "t=" + DateTime.UtcNow.Ticks;
        // The default address already has a query, so the stamp is joined with "&", giving
        // "...?v=2&t=<ticks>".
        using var response = await http.GetAsync(url, token);
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadAsStringAsync(token);
        // The body must parse before it is cached, so a body that fails to parse never replaces
        // the last good copy. Malformed JSON throws to the caller, and JSON null becomes
        // InvalidDataException.
        var manifest = JsonSerializer.Deserialize<Manifest>(body) ?? throw new InvalidDataException("Manifeste vide.");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(cacheFile)!);
            // The raw body is stored, not a re-serialisation, so Cached reads back exactly what
            // the site sent.
            File.WriteAllText(cacheFile, body);
        }
        catch (IOException)
        {
            // Pas de cache possible : ce n'est pas fatal.
        }
        return manifest;
    }

    /// <summary>
    /// Null when there is no cache file, when it cannot be read, or when it holds invalid JSON.
    /// </summary>
    public Manifest? Cached()
    {
        try { return JsonSerializer.Deserialize<Manifest>(File.ReadAllText(cacheFile)); }
        catch (Exception ex) when (ex is IOException or JsonException) { return null; }
    }
}

// Accès privé : le mot de passe ne touche jamais le disque, on ne conserve que la
// liste des jeux accordés.
public sealed class PrivateClient
{
    public const string DefaultAddress = "https://jeux.example/launcher-prive.php";
    private readonly string address;
    private readonly string cacheFile;
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public PrivateClient(string dataRoot, string? privateAddress = null)
    {
        address = privateAddress ?? DefaultAddress;
        var uri = new Uri(address);
        if (uri.Scheme != "https" && !uri.IsLoopback)
            throw new InvalidDataException("Adresse non sécurisée.");
        cacheFile = Path.Combine(dataRoot, "prive-cache.json");
        http.DefaultRequestHeaders.UserAgent.ParseAdd("JalveNixLauncher/2.1");
    }

    // Renvoie la liste des jeux accordés ; retourne un tableau vide
    // (et oublie le cache) si le compte est refusé.
    public async Task<GameInfo[]> FetchAsync(string name, string password, CancellationToken token)
    {
        var content = new StringContent(JsonSerializer.Serialize(new { name, password }), Encoding.UTF8, "application/json");
        using var response = await http.PostAsync(address, content, token);
        // A server error (maintenance, overload) is no refusal: it throws and the cache stays.
        if ((int)response.StatusCode >= 500) response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadAsStringAsync(token);
        // JSON null yields a default Reply whose ok is false, so it is handled like a refusal.
        var reply = JsonSerializer.Deserialize<Reply>(body) ?? new Reply();
        if (!reply.ok)
        {
            Forget(); // mot de passe changé ou compte désactivé : on oublie tout
            return [];
        }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(cacheFile)!);
            // Only the name and the granted games are written, never the password. The shape
            // matches Reply so Cached can read it back.
            File.WriteAllText(cacheFile, JsonSerializer.Serialize(new { name = reply.name, games = reply.games }));
        }
        catch (IOException) { }
        return reply.games;
    }

    public GameInfo[] Cached(string name)
    {
        try
        {
            var reply = JsonSerializer.Deserialize<Reply>(File.ReadAllText(cacheFile));
            // The cache only serves the account that filled it, compared ignoring case. Any other
            // name gets an empty list.
            return reply is not null && string.Equals(reply.name, name, StringComparison.OrdinalIgnoreCase)
                ? reply.games : [];
        }
        catch (Exception ex) when (ex is IOException or JsonException) { return []; }
    }

    public void Forget()
    {
        // File.Delete does not throw when the file is already gone.
        try { File.Delete(cacheFile); } catch (IOException) { }
    }

    private sealed class Reply
    {
        public bool ok { get; set; }
        public string name { get; set; } = "";
        public GameInfo[] games { get; set; } = [];
    }
}
