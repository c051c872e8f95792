using System.Diagnostics;
using System.Globalization;
using Lucent.Settings;
using Lucent.Streaming;

namespace Lucent.Mac.Streaming;

/// <summary>
/// Spotify through its AppleScript dictionary, reached by running <c>osascript</c>.
/// <para>
/// Position, volume, state and track come back tab-separated in one script so a poll is one
/// process launch.
/// </para>
/// </summary>
public sealed partial class SpotifyAppRemote : IRemotePlayer, IRemoteModes, IRemoteVolume, IRemoteOpener, IRemoteNotifier, IRemoteLinkPlayer
{
	public string Name => "Spotify";

	private const string Osascript = "/usr/bin/osascript";

	private const string NotOpen = "Open Spotify and play something, then Lucent can show and control it.";

	/// <summary>
	/// One line, tab-separated: the player state (or "closed" or "stopped"), then the track's
	/// id, name, artist, album, duration in milliseconds, the position in seconds, the artwork
	/// link, shuffling, repeating and the sound volume in percent.
	/// </summary>
	private const string ReadScript = """
		if application "Spotify" is not running then return "closed"
		tell application "Spotify"
			set state to player state as string
			if state is "stopped" then return "stopped"
			set t to current track
			return state & tab & (id of t) & tab & (name of t) & tab & (artist of t) & tab & (album of t) & tab & (duration of t) & tab & (player position as string) & tab & (artwork url of t) & tab & (shuffling as string) & tab & (repeating as string) & tab & (sound volume as string)
		end tell
		""";


	/// <summary>
	/// Subscriptions go straight to the app's playback-changed notification, so adding and removing
	/// the same handler must pass the same delegate.
	/// </summary>
	public event EventHandler Changed
	{
		add => AppAnnouncements.Listen(AppAnnouncements.Spotify, value);
		remove => AppAnnouncements.StopListening(AppAnnouncements.Spotify, value);
	}

	public bool IsOpen => IsRunning();

	public Task OpenAsync(CancellationToken cancel) =>
		AppOpener.OpenAppAsync("com.spotify.client", $"Lucent couldn't find {Name} on this Mac. Install it from spotify.com.", cancel);

	public async Task<RemoteState?> ReadAsync(CancellationToken cancel)
	{
		string text = await RunAsync(ReadScript, cancel);
		string[] f = text.Split('\t');
		string status = f[0];
		DateTime heard = DateTime.UtcNow;
		// A closed app is an error to the caller, while a stopped player is a normal empty state
		// and yields null.
		if (status == "closed") throw new RemoteProblem(NotOpen);
		if (status == "stopped") return null;
		bool playing = status == "playing";
		// Fewer than seven fields means no track came back; the poll still reports play state,
		// with a zero position.
		if (f.Length < 7) return new(null, playing, TimeSpan.Zero, heard);
		// The id is a URI; the part after its last colon is the short id, and the whole URI
		// goes along with the track.
		string id = f[1];
		// With no colon, LastIndexOf gives -1 and the whole id is kept, for example "abc" stays
		// "abc" while "spotify:track:abc" gives "abc".
		string uniq = id[(id.LastIndexOf(':') + 1)..];
		// Artwork is kept only as an https link; anything else in that field becomes null.
		string? art = f.Length > 7 && f[7].StartsWith("https://", StringComparison.Ordinal) ? f[7] : null;
		// Duration arrives in milliseconds, so 215000 becomes 215 seconds here.
		RemoteTrack track = new(uniq, f[2], f[3], f[4], Seconds(f[5]) / 1000.0, art, id);
		// Shuffle, repeat and volume are read only when the line has them, so a shorter
		// line does not throw out of the poll.
		bool? shuffling = f.Length > 8 ? Flag(f[8]) : null;
		// The dictionary has only a true or false repeat flag, so true maps to repeating the whole
		// context, never one song.
		RepeatMode? repeat = f.Length > 9 ? Flag(f[9]) switch { true => RepeatMode.All, false => RepeatMode.Off, _ => null } : null;
		// NumberStyles.None rejects signs and decimals, so only a plain integer percent such as 65
		// becomes 0.65 before conversion.
		double? volume = f.Length > 10 && int.TryParse(f[10], NumberStyles.None, CultureInfo.InvariantCulture, out int v)
			? SpotifyVolume.FromSpotify(v / 100.0) : null;
		return new(track, playing, Seconds(f[6]), heard, Volume: volume, Shuffle: shuffling, Repeat: repeat);
	}

	public Task SetVolumeAsync(double volume, CancellationToken cancel) =>
		TellAsync($"set sound volume to {SpotifyVolume.ToSpotifyPercent(volume)}", cancel);

	private static bool? Flag(string text) => text switch
	{
		"true" => true,
		"false" => false,
		_ => null,
	};

	/// <summary>Shuffle through the dictionary.</summary>
	public Task SetShuffleAsync(bool on, CancellationToken cancel) =>
		TellAsync($"set shuffling to {(on ? "true" : "false")}", cancel);

	/// <summary>A song mode would loop one track, which nothing in the dictionary expresses.</summary>
	public Task SetRepeatAsync(RepeatMode mode, CancellationToken cancel) => mode switch
	{
		RepeatMode.All => TellAsync("set repeating to true", cancel),
		RepeatMode.Off => TellAsync("set repeating to false", cancel),
		_ => throw new NotSupportedException("Spotify's AppleScript can't repeat one song."),
	};

	public Task PlayAsync(CancellationToken cancel) => TellAsync("play", cancel);

	/// <summary>Plays the link, in its context when there is one, and returns true.</summary>
	public async Task<bool> PlayLinkAsync(string link, string? context, CancellationToken cancel)
	{
		await TellAsync(context is null ? $"play track {Quoted(link)}" : $"play track {Quoted(link)} in context {Quoted(context)}", cancel);
		return true;
	}

	/// <summary>
	/// Backslashes are escaped before quotes so that the backslashes added for quotes are not
	/// doubled.
	/// </summary>
	private static string Quoted(string text) => $"\"{text.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal)}\"";

	public Task PauseAsync(CancellationToken cancel) => TellAsync("pause", cancel);

	public Task NextAsync(CancellationToken cancel) => TellAsync("next track", cancel);

	public Task PreviousAsync(CancellationToken cancel) => TellAsync("previous track", cancel);

	public Task SeekAsync(TimeSpan position, CancellationToken cancel) =>
		TellAsync($"set player position to {Math.Max(0, position.TotalSeconds).ToString("0.###", CultureInfo.InvariantCulture)}", cancel);

	public Task<byte[]?> ArtworkAsync(RemoteTrack track, CancellationToken cancel) =>
		Task.FromResult<byte[]?>(null);

	/// <summary>
	/// A comma is turned into a dot first because the reported number can use either mark;
	/// unparsable, zero or negative values all become zero.
	/// </summary>
	private static TimeSpan Seconds(string text) =>
		double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double s) && s > 0
			? TimeSpan.FromSeconds(s) : TimeSpan.Zero;

	// Refuses rather than launching Spotify.
	private async Task TellAsync(string command, CancellationToken cancel)
	{
		// The running check is repeated inside the script, so an app that quits after the first
		// check still returns "closed" instead of being launched by the tell.
		if (await RunAsync($"if application \"Spotify\" is not running then return \"closed\"\ntell application \"Spotify\" to {command}\nreturn \"ok\"", cancel) == "closed")
			throw new RemoteProblem(NotOpen);
	}

	private static async Task<string> RunAsync(string script, CancellationToken cancel)
	{
		// Without a running Spotify there is nothing for osascript to reach.
		if (!await Task.Run(IsRunning, cancel)) return "closed";
		ProcessStartInfo start = new(Osascript)
		{
			RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
		};
		Process process = Process.Start(start) ?? throw new RemoteProblem("Lucent couldn't run AppleScript to reach Spotify.");
		try
		{
			await process.StandardInput.WriteAsync(script);
			process.StandardInput.Close();
			// Both streams are read before waiting for exit, so a full pipe cannot stall the child
			// while we wait.
			Task<string> output = process.StandardOutput.ReadToEndAsync(cancel);
			Task<string> error = process.StandardError.ReadToEndAsync(cancel);
			await process.WaitForExitAsync(cancel);
			if (process.ExitCode != 0)
			{
				// Error -1743 is the macOS Automation permission refusal, which gets its own
				// message.
				string reason = (await error).Contains("-1743", StringComparison.Ordinal)
					? "Lucent isn't allowed to control Spotify. Turn it on in System Settings, Privacy & Security, Automation."
					: "Spotify didn't answer just now.";
				throw new RemoteProblem(reason);
			}
			return (await output).TrimEnd('\n', '\r');
		}
		catch (OperationCanceledException)
		{
			// Kill throws InvalidOperationException if the process has already exited; that case
			// is ignored and the cancellation still propagates.
			try { process.Kill(); } catch (InvalidOperationException) { }
			throw;
		}
		finally { process?.Dispose(); }
	}

	private static bool IsRunning() => AppOpener.IsRunning("Spotify");

	public void Dispose() { }
}
