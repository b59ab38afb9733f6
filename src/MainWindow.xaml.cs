/*
 * Builds the launcher's clients from the data root named on the command line, reads the saved
 * preferences and ties both to the window's controls. On load it fetches the game list, falling
 * back to a saved copy. It then signs in with any saved login, offers a launcher update and
 * honours --play. Every long operation goes through RunTask. RunTask keeps one
 * CancellationTokenSource in running, disables Body while the work runs and redraws the selected
 * game afterwards. The showing flag is raised while code fills controls, so their change handlers
 * write nothing back to preferences.json.
 */
namespace JalveNix.Launcher;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

/// <summary>
/// La fenêtre du launcher : elle crée les classes du launcher et les relie. Une seule tâche
/// longue à la fois, avec sa barre de progression, sa ligne d'état et Annuler.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Read once for the whole window: the data root, --updated and --play &lt;id&gt; all come from
    /// here (element 0 is the program itself).
    /// </summary>
    private readonly string[] args = Environment.GetCommandLineArgs();
    private readonly string dataRoot;
    private readonly string prefsFile;
    private readonly LauncherPrefs prefs;
    private readonly SiteClient site;
    private readonly PrivateClient privateGames;
    private readonly AccountClient accounts = new();
    private readonly AccountVault vault;
    private readonly SelfUpdater updater;
    private readonly FlyffHub flyff;
    // One hub a zip game, each rooted at the game's own folder under the data root.
    private readonly Dictionary<string, ZipGameHub> hubs = new();
    /// <summary>
    /// Both reporters are created in the constructor on the UI thread, so Progress&lt;T&gt; posts
    /// every report back to that thread and the handlers may touch Bar and Status even when a
    /// download reports from elsewhere.
    /// </summary>
    private readonly IProgress<double> progress;
    private readonly IProgress<string> note;

    /// <summary>
    /// Replaced by LoadGamesAsync with the fetched or cached manifest; until then it is a new
    /// Manifest.
    /// </summary>
    private Manifest manifest = new();
    /// <summary>
    /// Private games of the signed-in player, listed after the site's games and emptied on
    /// sign-out.
    /// </summary>
    private GameInfo[] granted = [];
    /// <summary>
    /// The current session, null when signed out; it gates the auth file, key activation, private
    /// games and Flyff account linking.
    /// </summary>
    private (string Name, string Password)? login;
    /// <summary>
    /// Non-null exactly while RunTask runs work, so it doubles as the lock that refuses a second
    /// task and as the target of Cancel.
    /// </summary>
    private CancellationTokenSource? running;
    // True while the window fills its controls, so that filling them changes no preference.
    private bool showing;

    public MainWindow()
    {
        InitializeComponent();
        dataRoot = App.DataRootFromArgs(args);
        prefsFile = Path.Combine(dataRoot, "preferences.json");
        // Preferences are read before any control is filled, because the lines below copy them
        // into the boxes.
        prefs = LoadPrefs(prefsFile);
        site = new SiteClient(dataRoot);
        privateGames = new PrivateClient(dataRoot);
        vault = new AccountVault(dataRoot);
        updater = new SelfUpdater(dataRoot);
        flyff = new FlyffHub(Path.Combine(dataRoot, "Flyff"));
        progress = new Progress<double>(value => Bar.Value = value);
        note = new Progress<string>(text => Status.Text = text);

        // Relancé par le script de mise à jour : le témoin lui dit que la nouvelle version
        // démarre ; sans lui, il remet l'ancienne.
        if (args.Contains("--updated"))
        {
            try
            {
                // On a first start the data root may not exist yet, and the marker file lives
                // inside it.
                Directory.CreateDirectory(dataRoot);
                // The marker holds the full four-part version, unlike the three-part text shown at
                // the bottom of the window.
                File.WriteAllText(updater.Marker, SelfUpdater.Current.ToString());
            }
            catch (IOException)
            {
            }
        }

        // Filling these boxes raises their change handlers; those that check showing skip saving
        // while it is true.
        showing = true;
        LanguageBox.ItemsSource = new[] { "fr", "en" };
        LanguageBox.SelectedItem = prefs.Language;
        AutoLauncherBox.IsChecked = prefs.AutoLauncher;
        ResolutionBox.ItemsSource = FlyffHub.Resolutions;
        VersionText.Text = "Launcher " + SelfUpdater.Current.ToString(3);
        showing = false;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The list comes first: the update check and --play below both read manifest, and Find
        // needs the site games.
        await RunTask(LoadGamesAsync);

        // Un identifiant enregistré connecte le joueur sans rien taper.
        if (vault.Load() is { } saved)
        {
            // Runs as its own task, so a failed sign-in is reported but does not stop the update
            // check or --play. Sign-in also loads the private games, which lets --play find a
            // private id.
            await RunTask(token => SignInAsync(saved.Name, saved.Password, token));
        }

        // Newer is false for the installed version itself, so the button only appears for a later
        // launcher.
        if (manifest.launcher is { } launcher && SelfUpdater.Newer(launcher))
        {
            LauncherButton.Visibility = Visibility.Visible;
            LauncherNotes.Text = "Version " + launcher.version + " disponible : " + launcher.notes;
            // A true result means the update was prepared and Shutdown was called, so --play is
            // not attempted on a closing window.
            if (prefs.AutoLauncher && await UpdateLauncherAsync())
            {
                return;
            }
        }

        // --play <id> (la copie migrée est lancée ainsi) : le jeu est lancé comme par Jouer.
        var index = Array.IndexOf(args, "--play");
        // Needs --play followed by an id. For args [exe, "--play", "jeu"] the index is 1 and 1 + 1
        // < 3, so "jeu" is looked up. An id found neither on the site nor among granted games is
        // ignored.
        if (index >= 0 && index + 1 < args.Length && Find(args[index + 1]) is { } game)
        {
            GameList.SelectedItem = game;
            await RunTask(token => PlayAsync(game, token));
        }
    }

    // Runs one long task at a time: its buttons are off meanwhile, Cancel cancels its token, and
    // a failure ends in a message. False when it did not run to the end.
    private async Task<bool> RunTask(Func<CancellationToken, Task> work)
    {
        // A request made while another task runs returns false at once instead of waiting; callers
        // such as OnPlay simply drop it.
        if (running != null)
        {
            return false;
        }

        running = new CancellationTokenSource();
        // Disabling Body blocks every other button, which is how only one task runs at a time.
        // Cancel stays usable because it is switched on separately.
        Body.IsEnabled = false;
        CancelButton.IsEnabled = true;
        Bar.Value = 0;
        try
        {
            await work(running.Token);
            return true;
        }
        catch (OperationCanceledException)
        {
            // Also catches TaskCanceledException, which derives from OperationCanceledException.
            Status.Text = "Annulé.";
        }
        catch (Exception exception)
        {
            Status.Text = "Échec : " + exception.Message;
            MessageBox.Show(this, exception.Message, "JalveNix");
        }
        finally
        {
            // After running is cleared, OnCancel's null-conditional call does nothing, so a late
            // click on Cancel is harmless.
            running.Dispose();
            running = null;
            Body.IsEnabled = true;
            CancelButton.IsEnabled = false;
            // Installs, rollbacks and sign-ins change what the details panel shows, so it is
            // redrawn after every task, whether it succeeded or failed.
            ShowGame();
        }

        // Reached only after a cancellation or failure was caught above.
        return false;
    }

    /// <summary>
    /// Does nothing when no task is running.
    /// </summary>
    private void OnCancel(object sender, RoutedEventArgs e) => running?.Cancel();

    private static LauncherPrefs LoadPrefs(string file)
    {
        try
        {
            // A missing or unreadable file, invalid JSON, or a file that holds JSON null all give
            // default preferences, so startup never fails here.
            return JsonSerializer.Deserialize<LauncherPrefs>(File.ReadAllText(file)) ?? new LauncherPrefs();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or JsonException)
        {
            return new LauncherPrefs();
        }
    }

    private void SavePrefs()
    {
        try
        {
            // On failure the preferences stay in memory and are only reported in the status line;
            // the next change tries to save them again.
            Directory.CreateDirectory(dataRoot);
            File.WriteAllText(prefsFile, JsonSerializer.Serialize(prefs));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Status.Text = "Préférences non enregistrées : " + exception.Message;
        }
    }

    // Games

    private async Task LoadGamesAsync(CancellationToken token)
    {
        Status.Text = "Chargement de la liste des jeux…";
        try
        {
            manifest = await site.FetchAsync(token);
            Status.Text = "Liste des jeux à jour.";
        }
        catch (Exception exception) when (exception is HttpRequestException
            or OperationCanceledException or JsonException or InvalidDataException)
        {
            // Cancellation and bad data fall back the same way as a network error. With no cached
            // copy the list is empty rather than the task failing.
            var cached = site.Cached();
            manifest = cached ?? new Manifest();
            Status.Text = cached != null
                ? "Site injoignable : la liste affichée est la copie enregistrée."
                : "Site injoignable : aucune liste de jeux n'est disponible.";
        }

        ShowGames();
    }

    // The site's games, then the private ones; the saved selection is restored.
    private void ShowGames()
    {
        // Replacing ItemsSource changes the selection, and without showing that change would
        // overwrite prefs.Selected.
        showing = true;
        GameList.ItemsSource = manifest.games.Concat(granted).ToList();
        showing = false;
        // This assignment runs with showing false, so OnGameSelected saves the result. If the
        // saved id is gone, for example a private game after sign-out, the first site game becomes
        // the saved selection.
        GameList.SelectedItem = Find(prefs.Selected) ?? manifest.games.FirstOrDefault();
    }

    /// <summary>
    /// Site games are looked up first, so a private game with the same id as a site game is never
    /// returned.
    /// </summary>
    private GameInfo? Find(string id) => manifest.Game(id) ?? granted.FirstOrDefault(g => g.id == id);

    // Les jeux en zip : ceux qui ont un paquet et ne sont pas Flyff.
    private ZipGameHub? Hub(GameInfo game)
    {
        // Games with no package url, and Flyff, get no hub; ShowGame then hides the install,
        // rollback and automatic-update controls for them.
        if (game.url.Length == 0 || game.kind == "flyff")
        {
            return null;
        }

        // Hubs are cached per game id, so each game keeps a single hub across selections and
        // redraws.
        if (!hubs.TryGetValue(game.id, out var hub))
        {
            // The folder name comes from Migration.GameFolderOf, under the data root.
            hub = new ZipGameHub(Path.Combine(dataRoot, Migration.GameFolderOf(game.id)));
            hubs[game.id] = hub;
        }

        return hub;
    }

    private void OnGameSelected(object sender, RoutedEventArgs e)
    {
        // Only a selection made by the user is saved; ShowGames sets showing while it refills the
        // list.
        if (!showing && GameList.SelectedItem is GameInfo game)
        {
            prefs.Selected = game.id;
            SavePrefs();
        }

        ShowGame();
    }

    private async void ShowGame()
    {
        var game = GameList.SelectedItem as GameInfo;
        Details.Visibility = game == null ? Visibility.Collapsed : Visibility.Visible;
        if (game == null)
        {
            return;
        }

        // The boxes filled below have change handlers that would save preferences; showing keeps
        // them from doing so.
        showing = true;
        var hub = Hub(game);
        var isFlyff = game.kind == "flyff";
        GameTitle.Text = game.name;
        Description.Text = prefs.Language == "en" ? game.descriptionEn : game.description;
        NewsList.ItemsSource = manifest.news.Where(n => n.game == game.id).ToList();
        // The conditional applies to the whole right side, so a non-Flyff game without a hub reads
        // as "" (not installed).
        var installed = isFlyff ? flyff.InstalledVersion() : hub?.InstalledVersion() ?? "";
        var shown = "Version installée : " + (installed.Length > 0 ? installed : "aucune")
            + "   Version disponible : ";
        // Flyff's available version is only known after the remote request below, so a placeholder
        // is shown first.
        Versions.Text = shown + (isFlyff ? "…" : game.version);
        // Flyff always offers Install. A zip game offers it when the installed version differs
        // from the site's in any way: installed 1.2 with 1.3 available shows it, and 1.3 with 1.3
        // hides it.
        InstallButton.Visibility = isFlyff || (hub != null && installed != game.version)
            ? Visibility.Visible : Visibility.Collapsed;
        PlayButton.Visibility = isFlyff || hub != null ? Visibility.Visible : Visibility.Collapsed;
        // A zip game can be played with any installed version, even an older one.
        PlayButton.IsEnabled = isFlyff ? flyff.Playable : installed.Length > 0;
        RollbackButton.Visibility = hub?.HasPrevious == true ? Visibility.Visible : Visibility.Collapsed;
        AutoGameBox.Visibility = hub != null ? Visibility.Visible : Visibility.Collapsed;
        // A game with no entry in AutoGames reads as off.
        AutoGameBox.IsChecked = prefs.AutoGames.TryGetValue(game.id, out var auto) && auto;
        FlyffPanel.Visibility = isFlyff ? Visibility.Visible : Visibility.Collapsed;
        ResolutionBox.SelectedItem = prefs.FlyffResolution;
        FullscreenBox.IsChecked = prefs.FlyffFullscreen;
        CompatibilityBox.IsChecked = prefs.FlyffCompatibility;
        NoAutoLoginBox.IsChecked = prefs.FlyffNoAutoLogin;
        showing = false;

        if (isFlyff)
        {
            string remote;
            try
            {
                // Runs after showing is cleared and with no token, so Cancel does not stop it. A
                // failure shows "inconnue" instead of a version.
                remote = await flyff.RemoteVersionAsync(CancellationToken.None);
            }
            catch (Exception exception) when (exception is HttpRequestException
                or TaskCanceledException)
            {
                remote = "";
            }

            // The user may have picked another game during the request; only the still-selected
            // game's text is replaced, so a late answer never lands on the wrong game.
            if (GameList.SelectedItem == game)
            {
                Versions.Text = shown + (remote.Length > 0 ? remote : "inconnue");
            }
        }
    }

    private void OnLanguage(object sender, RoutedEventArgs e)
    {
        if (!showing && LanguageBox.SelectedItem is string language)
        {
            prefs.Language = language;
            SavePrefs();
            // Redraws the description: "en" shows descriptionEn, and any other language shows the
            // French description.
            ShowGame();
        }
    }

    private void OnLink(object sender, RoutedEventArgs e)
    {
        // A Tag other than the three named links, including none, opens the selected game's page;
        // an empty url does nothing.
        var url = ((FrameworkElement)sender).Tag switch
        {
            "account" => manifest.links.account,
            "support" => manifest.links.support,
            "direct" => manifest.links.direct,
            _ => (GameList.SelectedItem as GameInfo)?.page ?? "",
        };
        if (url.Length == 0)
        {
            return;
        }

        try
        {
            // Shell execution opens the url with the system's default handler instead of treating
            // it as a program path.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception exception)
        {
            Status.Text = "Lien impossible à ouvrir : " + exception.Message;
        }
    }

    private async void OnInstall(object sender, RoutedEventArgs e)
    {
        if (GameList.SelectedItem is GameInfo game)
        {
            await RunTask(token => InstallAsync(game, token));
        }
    }

    private async Task InstallAsync(GameInfo game, CancellationToken token)
    {
        if (game.kind == "flyff")
        {
            // Flyff reports both progress and status text itself through the shared reporters.
            await flyff.InstallAsync(progress, note, token);
            return;
        }

        Status.Text = "Installation de " + game.name + " " + game.version + "…";
        // Callers only get here for games with a hub: the Install button is shown only then, and
        // PlayAsync checks for a hub before calling.
        await Hub(game)!.InstallAsync(game, progress, token);
        Status.Text = game.name + " " + game.version + " est installé.";
    }

    private async void OnPlay(object sender, RoutedEventArgs e)
    {
        if (GameList.SelectedItem is GameInfo game)
        {
            await RunTask(token => PlayAsync(game, token));
        }
    }

    private async Task PlayAsync(GameInfo game, CancellationToken token)
    {
        if (game.kind == "flyff")
        {
            await PlayFlyffAsync(game, token);
            return;
        }

        // A game with neither Flyff nor a package cannot be played, and the task ends without a
        // message.
        if (Hub(game) is not { } hub)
        {
            return;
        }

        // Mise à jour automatique : la version plus récente est installée avant de jouer.
        if (prefs.AutoGames.TryGetValue(game.id, out var auto) && auto && hub.InstalledVersion() != game.version)
        {
            // Runs inside the same task rather than through RunTask, so Cancel also stops this
            // install, and a failed install stops the launch.
            await InstallAsync(game, token);
        }

        var exe = hub.Executable(game.exe);
        if (!File.Exists(exe))
        {
            // Thrown rather than shown directly, so RunTask displays it as a failure with a
            // message box.
            throw new FileNotFoundException("Le jeu n'est pas installé.");
        }

        // The game starts in its own folder rather than the launcher's.
        var start = new ProcessStartInfo(exe) { WorkingDirectory = Path.GetDirectoryName(exe)!, UseShellExecute = false };
        // Connecté : le jeu lit l'identifiant dans un fichier qui s'efface peu après.
        var auth = login != null ? vault.WriteAuthFile(TimeSpan.FromMinutes(2)) : null;
        if (auth != null)
        {
            // ArgumentList passes each item as a separate argument, so a path with spaces stays
            // one argument.
            start.ArgumentList.Add("--auth");
            start.ArgumentList.Add(auth);
        }

        // The process is not awaited: the task, and the disabled window, end as soon as the game
        // starts.
        Process.Start(start);
        Status.Text = game.name + " est lancé.";
    }

    private async void OnRollback(object sender, RoutedEventArgs e)
    {
        if (GameList.SelectedItem is GameInfo game && Hub(game) is { } hub)
        {
            await RunTask(token =>
            {
                // Runs inside RunTask, so a failed rollback gets the failure message, and the
                // finally block redraws the version and the Rollback button.
                hub.Rollback();
                Status.Text = game.name + " est revenu à la version " + hub.InstalledVersion() + ".";
                return Task.CompletedTask;
            });
        }
    }

    private void OnAutoGame(object sender, RoutedEventArgs e)
    {
        if (GameList.SelectedItem is GameInfo game)
        {
            // Stored per game id and read back by ShowGame and PlayAsync.
            prefs.AutoGames[game.id] = AutoGameBox.IsChecked == true;
            SavePrefs();
        }
    }

    // Flyff

    private void OnFlyffSettings(object sender, RoutedEventArgs e)
    {
        if (showing)
        {
            return;
        }

        // A cleared selection keeps the previous resolution instead of saving null.
        prefs.FlyffResolution = ResolutionBox.SelectedItem as string ?? prefs.FlyffResolution;
        prefs.FlyffFullscreen = FullscreenBox.IsChecked == true;
        prefs.FlyffCompatibility = CompatibilityBox.IsChecked == true;
        prefs.FlyffNoAutoLogin = NoAutoLoginBox.IsChecked == true;
        SavePrefs();
    }

    private async Task PlayFlyffAsync(GameInfo game, CancellationToken token)
    {
        // Le compte de jeu lié au compte JalveNix ; sans lui, le jeu démarre quand même.
        var gameAccount = "";
        if (login is { } player)
        {
            // A refused or unreachable link returns a result rather than throwing, as the account
            // tests show, and leaves the account empty.
            var link = await accounts.LinkFlyffAsync(player.Name, player.Password, token);
            gameAccount = link.Ok ? link.Account : "";
        }

        var process = flyff.Play(game.host, prefs.FlyffResolution, prefs.FlyffFullscreen,
            prefs.FlyffCompatibility, gameAccount);
        Status.Text = game.name + " est lancé.";
        if (login is { } signedIn && !prefs.FlyffNoAutoLogin)
        {
            // Discarded on purpose: auto-login keeps running after the task ends, and the Cancel
            // button cannot stop it.
            _ = FlyffHub.AutoLoginAsync(process, signedIn.Password, CancellationToken.None);
        }
    }

    // Account

    private async void OnSignIn(object sender, RoutedEventArgs e)
    {
        // The name is trimmed but the password is passed exactly as typed.
        var name = NameBox.Text.Trim();
        var password = PasswordBox.Password;
        await RunTask(token => SignInAsync(name, password, token));
    }

    private async Task SignInAsync(string name, string password, CancellationToken token)
    {
        Status.Text = "Connexion…";
        var result = await accounts.LoginAsync(name, password, token);
        if (!result.Ok)
        {
            // A refusal is not an exception, so RunTask still reports success and only the status
            // line shows it.
            Status.Text = Refusal(result.Error, "Connexion refusée.");
            return;
        }

        // The vault keeps the name as the server returned it (joueur comes back as Joueur), and
        // OnLoaded signs in with it at the next start.
        vault.Save(result.Name, password);
        login = (result.Name, password);
        PasswordBox.Clear();
        ShowAccount();
        Status.Text = "Connecté : " + result.Name + ".";
        // Loaded in the same task, so Cancel also stops it. ShowGames then adds the granted games.
        await LoadPrivateAsync(token);
    }

    // The server's own error, else a French message; "unreachable" says the server can't be reached.
    private static string Refusal(string error, string refused) =>
        error == "unreachable" ? "Le serveur de comptes est injoignable."
        : error.Length > 0 ? error : refused;

    private async Task LoadPrivateAsync(CancellationToken token)
    {
        // Nothing to fetch when signed out; the list keeps whatever granted holds.
        if (login is not { } player)
        {
            return;
        }

        try
        {
            granted = await privateGames.FetchAsync(player.Name, player.Password, token);
        }
        catch (Exception exception) when (exception is HttpRequestException
            or TaskCanceledException or JsonException)
        {
            // On failure, the games saved for this player are shown instead; the tests show that
            // cache is kept per account name, ignoring case.
            granted = privateGames.Cached(player.Name);
        }

        ShowGames();
    }

    private void OnSignOut(object sender, RoutedEventArgs e)
    {
        // Clears both the saved login and the private-games cache, so the next start signs in as
        // nobody.
        vault.Forget();
        privateGames.Forget();
        login = null;
        granted = [];
        ShowAccount();
        ShowGames();
        Status.Text = "Déconnecté.";
    }

    private void ShowAccount()
    {
        SignedIn.Visibility = login != null ? Visibility.Visible : Visibility.Collapsed;
        SignedOut.Visibility = login != null ? Visibility.Collapsed : Visibility.Visible;
        AccountText.Text = login is { } player ? "Connecté : " + player.Name : "";
    }

    private async void OnActivateKey(object sender, RoutedEventArgs e)
    {
        var key = KeyBox.Text.Trim();
        await RunTask(async token =>
        {
            // Signed out: the task ends without a message.
            if (login is not { } player)
            {
                return;
            }

            var result = await accounts.ActivateKeyAsync(player.Name, player.Password, key, token);
            if (!result.Ok)
            {
                Status.Text = Refusal(result.Error, "Clé refusée.");
                return;
            }

            KeyBox.Clear();
            // The list is reloaded before the status text, so the unlocked game is already visible
            // when the message appears.
            await LoadPrivateAsync(token);
            Status.Text = "Clé activée : " + result.Game + " est débloqué.";
        });
    }

    // Launcher

    private void OnAutoLauncher(object sender, RoutedEventArgs e)
    {
        // Read back at the next start by OnLoaded, which then installs a newer launcher without
        // asking.
        prefs.AutoLauncher = AutoLauncherBox.IsChecked == true;
        SavePrefs();
    }

    private async void OnUpdateLauncher(object sender, RoutedEventArgs e) => await UpdateLauncherAsync();

    // The script replaces the launcher once it has shut down, then starts the new version.
    private Task<bool> UpdateLauncherAsync() => RunTask(async token =>
    {
        // Reached only after manifest.launcher was found newer, because that is when the button is
        // shown and the automatic path runs.
        var launcher = manifest.launcher!;
        Status.Text = "Mise à jour du launcher vers la version " + launcher.version + "…";
        await updater.PrepareAndRestartAsync(launcher, progress, token);
        // Skipped when preparation throws; RunTask reports the failure and the current launcher
        // keeps running.
        Application.Current.Shutdown();
    });
}
