/*
 * Drives the launcher window through its stages: checking, installing or updating, ready, offline,
 * playing, outdated and failed. Start runs a check and the news load side by side; Check asks the
 * installer for a plan and chooses the next stage from it, running Update at once when a copy is
 * already installed. Guard turns cancellation into a fresh check and any other failure into the
 * offline fallback, which reads the copy on disk. Each stage change passes through Enter, and the
 * bound properties are computed from _stage, _plan and the counters.
 */
using CylaVik.Core.Installation;
using CylaVik.Core.News;
using CylaVik.Core.Releases;
using System.ComponentModel;
using System.Diagnostics;

namespace CylaVik;

/// <summary>
/// What the launcher window talks to: the one action, the repair and the news the server
/// posts. Everything that touches the disk or the network throws at runtime -- the directory
/// belongs to the player, the mirror to the operator, either can fail on its own -- and ends
/// as <see cref="Stage.Failed"/> with a retry behind it instead of a dead window.
/// </summary>
public sealed class MainModel : Model
{
    /// <summary>
    /// Measure divides by this, so 5,242,880 bytes shows as 5.0 MB.
    /// </summary>
    private const double MiB = 1048576;

    private readonly GameInstaller _installer;
    private readonly GameFolder _folder;
    private readonly NewsFeed _feed;
    /// <summary>
    /// Shared by checks and updates; a cancelled source cannot be reused, so cancelling an update
    /// replaces it.
    /// </summary>
    private CancellationTokenSource _work = new();

    /// <summary>
    /// NotInstalled and Updating assume a plan is set, since Status and Update read it without a
    /// null check.
    /// </summary>
    private UpdatePlan? _plan;
    /// <summary>
    /// The manifest Play starts from, set by a finished check or update, or read from disk when
    /// offline.
    /// </summary>
    private ReleaseManifest? _installed;
    private Stage _stage;
    private long _downloaded;
    /// <summary>
    /// How many files a repair had to fetch; null outside a repair.
    /// </summary>
    private int? _repaired;
    private string _failure = "FAILED_UNAVAILABLE";
    private bool _areOptionsOpen;

    public IReadOnlyList<NewsModel> News { get; private set; } = [];

    internal MainModel(GameInstaller installer, GameFolder folder, NewsFeed feed, OptionsModel options)
    {
        _installer = installer;
        _folder = folder;
        _feed = feed;
        Options = options;

        // A language switch changes every text, so the whole model is announced again.
        options.LanguageChanged += () => Notify();

        Act = new(() => Continue());
        Repair = new(() => RepairFiles());
        ToggleOptions = new(() => AreOptionsOpen = !AreOptionsOpen);
        OpenSite = new(() => Desktop.Open(Settings.Site));
        OpenRegistration = new(() => Desktop.Open(new Uri(Settings.Site, "sign-up")));
        // CreateDirectory makes sure the folder exists before the file manager is asked to open
        // it, and supplies its full path.
        OpenFolder = new(() => Desktop.Open(Directory.CreateDirectory(_folder.Game).FullName));
    }

    /// <summary>The game window took the screen; the launcher is hidden until it is done.</summary>
    public event Action? GameStarted;

    /// <summary>The game ended and this window is on screen again.</summary>
    public event Action? GameClosed;

    public OptionsModel Options { get; }

    public Texts Texts => Options.Texts;

    public Command Act { get; }

    public Command Repair { get; }

    public Command ToggleOptions { get; }

    public Command OpenSite { get; }

    public Command OpenRegistration { get; }

    public Command OpenFolder { get; }

    public bool HasNews => News.Count > 0;

    public bool AreOptionsOpen
    {
        get => _areOptionsOpen;
        set => Set(ref _areOptionsOpen, value);
    }

    /// <summary>
    /// Act stays enabled while updating because there it cancels.
    /// </summary>
    public bool CanAct => _stage is not (Stage.Playing or Stage.Checking);

    /// <summary>Nothing to verify until there is something to verify.</summary>
    public bool CanRepair => _folder.IsInstalled && _stage is Stage.Ready or Stage.Offline or Stage.Failed;

    public double BarOpacity => _stage is Stage.Checking or Stage.Updating ? 1 : 0;

    public bool IsMeasuring => _stage == Stage.Checking;

    /// <summary>
    /// Percent of the plan's download done, 0 when nothing is to be downloaded, which also keeps it
    /// from dividing by zero; 26,214,400 of 104,857,600 bytes gives 25.
    /// </summary>
    public double Progress => _plan is not { BytesToDownload: > 0 } plan ? 0
        : 100.0 * _downloaded / plan.BytesToDownload;

    public string Action => Texts[_stage switch
    {
        Stage.NotInstalled => "INSTALL",
        Stage.Updating => "CANCEL",
        Stage.Ready or Stage.Offline => "PLAY",
        Stage.Playing => "PLAYING",
        Stage.Outdated => "DOWNLOAD",
        Stage.Failed => "RETRY",
        _ => "WAIT"
    }];

    /// <summary>
    /// The Ready case with _repaired set has to come before the plain Ready case, so a finished
    /// repair reports INTACT for zero fetched files or REPAIRED with the count.
    /// </summary>
    public string Status => _stage switch
    {
        Stage.NotInstalled => Texts.Format("INSTALL_SIZE", Measure(_plan!.BytesToDownload)),
        Stage.Updating => Texts.Format("UPDATING", Measure(_downloaded), Measure(_plan!.BytesToDownload)),
        Stage.Ready when _repaired is { } repaired => repaired == 0 ? Texts["INTACT"]
            : Texts.Format("REPAIRED", repaired),
        Stage.Playing or Stage.Ready => Texts.Format("READY", _installed!.Version),
        Stage.Offline => Texts.Format("OFFLINE", _installed!.Version),
        Stage.Outdated => Texts["OUTDATED"],
        Stage.Failed => Texts[_failure],
        _ => Texts["CHECKING"]
    };

    /// <summary>
    /// One check, one download and the news, all at once. The download is the only one the
    /// player has to wait for and the only one worth showing a bar for; the rest land as soon
    /// as the server answers.
    /// </summary>
    public async Task Start() => await Task.WhenAll(Check(), LoadNews());

    /// <summary>Cancels whatever is running, at exit.</summary>
    public void Stop() => _work.Cancel();

    /// <summary>
    /// Invariant formatting keeps a dot as the decimal sign in every locale.
    /// </summary>
    private static string Measure(long bytes) => FormattableString.Invariant($"{bytes / MiB:0.0} MB");

    private Task Continue()
    {
        switch (_stage)
        {
            case Stage.NotInstalled:
                return Update();
            case Stage.Updating:
                // Cancelling ends the update through Guard, which checks again; the new source
                // replaces the spent one for that check and later work.
                Stop();
                _work = new();
                return Task.CompletedTask;
            case Stage.Ready or Stage.Offline:
                return Play();
            case Stage.Outdated:
                // A launcher too old for the release cannot update itself, so the player is sent
                // to the download page.
                Desktop.Open(new Uri(Settings.Site, "download"));
                return Task.CompletedTask;
            case Stage.Failed:
                return Check();
            default:
                return Task.CompletedTask;
        }
    }

    private async Task RepairFiles()
    {
        if (!CanRepair)
        {
            return;
        }

        // A repair is an ordinary check: files the plan lists as missing are fetched by Update, so
        // on reaching Ready the plan's Missing count is how many were restored.
        await Check();
        if (_stage == Stage.Ready)
        {
            _repaired = _plan!.Missing.Count;
            // Enter announced Ready before _repaired was set, so Status has to be announced again.
            Notify(nameof(Status));
        }
    }

    private async Task Check()
    {
        // A plain check must show READY, not the count from the last repair.
        _repaired = null;
        Enter(Stage.Checking);

        await Guard(async () =>
        {
            _plan = await Task.Run(() => _installer.Check(_work.Token));
            // A release that needs a newer launcher stops here, for example 2.1 against a running
            // 2.0; an unparsable version is ignored.
            if (Version.TryParse(_plan.Manifest.LauncherVersion, out var needed) && needed > Settings.Version)
            {
                Enter(Stage.Outdated);
            }
            else if (_plan.IsReady)
            {
                Finish(_plan.Manifest);
            }
            else if (_folder.IsInstalled)
            {
                // An installed copy updates without asking; only a first install waits for the
                // player.
                await Update();
            }
            else
            {
                Enter(Stage.NotInstalled);
            }
        });
    }

    private async Task Update()
    {
        _downloaded = 0;
        Enter(Stage.Updating);

        // Progress<long> posts its callback to the context it was created on, so the notices are
        // raised on the window's side.
        var progress = new Progress<long>(bytes =>
        {
            // Keeps the count from going back when a smaller figure arrives after a larger one.
            _downloaded = Math.Max(_downloaded, bytes);
            Notify(nameof(Progress));
            Notify(nameof(Status));
        });

        await Guard(async () =>
        {
            // Update runs only after Check has stored a plan, which is why _plan is read as set.
            await Task.Run(() => _installer.Apply(_plan!, progress, _work.Token));
            Finish(_plan!.Manifest);
        });
    }

    /// <summary>
    /// Cancellation means the update was stopped, so the stage goes back to Checking and a fresh
    /// check settles the real state, unless Stop cancelled for good at exit; any other failure
    /// falls back to the copy on disk. Neither follow-up is awaited.
    /// </summary>
    private async Task Guard(Func<Task> work)
    {
        try
        {
            await work();
        }
        catch (OperationCanceledException)
        {
            Enter(Stage.Checking);
            // Continue replaces the cancelled source; Stop at exit leaves it cancelled.
            if (!_work.IsCancellationRequested)
            {
                _ = Check();
            }
        }
        catch (Exception e)
        {
            ErrorLog.Write(e);
            _ = ContinueOffline();
        }
    }

    /// <summary>
    /// Reads the copy that is already installed, and lets the player go on playing it, or on
    /// repairing it, with the network still down.
    /// </summary>
    private async Task ContinueOffline()
    {
        // Not tied to _work, so reading the disk copy goes ahead even when that source was
        // cancelled.
        _installed = await Task.Run(() => _installer.CheckOffline(CancellationToken.None));

        // Null means nothing readable is installed, which leaves only a retry.
        if (_installed is null)
        {
            Fail("FAILED_UNAVAILABLE");
        }
        else
        {
            Enter(Stage.Offline);
        }
    }

    /// <summary>
    /// Hands over to the game and waits for it to finish. The launcher stays as it is, hidden
    /// or not, and the updated copy is read once the player is back.
    /// </summary>
    private async Task Play()
    {
        // Resolves the manifest's Executable entry to a path inside the game folder.
        var executable = _folder.PathOf(_installed!.Files.First(file => file.Path == _installed.Executable));
        // The game starts directly rather than through the shell, with its own folder as working
        // directory.
        var start = new ProcessStartInfo(executable)
        {
            WorkingDirectory = _folder.Game,
            UseShellExecute = false
        };

        try
        {
            using var game = Process.Start(start)!;
            Enter(Stage.Playing);
            GameStarted?.Invoke();
            // The stage stays Playing until the game exits, which keeps Act disabled.
            await game.WaitForExitAsync();
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
            Fail("FAILED_START");
            return;
        }

        // Options are read again so changes made while the game ran show up.
        Options.Reload();
        GameClosed?.Invoke();
        // A new check picks up any release posted while the game was open.
        await Check();
    }

    private async Task LoadNews()
    {
        var posts = await _feed.Load();
        // Each post gets a model first so the list appears at once; the images follow one at a
        // time, in post order.
        News = [.. posts.Select(post => new NewsModel(post, _feed.PageOf(post)))];
        Notify(nameof(News));
        Notify(nameof(HasNews));

        // Zip pairs each post with its model by position, which lines up because News was built
        // from posts in the same order.
        foreach (var (post, shown) in posts.Zip(News))
        {
            // A post whose image does not load keeps its model unchanged.
            if (await _feed.LoadImage(post) is { } sheet)
            {
                shown.Show(sheet);
            }
        }
    }

    private void Finish(ReleaseManifest manifest)
    {
        _installed = manifest;
        Enter(Stage.Ready);
    }

    private void Fail(string reason)
    {
        _failure = reason;
        Enter(Stage.Failed);
    }

    private void Enter(Stage stage)
    {
        _stage = stage;
        Notify();
    }
}
