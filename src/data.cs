/*
 * Plain data types that mirror the site's JSON manifest: a Manifest holds site links, optional
 * launcher update info, the game list and news items. Property names are lowercase to match the
 * JSON keys exactly. String fields default to empty and arrays to empty, so a key missing from the
 * JSON never leaves them null.
 */
namespace JalveNix.Launcher;

public sealed class GameInfo
{
    public string id { get; set; } = "";
    public string name { get; set; } = "";
    public bool server { get; set; }
    public string state { get; set; } = "";
    public string page { get; set; } = "";
    public string github { get; set; } = "";
    public string version { get; set; } = "";
    public string url { get; set; } = "";
    public string sha256 { get; set; } = "";
    public long bytes { get; set; }
    public string exe { get; set; } = "";
    public string tag { get; set; } = "";
    public string icon { get; set; } = "";
    public string accent { get; set; } = "";
    public string description { get; set; } = "";
    public string descriptionEn { get; set; } = "";
    public string platforms { get; set; } = "";
    public string kind { get; set; } = "";
    public string host { get; set; } = "";
}

public sealed class SiteLinks
{
    public string direct { get; set; } = "";
    public string account { get; set; } = "";
    public string support { get; set; } = "";
}

public sealed class LauncherInfo
{
    public string version { get; set; } = "";
    public string url { get; set; } = "";
    public string sha256 { get; set; } = "";
    public long bytes { get; set; }
    public string notes { get; set; } = "";
}

public sealed class NewsItem
{
    public string game { get; set; } = "";
    public string version { get; set; } = "";
    public string title { get; set; } = "";
    public string text { get; set; } = "";
}

public sealed class Manifest
{
    public string site { get; set; } = "";
    public SiteLinks links { get; set; } = new();
    /// <summary>
    /// Unlike links, launcher has no default, so it stays null when the JSON has no launcher entry.
    /// </summary>
    public LauncherInfo? launcher { get; set; }
    public GameInfo[] games { get; set; } = [];
    public NewsItem[] news { get; set; } = [];

    /// <summary>
    /// Matching is exact and case-sensitive; with duplicate ids the first entry wins, and an
    /// unknown id returns null.
    /// </summary>
    public GameInfo? Game(string id) => games.FirstOrDefault(g => g.id == id);
}
