using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using Lucent.Settings;

namespace Lucent.Streaming;

/// <summary>
/// Checks, without Spotify or the network, the parts of receiving and asking Spotify for a room's
/// song that wait a long time between asks, because Spotify waits a long time when it is asked
/// too often: how long Lucent waits when Spotify says to back off, how long it waits between asks
/// of the paused player, and what happens when a song is picked while Lucent is still waiting to
/// ask.
/// </summary>
public static class SpotifyLimitSelfTest
{
    /// <summary>Any Spotify song.</summary>
    private const string Song = "spotify:track:4uLU6hMCjMI75M1A2tKUQC";

    /// <summary>Any playlist, like <see cref="Song"/>.</summary>
    private const string Playlist = "spotify:playlist:37i9dQZF1DXcBWIGoYBM5M";

    /// <summary>
    /// Checks the pacing, logs the outcome, and returns how many checks failed.
    /// Spotify is never asked anything and nothing is started.
    /// </summary>
    public static int Run(Action<string> log)
    {
        var failures = 0;
        // Failures are counted, not thrown, so every check runs and the total shows them all.
        void Check(string what, TimeSpan got, TimeSpan expected)
        {
            if (got != expected)
            {
                log($"::error::Spotify limits: {what}: got {got}, expected {expected}.");
                failures++;
            }
        }

        // A fixed instant is passed in as "now", so the date-based answers come out exact: 51
        // minutes ahead gives exactly 51 minutes.
        var when = new DateTimeOffset(2026, 10, 31, 14, 0, 0, TimeSpan.Zero);
        // 28800 seconds is 8 hours. This confirms a long back-off is kept whole.
        Check("Retry-After in seconds", SpotifyRemote.RetryAfter(new RetryConditionHeaderValue(TimeSpan.FromSeconds(28800)), when), TimeSpan.FromHours(8));
        Check("Retry-After as a date", SpotifyRemote.RetryAfter(new RetryConditionHeaderValue(when.AddMinutes(51)), when), TimeSpan.FromMinutes(51));
        // A Retry-After already in the past gives the same 5-second wait as no header at all, so a
        // stale date never means asking again at once.
        Check("Retry-After in the past", SpotifyRemote.RetryAfter(new RetryConditionHeaderValue(when.AddMinutes(-5)), when), TimeSpan.FromSeconds(5));
        Check("no Retry-After", SpotifyRemote.RetryAfter(null, when), TimeSpan.FromSeconds(5));

        // How long the player has been paused sets how often it is read: 10 seconds gives every 5
        // seconds, 3 minutes every 15 seconds, half an hour every minute, and overnight every 5
        // minutes.
        Check("just paused", SpotifyRemote.IdleReadEvery(TimeSpan.FromSeconds(10)), TimeSpan.FromSeconds(5));
        Check("paused a few minutes", SpotifyRemote.IdleReadEvery(TimeSpan.FromMinutes(3)), TimeSpan.FromSeconds(15));
        Check("paused half an hour", SpotifyRemote.IdleReadEvery(TimeSpan.FromMinutes(30)), TimeSpan.FromMinutes(1));
        Check("paused overnight", SpotifyRemote.IdleReadEvery(TimeSpan.FromHours(8)), TimeSpan.FromMinutes(5));

        // Spotify sign-in needs a client ID, so one is set for the checks when none is there,
        // and the previous value is put back afterwards.
        var yourId = Environment.GetEnvironmentVariable("LUCENT_SPOTIFY_CLIENT_ID");
        if (SpotifySignIn.ClientId is null) Environment.SetEnvironmentVariable("LUCENT_SPOTIFY_CLIENT_ID", "self-test");
        try
        {
            // Run is synchronous, so the async checks are waited on here. They must finish before
            // the client ID is put back.
            failures += PacingAsync(log).GetAwaiter().GetResult();
            failures += ChosenWhileWaitingAsync(log).GetAwaiter().GetResult();
        }
        finally
        {
            // The earlier value is put back even when it was null, which removes the variable
            // again, so the "self-test" ID never outlives the checks.
            Environment.SetEnvironmentVariable("LUCENT_SPOTIFY_CLIENT_ID", yourId);
        }

        log(failures == 0
            ? "Spotify limits: Retry-After, pacing and songs chosen during a wait OK."
            : $"Spotify limits: {failures} problem(s).");
        return failures;
    }

    /// <summary>
    /// Reads the player twenty times in a row, every Spotify answer being a failure or
    /// "nothing playing", and counts the calls it makes: it must ask at most once.
    /// </summary>
    private static async Task<int> PacingAsync(Action<string> log)
    {
        var failures = 0;
        foreach (var (what, keepGoing, answer) in new (string What, bool KeepGoing, HttpStatusCode Answer)[]
        {
            ("paused here while Spotify fails", false, HttpStatusCode.BadGateway),
            ("paused here while Spotify says no", false, HttpStatusCode.Forbidden),
            ("playing here while Spotify says nothing plays", true, HttpStatusCode.NoContent),
            ("playing here while Spotify fails", true, HttpStatusCode.BadGateway),
        })
        {
            var asked = 0;
            // A new client and counter for each case, so one case's calls are never counted in
            // another.
            using var http = new HttpClient(new Answering(_ =>
            {
                asked++;
                return new HttpResponseMessage(answer);
            }));

            using var spotify = new SpotifyRemote(http, "self-test", _ => { },
                new StandIn(keepGoing, opensOnly: false));
            // Twenty reads in quick succession. Asking once or not at all passes. A second ask
            // means a failure or a "nothing playing" answer did not hold the next reads back.
            for (var read = 0; read < 20; read++)
            {
                // Every one is an answer another check covers; here only how often Spotify is asked.
                try { await spotify.ReadAsync(CancellationToken.None); } catch (RemoteProblem) { }
            }

            if (asked > 1)
            {
                log($"::error::Spotify limits: {what}: the Web API was asked {asked} times in 20 quick reads, expected once.");
                failures++;
            }
        }

        return failures;
    }

    /// <summary>
    /// Picks a song while Lucent is still waiting to ask Spotify. The Web API must not be
    /// asked at all, the app must be given that song of that playlist, and where the app only
    /// opens songs the customer is asked to press play there.
    /// </summary>
    private static async Task<int> ChosenWhileWaitingAsync(Action<string> log)
    {
        var failures = 0;

        // Half a minute from now, so the pick happens well before it.
        SpotifyWait.WaitFor(TimeSpan.FromSeconds(30));

        // A song in Spotify's own form.
        var song = new RemoteTrack("4uLU6hMCjMI75M1A2tKUQC", "A song", "An artist", "An album",
            TimeSpan.FromMinutes(3), null, Song, null);
        var list = new RemoteList(Playlist, "A playlist", new[] { song }, null);

        // Both kinds of app run inside the same 30-second wait set above, so neither one may reach
        // the Web API.
        foreach (var opensOnly in new[] { false, true })
        {
            var asked = 0;
            using var http = new HttpClient(new Answering(_ =>
            {
                asked++;
                return new HttpResponseMessage(HttpStatusCode.NoContent);
            }));

            var app = new StandIn(playing: false, opensOnly);
            using var spotify = new SpotifyRemote(http, "self-test", _ => { }, app);
            string? problem = null;
            try { await spotify.PlayFromListAsync(list, song, CancellationToken.None); }
            catch (RemoteProblem complaint) { problem = complaint.Message; }

            var what = opensOnly ? "an app that only shows songs" : "an app that plays songs";

            // A song that never reached the app leaves Played null, and that fails here along with
            // a wrong link or playlist.
            if (asked > 0
                || app.Played is not { } played
                || played.Link != Song
                || played.Context != Playlist)
            {
                // Printing the whole Played value shows both link and playlist, or nothing, when
                // the app got the wrong song.
                log($"::error::Spotify limits: a song chosen during a wait, with {what}: asked the Web API {asked} times, gave the app {app.Played}.");
                failures++;
            }

            // When the app only opens songs, the customer is told to press play there.
            // When it plays songs itself there is nothing to say.
            if (opensOnly != (problem?.Contains("Press play there", StringComparison.Ordinal) == true))
            {
                log($"::error::Spotify limits: a song chosen during a wait, with {what}: the player said \"{problem}\".");
                failures++;
            }
        }

        return failures;
    }

    /// <summary>Answers each request the way a test asks, without the network.</summary>
    private sealed class Answering(Func<HttpRequestMessage, HttpResponseMessage> answer)
        : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request, CancellationToken cancel)
            => Task.FromResult(request.RequestUri?.Host == "accounts.spotify.com"
                ? new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new StringContent("{\"access_token\":\"self-test\",\"expires_in\":3600}"),
                }
                : answer(request));
    }

    /// <summary>
    /// Stands in for the app's player: reports Spotify playing or not, and records what the
    /// Web API asked it to play.
    /// </summary>
    private sealed class StandIn : IRemotePlayer, IRemoteLinkPlayer
    {
        /// <summary>Whether Spotify is playing, and whether the app only opens songs rather than playing them.</summary>
        public StandIn(bool playing, bool opensOnly)
        {
            playing_ = playing;
            opensOnly_ = opensOnly;
        }

        /// <summary>What the Web API asked this to play, and from which playlist.</summary>
        public (string Link, string Context)? Played { get; private set; }

        /// <inheritdoc />
        public string Name => "Spotify";

        private readonly bool playing_;
        private readonly bool opensOnly_;

        /// <inheritdoc />
        public Task<RemoteState> ReadAsync(CancellationToken cancel)
            => Task.FromResult(new RemoteState(
                new RemoteTrack("loaded", "Another song", "An artist", "An album",
                    TimeSpan.FromMinutes(4), null),
                playing_, TimeSpan.FromSeconds(30), DateTime.UtcNow));

        /// <inheritdoc />
        public Task<bool> PlayLinkAsync(string link, string? context, CancellationToken cancel)
        {
            Played = (link, context!);
            // False tells the caller the app only opened the song and did not start it, which is
            // what should lead to the "Press play there" complaint.
            return Task.FromResult(!opensOnly_);
        }

        /// <inheritdoc />
        public Task PlayAsync(CancellationToken cancel) => Task.CompletedTask;

        /// <inheritdoc />
        public Task PauseAsync(CancellationToken cancel) => Task.CompletedTask;

        /// <inheritdoc />
        public Task NextAsync(CancellationToken cancel) => Task.CompletedTask;

        /// <inheritdoc />
        public Task PreviousAsync(CancellationToken cancel) => Task.CompletedTask;

        /// <inheritdoc />
        public Task SeekAsync(TimeSpan position, CancellationToken cancel) => Task.CompletedTask;

        /// <inheritdoc />
        public Task<byte[]?> ArtworkAsync(RemoteTrack track, CancellationToken cancel)
            => Task.FromResult<byte[]?>(null);

        /// <inheritdoc />
        public void Dispose()
        {
        }
    }
}
