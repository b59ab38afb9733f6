/*
 * Launcher settings with their defaults. The Flyff fields hold the resolution string, in the
 * Resolutions format, along with the display and login choices that FlyffHub.Play and
 * AutoLoginAsync act on.
 */
namespace JalveNix.Launcher;

public sealed class LauncherPrefs
{
    public string Language { get; set; } = "fr";
    public bool AutoLauncher { get; set; } = true;
    public Dictionary<string, bool> AutoGames { get; set; } = new();
    public string Selected { get; set; } = "";

    // Flyff
    public string FlyffResolution { get; set; } = "1280 x 720";
    public bool FlyffFullscreen { get; set; } = false;
    public bool FlyffCompatibility { get; set; } = false;
    public bool FlyffNoAutoLogin { get; set; } = false;
}
