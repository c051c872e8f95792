using Velopack;

namespace Lucent.Mac.Updates;

/// <summary>How a check for a newer Lucent came out.</summary>
public enum UpdateCheckOutcome
{
    /// <summary>A newer version is downloaded and installs on restart.</summary>
    Ready,
    UpToDate,
    /// <summary>This copy wasn't installed by the installer, so it can't update itself.</summary>
    NotInstalled,
    /// <summary>The feed couldn't be reached or read.</summary>
    Failed,
}

/// <summary>The answer to one check: the outcome, and the version that is ready when there is one.</summary>
public sealed record UpdateCheckResult(UpdateCheckOutcome Outcome, string? Version);

/// <summary>
/// Keeps Lucent up to date through Velopack: checks the release feed at start and every few hours,
/// downloads a newer version when there is one, and installs it when Lucent closes or restarts into it.
/// </summary>
public sealed class AppUpdater
{
    /// <summary>How long to wait between background checks.</summary>
    private static readonly TimeSpan CheckEvery = TimeSpan.FromHours(6);

    private UpdateManager? _manager;
    private VelopackAsset? _ready;
    private bool _running;

    /// <summary>
    /// Where the releases are published: the folder or web address in LUCENT_UPDATE_FEED. With none
    /// set there is nothing to check.
    /// </summary>
    public static string? FeedUrl => Environment.GetEnvironmentVariable("LUCENT_UPDATE_FEED") is { Length: > 0 } feed ? feed : null;

    /// <summary>Raised with the version once a newer one is downloaded and ready to install.</summary>
    public event Action<string>? UpdateReady;

    /// <summary>Raised with the version when a download starts.</summary>
    public event Action<string>? Downloading;

    /// <summary>Follow every build rather than only the stable releases.</summary>
    public bool EveryBuild { get; set; }

    /// <summary>Install a ready update whenever Lucent closes, not only when asked to restart into it.</summary>
    public bool InstallAutomatically { get; set; }

    /// <summary>The version downloaded and waiting to be installed; null when there is none.</summary>
    public string? ReadyVersion => _ready?.Version.ToString();

    /// <summary>The channel the feed is read on: the platform's own, or its every-build twin.</summary>
    private string? Channel => EveryBuild ? (VelopackRuntimeInfo.SystemOs.GetOsShortName() + "-every-build") : null;

    /// <summary>Checks now, and then every few hours while Lucent runs.</summary>
    public async Task RunAsync()
    {
        if (_running) return;
        _running = true;
        while (true)
        {
            var result = await CheckNowAsync();
            // A copy that can't update itself never will, so there's no point asking again.
            if (result.Outcome == UpdateCheckOutcome.NotInstalled) break;
            await Task.Delay(CheckEvery);
        }
    }

    /// <summary>Checks the feed now, and downloads what it offers.</summary>
    public async Task<UpdateCheckResult> CheckNowAsync()
    {
        try
        {
            if (FeedUrl is not { } feed) return new(UpdateCheckOutcome.Failed, null);
            var manager = new UpdateManager(feed, new UpdateOptions { ExplicitChannel = Channel, AllowVersionDowngrade = true });
            if (!manager.IsInstalled) return new(UpdateCheckOutcome.NotInstalled, null);
            // An update downloaded earlier, in this run or the last, is ready without asking again.
            if (manager.UpdatePendingRestart is { } pending && pending.Version > manager.CurrentVersion!)
            {
                Ready(manager, pending);
                return new(UpdateCheckOutcome.Ready, pending.Version.ToString());
            }
            var update = await manager.CheckForUpdatesAsync();
            if (update is null) return new(UpdateCheckOutcome.UpToDate, null);
            string version = update.TargetFullRelease.Version.ToString();
            if (_ready?.Version == update.TargetFullRelease.Version) return new(UpdateCheckOutcome.Ready, version);
            Downloading?.Invoke(version);
            await manager.DownloadUpdatesAsync(update);
            Ready(manager, update.TargetFullRelease);
            return new(UpdateCheckOutcome.Ready, version);
        }
        catch (Exception)
        {
            return new(UpdateCheckOutcome.Failed, null);
        }
    }

    private void Ready(UpdateManager manager, VelopackAsset release)
    {
        _manager = manager;
        _ready = release;
        UpdateReady?.Invoke(release.Version.ToString());
    }

    /// <summary>The channel was switched: what was ready came from the other one, so check again.</summary>
    public void ChannelChanged()
    {
        _ready = null;
        _manager = null;
        _ = CheckNowAsync();
    }

    /// <summary>The release notes of the ready update, one line per change.</summary>
    public Task<IReadOnlyList<string>> WhatsNewAsync()
    {
        IReadOnlyList<string> changes = (_ready?.NotesMarkdown ?? string.Empty)
            .Split('\n')
            .Select(line => line.Trim())
            .Where(line => line.StartsWith("- ") || line.StartsWith("* "))
            .Select(line => line[2..].Trim())
            .ToList();
        return Task.FromResult(changes);
    }

    /// <summary>
    /// Called as Lucent closes: hands the ready update to Velopack's updater, which waits for this
    /// process to exit and installs it, and starts Lucent again when <paramref name="restart"/> asks.
    /// </summary>
    public void InstallOnExit(bool restart)
    {
        if (_manager is null || _ready is null || !(restart || InstallAutomatically)) return;
        try
        {
            _manager.WaitExitThenApplyUpdates(_ready, silent: true, restart: restart);
        }
        catch (Exception)
        {
            // The update stays downloaded and is offered again next time.
        }
    }
}
