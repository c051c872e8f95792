/*
 * Reads and controls a web music player by running AppleScript through osascript, which asks each
 * running browser to run JavaScript in the tabs whose URL passes the subclass's Address test.
 * ReadAsync collects one record per matching tab across all running browsers, picks one, stores it
 * in _tab and turns its fields into a RemoteState. Every command goes through TellAsync and
 * AskTabAsync, which run FindPlayer plus an action in that stored tab only, so a successful read
 * must come before any command. A failed command clears _tab, and the next read chooses again.
 * Subclasses supply the JavaScript snippets, and the shared Helpers are put in front of each one.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using Lucent.Settings;
using Lucent.Streaming;

namespace Lucent.Mac.Streaming;

/// <summary>
/// Base for streaming services that play inside a web player. The page is reached through the
/// browser: AppleScript asks Safari, Chrome, Edge or Brave to run JavaScript in each matching tab,
/// reads the player from it, and sends the commands back the same way.
/// </summary>
public abstract class BrowserTabRemote(HttpClient http) : IRemotePlayer, IRemoteVolume, IRemoteLinks, IRemoteModes, IRemoteOpener
{
    /// <summary>
    /// Scripts go to this tool on standard input rather than as arguments; see RunAsync.
    /// </summary>
    private const string Osascript = "/usr/bin/osascript";

    /// <summary>
    /// The order matters: ReadAsync scans browsers in this order, so when two tabs are playing, the
    /// one in the earlier browser wins; OpenAsync prefers the first one that is running.
    /// </summary>
    private static readonly string[] Browsers = ["Safari", "Google Chrome", "Microsoft Edge", "Brave Browser"];

    /// <summary>
    /// Put in front of every read and command script. out joins fields with tab characters after
    /// turning any tab or newline inside a field into a space, so each tab answers on exactly one
    /// line; null becomes an empty field. clock turns "-3:05" into 185 and gives 0 if any part is
    /// not a number. repeatOf falls back to lit, giving 'all' or 'off'. metaArt takes the last
    /// artwork entry.
    /// </summary>
    protected const string Helpers = """
        var t=String.fromCharCode(9),n=String.fromCharCode(10);
        var out=function(f){return f.map(function(x){return String(x==null?'':x).split(t).join(' ').split(n).join(' ').trim();}).join(t);};
        var clock=function(s){var r=0,p=String(s||'').trim().replace(/^-/,'').split(':');for(var i=0;i<p.length;i++){var x=parseInt(p[i],10);if(isNaN(x))return 0;r=r*60+x;}return r;};
        var text=function(e){return e?e.textContent.trim():'';};
        var lit=function(b){if(!b)return false;var a=b.getAttribute('aria-checked')||b.getAttribute('aria-pressed');if(a)return a==='true';return /(--active|--checked|--selected|isActive|isSelected|is-active|m-active|m-shuffling)/.test(String(b.getAttribute('class')||''));};
        var repeatOf=function(b){if(!b)return '';var s=[b.getAttribute('aria-label'),b.getAttribute('title'),b.getAttribute('data-type'),b.getAttribute('class')].join(' ').toLowerCase();
        if(/(m-one|single|repeat ?one|repeat ?track|repeatone|repeat_one)/.test(s))return 'one';if(/(m-all|repeat ?all|repeatall|repeat_all)/.test(s))return 'all';if(/(m-none|repeat ?off)/.test(s))return 'off';return lit(b)?'all':'off';};
        var meta=navigator.mediaSession&&navigator.mediaSession.metadata;
        var metaArt=meta&&meta.artwork&&meta.artwork.length?meta.artwork[meta.artwork.length-1].src:'';
        """;

    /// <summary>
    /// The tab that commands act on. It is null before the first successful read, after a read
    /// finds no tab, and after a command fails.
    /// </summary>
    private Tab? _tab;

    public abstract string Name { get; }

    protected abstract string NotOpen { get; }
    protected abstract string Website { get; }
    protected abstract string Address(string url);

    /// <summary>Returns one tab-separated record: state, id, title, artist, album, duration, elapsed, artwork URL, feed id, volume, thumbs, shuffle, repeat; or 'none' where nothing is playing.</summary>
    protected abstract string ReadPlayer { get; }

    /// <summary>Defines v and playing from whichever player is live, for the commands to act on. Returns 'none' where there is none.</summary>
    protected abstract string FindPlayer { get; }

    protected abstract string Play { get; }
    protected abstract string Pause { get; }
    protected abstract string Next { get; }
    protected abstract string Previous { get; }
    protected abstract string Seek(string seconds);

    /// <summary>
    /// Starts true, so IsOpen reports open until a read says otherwise.
    /// </summary>
    private bool _found = true;

    public bool IsOpen => _found;

    public async Task OpenAsync(CancellationToken cancel)
    {
        // When no browser is running, FirstOrDefault gives null to the opener.
        var running = await RunningBrowsersAsync();

        // Opens in a browser that is already running, where there is one.
        await AppOpener.OpenWebsiteAsync(Website, running.FirstOrDefault(), cancel);
    }

    /// <summary>
    /// A null script means the service lacks the control. ReadAsync probes SetShuffle and SetRepeat
    /// for null to decide whether to report those modes at all.
    /// </summary>
    protected virtual string? SetVolume(string volume) => null;
    protected virtual string? SetShuffle(string on) => null;

    /// <summary>Script that sets the repeat mode, given as a quoted 'off', 'all' or 'one'; null where the service has none.</summary>
    protected virtual string? SetRepeat(string mode) => null;

    /// <summary>Whether playing through the list again is natural somewhere right now.</summary>
    public virtual bool RepeatsAll(RemoteState state) => true;

    public virtual string? ListLimit => null;
    public virtual string? PlaylistsLimit => null;

    /// <summary>The bundle identifiers of the browser that holds the tab last read.</summary>
    public IReadOnlyList<string> BundlePrefixes => (_tab?.Browser) switch
    {
        "Safari" => ["com.apple.Safari", "com.apple.WebKit"],
        "Google Chrome" => ["com.google.Chrome"],
        "Microsoft Edge" => ["com.microsoft.edgemac"],
        "Brave Browser" => ["com.brave.Browser"],
        _ => []
    };

    protected string? Browser => _tab?.Browser;

    /// <summary>
    /// Scans every running browser, then chooses the first playing tab, else the tab read last
    /// time, else the first tab found.
    /// </summary>
    public async Task<RemoteState> ReadAsync(CancellationToken cancel)
    {
        var tabs = new List<(Tab tab, string[] fields)>();
        string? problem = null;

        foreach (var browser in await RunningBrowsersAsync())
        {
            string answer;
            try
            {
                // If one browser fails, the others are still read; only the first failure message
                // is kept.
                answer = await RunAsync(browser, ReadScript(browser), cancel);
            }
            catch (RemoteProblem exception)
            {
                problem ??= exception.Message;
                continue;
            }

            foreach (var line in answer.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                // Each line holds window id, tab key, then the player fields. It needs at least 10
                // columns and numeric ids, so stray output is dropped. For example,
                // "12\t3\tplaying\t…" becomes Tab(browser, "12", "3") with fields starting at
                // "playing".
                var columns = line.TrimEnd('\r').Split('\t');
                if (columns[0] == "nojs") problem ??= AllowJavaScript(browser);
                else if (columns.Length >= 10 && IsNumber(columns[0]) && IsNumber(columns[1]))
                    tabs.Add((new Tab(browser, columns[0], columns[1]), columns[2..]));
            }
        }

        var readAt = DateTime.UtcNow;
        // IsOpen stays true when a browser failed or refused JavaScript; it is false only when
        // every browser answered with no matching tab.
        _found = tabs.Count > 0 || problem != null;

        if (tabs.Count == 0)
        {
            _tab = null;
            throw new RemoteProblem(problem ?? $"{NotOpen} in Safari, Chrome, Edge or Brave, then Lucent can show and control it.");
        }

        var chosen = tabs.FindIndex(each => each.fields[0] == "playing");
        // Tab is a record, so == compares browser, window and key. If FindIndex returns -1,
        // Math.Max falls back to index 0.
        if (chosen < 0) chosen = Math.Max(0, tabs.FindIndex(each => each.tab == _tab));

        var (active, read) = tabs[chosen];
        _tab = active;
        // Fields: 0 state, 1 id, 2 title, 3 artist, 4 album, 5 duration, 6 elapsed, 7 art, then
        // the optional 8 feed, 9 volume, 10 thumbs, 11 shuffle, 12 repeat. Art is kept only if it
        // starts with "http".
        var albumArt = read[7];
        // The id is prefixed with the browser name and '|', which WebLink strips off again.
        var track = new RemoteTrack($"{active.Browser}|{read[1]}", read[2], read[3], read[4], Seconds(read[5]),
            albumArt.StartsWith("http", StringComparison.Ordinal) ? albumArt : null);

        var feed = read.Length > 8 && read[8].Length > 0 ? $"{active.Browser}|{read[8]}" : null;

        // The volume must parse as a finite number and is clamped to 0..1: "1.5" gives 1, and ""
        // gives null.
        var volume = read.Length > 9 && double.TryParse(read[9], NumberStyles.Float, CultureInfo.InvariantCulture, out var unit) && double.IsFinite(unit)
            ? Math.Clamp(unit, 0, 1) : (double?)null;

        var rating = read.Length > 10 ? read[10] switch { "up" => (SongRating?)SongRating.Up, "down" => SongRating.Down, "none" => SongRating.None, _ => null } : null;
        var shuffling = read.Length > 11 && SetShuffle("true") is not null
            ? read[11] switch { "true" => true, "false" => false, _ => (bool?)null } : null;
        var repeating = read.Length > 12 && SetRepeat("'off'") is not null
            ? read[12] switch { "off" => RepeatMode.Off, "all" => RepeatMode.All, "one" => RepeatMode.One, _ => (RepeatMode?)null } : null;

        // The player counts as playing only when the state is exactly "playing"; anything else
        // reads as paused.
        return new RemoteState(track, read[0] == "playing", Seconds(read[6]), readAt, feed, Volume: volume,
            Shuffle: shuffling, Repeat: repeating, Rating: rating);
    }

    /// <summary>
    /// One line per matching tab that answers: the window's id, the tab's key (its index in
    /// Safari, its id elsewhere) and the fields read from the player, separated by tabs.
    /// Answers "nojs" where the browser won't run JavaScript.
    /// </summary>
    internal string ReadScript(string browser)
    {
        // The snippet becomes one line inside a function, then an AppleScript string literal.
        var wrapped = Quote(Wrap(Helpers + ReadPlayer));
        // Safari addresses a tab by its position, counted by i; the other browsers use the tab's
        // id.
        var run = IsSafari(browser) ? $"do JavaScript {wrapped} in t" : $"execute t javascript {wrapped}";
        var key = IsSafari(browser) ? "i" : "(id of t)";

        // Other errors in a tab are swallowed and the scan goes on, but a JavaScript refusal
        // returns "nojs" at once and drops any lines already found.
        return $"""
            set found to ""
            set sep to tab
            tell application "{browser}"
                repeat with w in windows
                    set i to 0
                    repeat with t in tabs of w
                        set i to i + 1
                        set u to URL of t
                        if u is not missing value and ({Address("u")}) then
                            try
                                set r to {run}
                                if r is not missing value and r is not "none" then set found to found & (id of w) & sep & {key} & sep & r & linefeed
                            on error errorText
                                if errorText contains "JavaScript" then return "nojs"
                            end try
                        end if
                    end repeat
                end repeat
            end tell
            return found
            """;
    }

    public async Task PlayAsync(CancellationToken cancel) => await TellAsync(Play, cancel);
    public async Task PauseAsync(CancellationToken cancel) => await TellAsync(Pause, cancel);
    public async Task NextAsync(CancellationToken cancel) => await TellAsync(Next, cancel);
    public async Task PreviousAsync(CancellationToken cancel) => await TellAsync(Previous, cancel);
    /// <summary>
    /// Negative positions become 0, and the value is written with at most three decimals in
    /// invariant culture: 12.34567 gives "12.346".
    /// </summary>
    public async Task SeekAsync(TimeSpan position, CancellationToken cancel) =>
        await TellAsync(Seek(Math.Max(0, position.TotalSeconds).ToString("0.###", CultureInfo.InvariantCulture)), cancel);

    /// <summary>
    /// Volume quietly does nothing without a script, whereas shuffle and repeat throw
    /// NotSupportedException.
    /// </summary>
    public Task SetVolumeAsync(double volume, CancellationToken cancel) =>
        SetVolume(Math.Clamp(volume, 0, 1).ToString("0.###", CultureInfo.InvariantCulture)) is { } script
            ? TellAsync(script, cancel) : Task.CompletedTask;

    public Task SetShuffleAsync(bool on, CancellationToken cancel) =>
        SetShuffle(on ? "true" : "false") is { } script
            ? TellAsync(script, cancel)
            : throw new NotSupportedException();

    public Task SetRepeatAsync(RepeatMode mode, CancellationToken cancel)
    {
        // Any mode other than All or One maps to 'off'. The quotes make it a JavaScript string
        // literal.
        var requested = mode switch { RepeatMode.All => "'all'", RepeatMode.One => "'one'", _ => "'off'" };

        return SetRepeat(requested) is { } script
            ? TellAsync(script, cancel)
            : throw new NotSupportedException();
    }

    /// <summary>
    /// ReadAsync only keeps URLs starting with "http". Download failures from HttpClient propagate
    /// to the caller.
    /// </summary>
    public async Task<byte[]?> ArtworkAsync(RemoteTrack track, CancellationToken cancel) =>
        track.ArtworkUrl is { } url ? await http.GetByteArrayAsync(url, cancel) : null;

    public string? WebLink(RemoteTrack track)
    {
        // Splits at the first '|', since none of the browser names contain one: "Safari|/artist/x"
        // gives "/artist/x".
        var separator = track.Id.IndexOf('|');
        return separator < 0 ? null : LinkFor(track.Id[(separator + 1)..]);
    }

    /// <summary>A web address for the id a track was read with; null where the service has none.</summary>
    protected virtual string? LinkFor(string id) => null;

    // ----- The services' own controls

    /// <summary>
    /// Runs script in the tab last read and returns its answer, or "gone" where the tab is no
    /// longer there. Throws where the browser has closed or won't run JavaScript.
    /// </summary>
    protected async Task<string> AskTabAsync(string script, CancellationToken cancel)
    {
        // The running check runs off the calling thread, like RunningBrowsersAsync.
        if (_tab is not { } tab || !await Task.Run(() => AppOpener.IsRunning(tab.Browser), cancel))
            throw new RemoteProblem($"{NotOpen} in Safari, Chrome, Edge or Brave, then Lucent can control it.");

        var wrapped = Quote(Wrap(Helpers + script));
        // Safari reaches the tab directly, and any error other than a JavaScript refusal becomes
        // "gone". The other browsers search the window for a matching id, and leaving the loop
        // without a match returns "gone".
        var run = IsSafari(tab.Browser)
            ? $"""
                tell application "Safari"
                    try
                        return do JavaScript {wrapped} in tab {tab.Key} of window id {tab.Window}
                    on error errorText
                        if errorText contains "JavaScript" then return "nojs"
                        return "gone"
                    end try
                end tell
                """
            : $"""
                tell application "{tab.Browser}"
                    try
                        repeat with t in tabs of window id {tab.Window}
                            if ((id of t) as string) is "{tab.Key}" then return execute t javascript {wrapped}
                        end repeat
                    on error errorText
                        if errorText contains "JavaScript" then return "nojs"
                    end try
                end tell
                return "gone"
                """;

        var answer = await RunAsync(tab.Browser, run, cancel);
        // Any answer other than "nojs" is returned unchanged, including "gone" and "none".
        return answer is "nojs"
            ? throw new RemoteProblem(AllowJavaScript(tab.Browser))
            : answer;
    }

    private async Task TellAsync(string action, CancellationToken cancel)
    {
        // FindPlayer defines v, playing and the helpers the action uses. A 'none' from FindPlayer,
        // or a "gone" tab, fails this check.
        if (await AskTabAsync(FindPlayer + action + "return 'ok';", cancel) != "ok")
        {
            // Until the next ReadAsync, every command throws in AskTabAsync.
            _tab = null;
            throw new RemoteProblem($"That {Name} tab has closed or moved on. Lucent will find the next one that plays.");
        }
    }

    // ----- Plumbing

    private string AllowJavaScript(string browser) => IsSafari(browser)
        ? $"Safari needs to let Lucent reach {Name}: in Safari's Settings, Advanced, turn on \"Show features for web developers\", then in Developer, turn on \"Allow JavaScript from Apple Events\"."
        : $"{browser} needs to let Lucent reach {Name}: in its menu bar, choose View, Developer, Allow JavaScript from Apple Events.";

    private static bool IsSafari(string browser) => browser == "Safari";

    /// <summary>
    /// Accepts 1 to 19 ASCII digits; the window ids and tab keys must pass this.
    /// </summary>
    private static bool IsNumber(string text) =>
        text.Length is > 0 and < 20 && text.All(char.IsAsciiDigit);

    /// <summary>
    /// Because line endings are removed, every snippet must end its statements with semicolons. The
    /// function wrapper lets snippets use return.
    /// </summary>
    private static string Wrap(string js) => $"(function(){{{js.ReplaceLineEndings(string.Empty)}}})()";

    /// <summary>
    /// Backslashes are escaped before quotes, so the quote escapes are not doubled: a"b\c becomes
    /// "a\"b\\c".
    /// </summary>
    internal static string Quote(string text) => "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    /// <summary>Quotes text as a JSON string, which is also a JavaScript string literal.</summary>
    protected static string Json(string text) => JsonSerializer.Serialize(text);

    private static Task<List<string>> RunningBrowsersAsync() =>
        Task.Run(() => Browsers.Where(AppOpener.IsRunning).ToList());

    /// <summary>
    /// Unparseable, infinite, zero or negative text all give TimeSpan.Zero.
    /// </summary>
    private static TimeSpan Seconds(string text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) && double.IsFinite(seconds) && seconds > 0
            ? TimeSpan.FromSeconds(seconds) : TimeSpan.Zero;

    private static async Task<string> RunAsync(string browser, string script, CancellationToken cancel)
    {
        var start = new ProcessStartInfo(Osascript)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };

        using var process = Process.Start(start) ?? throw new RemoteProblem($"Lucent couldn't run AppleScript to reach {browser}.");

        try
        {
            // Both output streams are read before waiting for exit, so a full pipe cannot stall
            // the process.
            await process.StandardInput.WriteAsync(script);
            process.StandardInput.Close();
            var output = process.StandardOutput.ReadToEndAsync(cancel);
            var error = process.StandardError.ReadToEndAsync(cancel);
            await process.WaitForExitAsync(cancel);

            if (process.ExitCode != 0)
            {
                var failure = await error;
                // The error text picks the message: this code leads to the Automation permission
                // hint, and anything else to a generic one.
                throw new RemoteProblem(failure.Contains("-1743")
                    ? $"Lucent isn't allowed to control {browser}. Turn it on in System Settings, Privacy & Security, Automation."
                    : $"{browser} didn't answer just now.");
            }

            // Only trailing line breaks are trimmed, so a lone "nojs" or "ok" compares exactly.
            return (await output).TrimEnd('\n', '\r');
        }
        catch (OperationCanceledException)
        {
            // Cancelling kills osascript. If it has already exited, Kill throws
            // InvalidOperationException, which is ignored before the cancellation is rethrown.
            try { process.Kill(); } catch (InvalidOperationException) { }
            throw;
        }
    }

    /// <summary>
    /// A record, so ReadAsync can match the previous tab by value.
    /// </summary>
    private sealed record Tab(string Browser, string Window, string Key);

    /// <summary>
    /// Nothing to release here; the injected HttpClient is left alone.
    /// </summary>
    public void Dispose() { }
}
