namespace Lucent.Lastfm;

/// <summary>
/// Checks the Scrobbler against Last.fm's rules for when a song counts, and against the
/// fallbacks that keep scrobbles through a connection that's down or a sign-in that's gone.
/// It uses a fake Last.fm and a clock that only moves when a song is played on it.
/// </summary>
public static class ScrobbleSelfTest
{
	/// <summary>
	/// The fixed start makes every scrobble's StartedAt predictable, so the check below can compare
	/// it exactly.
	/// </summary>
	static readonly DateTime Start = new(2026, 10, 28, 12, 0, 0, DateTimeKind.Utc);
	/// <summary>
	/// The playback step. Each observation moves the reported position and the clock forward by 200
	/// ms.
	/// </summary>
	static readonly TimeSpan Tick = TimeSpan.FromMilliseconds(200);

	public static int Run(Action<string> log)
	{
		int failures = 0;
		// This counts failures instead of stopping, so one run reports every broken rule.
		void Check(bool ok, string what) { if (!ok) { log("Scrobbling: " + what); failures++; } }

		// A three-minute song is scrobbled once, the moment half of it has been heard.
		var (scrobbler, fs, clock) = Make();
		var song = new ScrobbleSong("Boards of Canada", "Roygbiv", "Music Has the Right to Children",
			TimeSpan.FromMinutes(3), "", true);
		// 89 s at 200 ms steps with both ends included is 446 observations, and the last one
		// reports position 89 s.
		clock.Play(scrobbler, song, TimeSpan.FromSeconds(89));                                      // under half, so not yet
		Check(fs.Sent.Count == 0, "a 3-minute song counted before half of it was heard.");
		Check(fs.NowPlaying.Count == 1, $"now playing was sent {fs.NowPlaying.Count} times, not once.");
		// This resumes at 89 s, so positions run from 89 s to 91 s and cross the 90 s halfway
		// mark.
		clock.Play(scrobbler, song, time: TimeSpan.FromSeconds(2), from: TimeSpan.FromSeconds(89));  // half of 180 is 90
		Check(fs.Sent.Count == 1, $"a 3-minute song heard for 91 s was scrobbled {fs.Sent.Count} times, not once.");
		// The first observation happens at Start, so the scrobble must carry Start and not the
		// moment it was sent.
		Check(fs.Sent.FirstOrDefault()?.StartedAt == new DateTimeOffset(Start).ToUnixTimeSeconds(),
			"the scrobble doesn't carry the time the song started.");
		// Playing on to 171 s must not add a second scrobble for the same play.
		clock.Play(scrobbler, song, time: TimeSpan.FromSeconds(80), from: TimeSpan.FromSeconds(91));
		Check(fs.Sent.Count == 1, "a song counted twice in one play.");

		// Four minutes is as long as any song has to be.
		var (longScrobbler, long_, longClock) = Make();
		longClock.Play(longScrobbler, new ScrobbleSong("Orbital", "Halcyon", "", TimeSpan.FromMinutes(10), "", true),
			time: TimeSpan.FromSeconds(241));
		Check(long_.Sent.Count == 1, "a 10-minute song didn't count after four minutes.");

		// Less than thirty seconds never counts, however long it's watched.
		longClock.Play(longScrobbler, new ScrobbleSong("Aphex Twin", "Btoum-Roumada", "", TimeSpan.FromSeconds(20),
				"", true), time: TimeSpan.FromSeconds(20));
		Check(long_.Sent.Count == 1, "a 20-second song counted.");

		// Time in a pause doesn't count: the clock runs on while the song doesn't, and a song
		// left paused partway mustn't count before its half has been heard.
		var (pausedScrobbler, paused, pausedClock) = Make();
		var pause = new ScrobbleSong("Bonobo", "Kerala", "", TimeSpan.FromMinutes(4), "", true);
		// The halfway mark of a 4-minute song is 120 s, so after 60 s it is still 60 s short.
		pausedClock.Play(pausedScrobbler, pause, time: TimeSpan.FromSeconds(60));                   // playing: 60 of 120 heard
		pausedClock.Play(pausedScrobbler, pause, time: TimeSpan.FromMinutes(5), from: TimeSpan.FromSeconds(60), // paused 5 min
			playing: false);
		Check(paused.Sent.Count == 0, "time spent paused counted.");
		// Positions 60 s to 121 s pass 120 s only after the pause, so the count must come from
		// heard position and not clock time.
		pausedClock.Play(pausedScrobbler, pause, time: TimeSpan.FromSeconds(61), from: TimeSpan.FromSeconds(60)); // on again
		Check(paused.Sent.Count == 1, "a song paused partway didn't count once the rest of its half was heard.");
		// One now-playing at the start and one when playback resumes.
		Check(paused.NowPlaying.Count == 2, $"now playing was sent {paused.NowPlaying.Count} times, not again after the pause.");

		// Played twice, scrobbled twice.
		var (againScrobbler, again, againClock) = Make();
		var twice = new ScrobbleSong("Tycho", "Awake", "", TimeSpan.FromMinutes(2), "", true);
		againClock.Play(againScrobbler, twice, time: TimeSpan.FromMinutes(2));
		againClock.Play(againScrobbler, twice, time: TimeSpan.FromMinutes(2));
		Check(again.Sent.Count == 2, $"a song played twice in a row was scrobbled {again.Sent.Count} times, not twice.");

		// Radio: a stream has no length and reports no position, so the four-minute rule and the
		// fifty-percent rule can't apply to it; the song counts after a minute, flagged as not
		// chosen by the listener.
		var (radioScrobbler, radio, radioClock) = Make();
		var stream = new ScrobbleSong("Carbon Based Lifeforms", "Photosynthesis", "",
			TimeSpan.Zero, "", false);
		// No position is reported, so only listening time on the clock can decide the scrobble.
		radioClock.Play(radioScrobbler, stream, time: TimeSpan.FromSeconds(59), position: false);
		Check(radio.Sent.Count == 0, "a radio song counted before a minute.");
		radioClock.Play(radioScrobbler, stream, time: TimeSpan.FromSeconds(2), position: false);
		Check(radio.Sent.Count == 1 && radio.Sent[0].ChosenByUser == false,
			"a radio song didn't count after a minute, as not chosen by the listener.");

		// No artist, no scrobble: Last.fm won't take one.
		var (untagged, uf, untaggedClock) = Make();
		untaggedClock.Play(untagged, new ScrobbleSong("", "Track 01", "", TimeSpan.FromMinutes(3), "", true),
			time: TimeSpan.FromMinutes(3));
		Check(uf.Sent.Count == 0 && uf.NowPlaying.Count == 0, "a song with no artist went to Last.fm.");

		// Offline: Last.fm is down, so songs have to wait rather than be thrown away, and they're
		// said to be waiting rather than failed.
		var (offline, of, offlineClock) = Make();
		of.Offline = true;
		offlineClock.Play(offline, new ScrobbleSong("Moby", "Porcelain", "", TimeSpan.FromMinutes(2), "", true),
			time: TimeSpan.FromMinutes(2));
		offlineClock.Play(offline, new ScrobbleSong("Air", "La Femme d'Argent", "", TimeSpan.FromMinutes(2), "", true),
			time: TimeSpan.FromMinutes(2));
		Check(offline.Waiting == 2 && offline.Problem != null,
			$"offline, {offline.Waiting} scrobbles were waiting, not 2, or no problem was shown.");
		// And when it's back, they go in one batch.
		of.Offline = false;
		offlineClock.Play(offline, new ScrobbleSong("Massive Attack", "Teardrop", "", TimeSpan.FromMinutes(5), "", true),
			time: TimeSpan.FromMinutes(6));
		// The two waiting scrobbles and the new one must go in one call, so there is one batch and
		// not three.
		Check(offline.Waiting == 0 && of.Sent.Count == 3 && of.Batches == 1,
			$"back online, {of.Sent.Count} of 3 scrobbles went in {of.Batches} batches, with {offline.Waiting} left waiting.");

		// Signed out somewhere else: Last.fm says so when the next scrobble is sent, and Lucent
		// should sign out rather than carry on.
		var (signedOutScrobbler, so, signedOutClock) = Make();
		bool signedOut = false;
		signedOutScrobbler.SignedOut += (_, _) => signedOut = true;
		// The fake throws its sign-in error on the next scrobble.
		so.SignInGone = true;
		signedOutClock.Play(signedOutScrobbler, new ScrobbleSong("Röyksopp", "Eple", "", TimeSpan.FromMinutes(2), "", true),
			time: TimeSpan.FromMinutes(2));
		Check(signedOut, "a sign-in Last.fm no longer takes didn't sign Lucent out.");

		// A heart is kept on Last.fm: loving a song and taking it back both go there, and
		// whether it's loved is read back from there.
		var (loves, lf, _) = Make();
		var loved = loves.LoveAsync("Bicep", "Glue", true).Result;
		var isLoved = loves.IsLovedAsync("Bicep", "Glue", default).Result;
		var unloved = loves.LoveAsync("Bicep", "Glue", false).Result;
		// Loving and unloving must reach the service in that order, and the true value must not be
		// answered locally.
		Check(loved && unloved && lf.Loves.SequenceEqual(new[] { ("Bicep", "Glue", true), ("Bicep", "Glue", false) }),
			"hearting a song didn't love it on Last.fm and back.");
		// The second read comes after the unlove, so it must come back false.
		Check(isLoved && !loves.IsLovedAsync("Bicep", "Glue", default).Result,
			"a loved song didn't show as loved, or still did after the love was taken back.");

		// A signed call is one Last.fm will accept: the request's fields in order with their
		// names, the secret, and the MD5 of all of it in hex, lower case.
		var fields = new Dictionary<string, string>
		{
			["token"] = "T0k", ["method"] = "auth.getSession", ["api_key"] = "K3y", ["format"] = "json",
		};
		// The expected string has the fields in name order and leaves out "format", with the
		// secret at the end.
		var expected = Convert.ToHexStringLower(
			System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(
				"api_keyK3ymethodauth.getSessiontokenT0ks3cret")));
		Check(LastfmClient.Sign(fields, "s3cret") == expected,
			"calls aren't signed the way Last.fm checks them.");

		log(failures == 0 ? "Scrobbling: Last.fm's rules for when a song counts are kept."
			: $"Scrobbling: {failures} problem(s).");
		return failures;
	}

	/// <summary>
	/// Each scenario gets its own fake and clock so counts never leak between scenarios.
	/// </summary>
	static (Scrobbler, FakeLastfm, Clock) Make()
	{
		var fake = new FakeLastfm();
		var clock = new Clock();
		// The Scrobbler reads time only through this clock, which moves only inside Play.
		return (new Scrobbler(fake, null, () => clock.Now), fake, clock);
	}

	sealed class Clock
	{
		public DateTime Now { get; private set; } = Start;

		/// <summary>One playing song, going past on the clock, the Scrobbler watching: what it
		///  does at each point is the whole of what is being asked of it.</summary>
		public void Play(Scrobbler scrobbler, ScrobbleSong song, TimeSpan time, TimeSpan from = default,
			bool playing = true, bool position = true)
		{
			// The loop includes its upper bound, so the final position is exactly from + time. The
			// clock advances one Tick more than time.
			for (var played = TimeSpan.Zero; played <= time; played += Tick)
			{
				// Paused, the position stands still; without a position, none is reported.
				scrobbler.Observe(new Listening(song, playing, !position ? null :
					from + (playing ? played : TimeSpan.Zero)));
				Now += Tick;
			}
		}
	}

	/// <summary>Records what it is asked, and is down when told to be.</summary>
	sealed class FakeLastfm : IScrobbleService
	{
		public List<ScrobbleSong> NowPlaying { get; } = [];
		public List<Scrobble> Sent { get; } = [];
		public List<(string Artist, string Title, bool Love)> Loves { get; } = [];
		public int Batches { get; private set; }
		public bool Offline { get; set; }
		public bool SignInGone { get; set; }

		public Task NowPlayingAsync(ScrobbleSong song, CancellationToken cancel)
		{ NowPlaying.Add(song); return Task.CompletedTask; }

		public Task LoveAsync(string artist, string title, bool love, CancellationToken cancel)
		{ Loves.Add((artist, title, love)); return Task.CompletedTask; }

		public Task<bool?> IsLovedAsync(string artist, string title, CancellationToken cancel)
			=> Task.FromResult((bool?)Loves.LastOrDefault(l => l.Artist == artist && l.Title == title).Love);

		public Task ScrobbleAsync(IReadOnlyList<Scrobble> scrobbles, CancellationToken cancel)
		{
			// A LastfmProblem carrying code 9 is what this test expects to raise SignedOut.
			if (SignInGone) throw new LastfmProblem("Signed out.", 9);
			// A network failure, which the Scrobbler must answer by queuing the scrobble rather
			// than dropping it.
			if (Offline) throw new HttpRequestException("Offline.");
			// Batches are counted only for calls that succeed.
			Batches++;
			Sent.AddRange(scrobbles);
			return Task.CompletedTask;
		}
	}
}
