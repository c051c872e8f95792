/*
 * Controls the macOS Music app by running AppleScript through osascript and turning its printed
 * answers into playlists, tracks and player state. Every script goes through RunAsync, which feeds
 * the script on standard input and returns trimmed standard output. Commands go through TellAsync,
 * which first checks that Music is running. Readers use their own scripts and parse the tab- or
 * control-character-separated text. Playlists travel as "music:playlist:" plus a hexadecimal
 * persistent id, or as FavoritesUri for the favourites, and PlaylistReference turns either back
 * into an AppleScript reference.
 */
using System.Diagnostics;
using System.Globalization;
using Lucent.Settings;
using Lucent.Streaming;

namespace Lucent.Mac.Streaming;

/// <summary>
/// Drives the Music app on this Mac through AppleScript. The script goes in on standard input so no
/// shell ever reads it, and the answer comes back as plain text. Music's player-change notification
/// raises <see cref="Changed"/>.
/// </summary>
public sealed partial class AppleMusicRemote : IRemotePlayer, IDisposable, IRemoteLists, IRemotePlaylists,
    IRemotePlaylistMaker, IRemoteVolume, IRemoteModes, IRemoteDevices, IRemoteOpener, IRemoteNotifier
{
    /// <summary>
    /// Built once from SongsScript against whatever playlist Music is playing, without the detail
    /// columns; ListAsync reuses it on every call.
    /// </summary>
    static readonly string ListScript = SongsScript("current playlist", false);

    /// <summary>
    /// An absolute path, so the launcher is not looked up through the search path.
    /// </summary>
    const string Osascript = "/usr/bin/osascript";

    /// <summary>The favourites stand as a playlist of their own under this address.</summary>
    internal const string FavoritesUri = "music:favorites";

    /// <summary>
    /// One line per playlist of the user's own: its persistent id, its name and how many songs
    /// it has, tab-separated.
    /// </summary>
    const string PlaylistsScript = """
          if application "Music" is not running then return "closed"
          tell application "Music"
              set found to ""
              repeat with p in user playlists
                  if special kind of p is none and smart of p is false then
                      set found to found & (persistent ID of p) & tab & (name of p) & tab & (count of tracks of p) & linefeed
                  end if
              end repeat
              return found
          end tell
          """;

    /// <summary>
    /// One line, tab-separated: the player state (or "closed" or "stopped"), then the track's
    /// persistent id, name, artist, album, duration and the position in seconds, the AirPlay
    /// device, the sound volume in percent, shuffle, repeat and the id of the playlist playing.
    /// </summary>
    const string ReadScript = """
          if application "Music" is not running then return "closed"
          tell application "Music"
              set state to player state as string
              if state is "stopped" then return "stopped"
              set t to current track
              set device to ""
              try
                  set device to name of first AirPlay device whose selected is true
              end try
              set listId to ""
              try
                  set listId to persistent ID of current playlist
              end try
              return state & tab & (persistent ID of t) & tab & (name of t) & tab & (artist of t) & tab & (album of t) & tab & (duration of t) & tab & (player position as string) & tab & device & tab & (sound volume as string) & tab & (shuffle enabled as string) & tab & (song repeat as string) & tab & listId
          end tell
          """;

    /// <summary>The current track's first artwork, printed as AppleScript data, or nothing.</summary>
    const string ArtworkScript = """
          if application "Music" is not running then return ""
          tell application "Music"
              try
                  return raw data of artwork 1 of current track
              on error
                  return ""
              end try
          end tell
          """;

    /// <inheritdoc />
    public string Name => "Apple Music";

    /// <inheritdoc />
    public event EventHandler? Changed
    {
        // Handlers are handed to AppAnnouncements under the Music key, and no handler list is kept
        // in this class.
        add => AppAnnouncements.Listen(AppAnnouncements.Music, value);
        remove => AppAnnouncements.StopListening(AppAnnouncements.Music, value);
    }

    /// <inheritdoc />
    public bool IsOpen => AppOpener.IsRunning("Music");

    /// <inheritdoc />
    public Task OpenAsync(CancellationToken cancel) =>
        AppOpener.OpenAppAsync("com.apple.Music", "Lucent couldn't open the Music app.", cancel);

    /// <inheritdoc />
    public async Task<IReadOnlyList<RemotePlaylist>> PlaylistsAsync(CancellationToken cancel)
    {
        // The script returns "closed" when Music isn't running; otherwise it returns one
        // tab-separated line per ordinary, non-smart user playlist, possibly none.
        var answer = await RunAsync(PlaylistsScript, cancel);
        if (answer == "closed")
            throw new RemoteProblem("Open the Music app, then Lucent can see its playlists.");
        // The favourites lead the list under FavoritesUri with no count, because PlaylistsScript
        // skips special playlists and never reports them.
        List<RemotePlaylist> lists = [new RemotePlaylist(FavoritesUri, "Favorite Songs", null, null, true)];
        lists.AddRange(ParsePlaylists(answer));
        return lists;
    }

    /// <summary>Reads back the answer to <see cref="PlaylistsScript"/>, fields in the same order the script lists them in.</summary>
    internal static IEnumerable<RemotePlaylist> ParsePlaylists(string text) =>
        text.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(static line => line.Split('\t'))
            .Where(static fields => fields.Length >= 2 && Hex(fields[0]).Length > 0)
            .Select(static fields => new RemotePlaylist("music:playlist:" + Hex(fields[0]),
                fields[1].Length > 0 ? fields[1] : "Untitled playlist",
                fields.Length > 2 && int.TryParse(fields[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int count)
                    ? count : null, null, true));

    /// <inheritdoc />
    public async Task<RemoteList> SongsAsync(RemotePlaylist playlist, CancellationToken cancel)
    {
        // For the favourites this is a lookup by name; for any other playlist it is a lookup by
        // the hex id at the end of its URI.
        string reference = PlaylistReference(playlist);
        // This first resolves the reference to a real persistent id. An empty answer means Music
        // is closed, the reference matched nothing, or the id had no hex characters left.
        string id = Hex(await RunAsync("if application \"Music\" is not running then return \"\"\ntell application \"Music\"\n    try\n        set playlistId to persistent ID of " + reference + "\n    on error\n        return \"\"\n    end try\nend tell\nreturn playlistId", cancel));
        if (string.IsNullOrEmpty(id))
            throw new RemoteProblem("Open the Music app, then Lucent can show what's in its playlists.");
        // The details flag adds album artist, genre, year, track, disc and minutes-since-added
        // columns after the five core columns.
        string answer = await RunAsync(SongsScript(reference, details: true), cancel);
        // ParseList returns null only when the playlist name came back empty, and then an empty
        // list under the caller's own playlist name stands in.
        return ParseList(id, answer) ?? new RemoteList(id, playlist.Name, [], null, false);
    }

    /// <summary>AppleScript that reads a playlist's songs; <paramref name="details"/> adds the tags a browser needs.</summary>
    static string SongsScript(string playlist, bool details) =>
        $$"""
          if application "Music" is not running then return ""
          set nowDate to current date
          tell application "Music"
              try
                  set p to {{playlist}}
              on error
                  return ""
              end try
              set n to count of tracks of p
              if n > 1000 then set n to 1000
              set sep to character id 31
              if n is 0 then return (name of p) & sep
              set AppleScript's text item delimiters to character id 30
              set ids to (persistent ID of tracks 1 thru n of p) as text
              set names to (name of tracks 1 thru n of p) as text
              set artists to (artist of tracks 1 thru n of p) as text
              set albums to (album of tracks 1 thru n of p) as text
              set lengths to (duration of tracks 1 thru n of p) as text
              set found to (name of p) & sep & ids & sep & names & sep & artists & sep & albums & sep & lengths
              if {{(details ? "true" : "false")}} then
                  set albumArtistList to ""
                  set genreList to ""
                  set yearList to ""
                  set trackList to ""
                  set discList to ""
                  set addedList to ""
                  try
                      set albumArtistList to (album artist of tracks 1 thru n of p) as text
                      set genreList to (genre of tracks 1 thru n of p) as text
                      set yearList to (year of tracks 1 thru n of p) as text
                      set trackList to (track number of tracks 1 thru n of p) as text
                      set discList to (disc number of tracks 1 thru n of p) as text
                      set addedDates to (date added of tracks 1 thru n of p)
                      set agoList to {}
                      repeat with d in addedDates
                          try
                              set end of agoList to (nowDate - (contents of d)) div 60
                          on error
                              set end of agoList to ""
                          end try
                      end repeat
                      set addedList to agoList as text
                  end try
                  set found to found & sep & albumArtistList & sep & genreList & sep & yearList & sep & trackList & sep & discList & sep & addedList
              end if
              set AppleScript's text item delimiters to ""
              return found
          end tell
          """;

    /// <summary>The AppleScript that names a playlist, the favourites by name and the rest by their persistent id.</summary>
    static string PlaylistReference(RemotePlaylist playlist) =>
        playlist.Uri == FavoritesUri
            ? "(first playlist whose name is \"Favorite Songs\")"
            : "(first playlist whose persistent ID is \"" + Hex(playlist.Uri.Split(':')[^1]) + "\")";

    /// <inheritdoc />
    public Task PlayPlaylistAsync(RemotePlaylist playlist, CancellationToken cancel) =>
        TellAsync("play " + PlaylistReference(playlist), cancel);

    /// <inheritdoc />
    public async Task<bool> ContainsAsync(RemotePlaylist playlist, RemoteTrack track, CancellationToken cancel)
    {
        // Hex keeps only hexadecimal characters, so no quote or other stray character from the id
        // reaches the script's string literal.
        string id = Hex(track.Id);
        string answer;
        // Favourites are a per-track flag rather than playlist membership, so they are read from
        // the track itself.
        if (playlist.Uri == FavoritesUri)
        {
            // The track is looked for as the current track first, then in the library. Reading
            // "favorited" through run script with a parameter is tried first, and "loved" is tried
            // only if that raises an error.
            answer = await RunAsync($$"""
                if application "Music" is not running then return "closed"
                tell application "Music"
                    set t to missing value
                    try
                        if persistent ID of current track is "{{id}}" then set t to current track
                    end try
                    if t is missing value then
                        try
                            set t to (first track of library playlist 1 whose persistent ID is "{{id}}")
                        end try
                    end if
                end tell
                if t is missing value then return "no"
                try
                    return (run script "on run {t}" & return & "tell application \"Music\" to return favorited of t" & return & "end run" with parameters {t}) as string
                on error
                    try
                        return (run script "on run {t}" & return & "tell application \"Music\" to return loved of t" & return & "end run" with parameters {t}) as string
                    end try
                end try
                return "no"
                """, cancel);
        }
        else
        {
            // Membership counts if a track has the same persistent id, or failing that the same
            // title and artist, with both passed through Quoted.
            answer = await RunAsync($$"""
                if application "Music" is not running then return "closed"
                tell application "Music"
                    set p to (first playlist whose persistent ID is "{{Hex(playlist.Uri.Split(':')[^1])}}")
                    if exists (first track of p whose persistent ID is "{{id}}") then return "true"
                    if exists (first track of p whose name is "{{Quoted(track.Title)}}" and artist is "{{Quoted(track.Artist)}}") then return "true"
                    return "false"
                end tell
                """, cancel);
        }
        // Only the literal answer "true" counts as contained. "closed", "no" and "false" all give
        // false here, and none of them throws.
        return answer == "true";
    }

    /// <summary>Text made safe to stand inside an AppleScript string.</summary>
    static string Quoted(string text) => text.Replace("\\", "\\\\").Replace("\"", "\\\"");

    /// <inheritdoc />
    public async Task<RemotePlaylist> MakePlaylistAsync(string name, CancellationToken cancel)
    {
        // The name is passed through Quoted so that a quote or backslash in it stays inside the
        // AppleScript string.
        string answer = await RunAsync("if application \"Music\" is not running then return \"closed\"\ntell application \"Music\"\n    try\n        set p to make new user playlist with properties {name:\"" + Quoted(name) + "\"}\n        return persistent ID of p\n    on error\n        return \"refused\"\n    end try\nend tell", cancel);
        if (answer == "closed")
            throw new RemoteProblem("Open the Music app, then Lucent can make playlists in it.");
        string id = Hex(answer);
        // The explicit "refused" test is needed because Hex("refused") keeps "efed", which is not
        // empty and would otherwise pass as an id.
        if (string.IsNullOrEmpty(id) || answer == "refused")
            throw new RemoteProblem("Music wouldn't make that playlist. Make it in the Music app, and it shows here to add songs to.");
        // A playlist that has just been made is reported with a song count of zero.
        return new RemotePlaylist("music:playlist:" + id, name, 0, null, true);
    }

    /// <inheritdoc />
    public async Task AddToPlaylistAsync(RemotePlaylist playlist, RemoteTrack track, CancellationToken cancel)
    {
        string id = Hex(track.Id);
        // The add step is spliced in after the tell block so that both branches act on the t found
        // below. The favourites try "favorited" and then "loved"; other playlists get a duplicate
        // of the track.
        string add = playlist.Uri == FavoritesUri
            ? """
              try
                  run script "on run {t}" & return & "tell application \"Music\" to set favorited of t to true" & return & "end run" with parameters {t}
              on error
                  run script "on run {t}" & return & "tell application \"Music\" to set loved of t to true" & return & "end run" with parameters {t}
              end try
              """
            : "tell application \"Music\" to duplicate t to (first playlist whose persistent ID is \"" + Hex(playlist.Uri.Split(':')[^1]) + "\")";
        // The track is looked for in three places in turn: the current track, the playing
        // playlist, then library playlist 1. The first match wins, and an error in any lookup just
        // moves on to the next.
        string answer = await RunAsync($$"""
            if application "Music" is not running then return "closed"
            tell application "Music"
                set t to missing value
                try
                    if persistent ID of current track is "{{id}}" then set t to current track
                end try
                if t is missing value then
                    try
                        set t to (first track of current playlist whose persistent ID is "{{id}}")
                    end try
                end if
                if t is missing value then
                    try
                        set t to (first track of library playlist 1 whose persistent ID is "{{id}}")
                    end try
                end if
                if t is missing value then return "missing"
            end tell
            try
                {{add}}
            on error
                return "refused"
            end try
            return "ok"
            """, cancel);
        if (answer != "ok")
        {
            // Any answer other than "ok", "closed" or "missing" is treated as refused, and that
            // message names the target playlist.
            string message = answer switch
            {
                "closed" => "Open the Music app, then Lucent can add songs to its playlists.",
                "missing" => "Music couldn't find that song any more. Play it again, then try once more.",
                _ => "Music wouldn't add that song to " + playlist.Name + ". A song from Apple Music may need adding to your library first.",
            };
            throw new RemoteProblem(message);
        }
    }

    /// <inheritdoc />
    public async Task<RemoteState?> ReadAsync(CancellationToken cancel)
    {
        // A "closed" or "stopped" answer has no tabs, so it arrives as a single field and is
        // caught by the switch.
        string[] fields = (await RunAsync(ReadScript, cancel)).Split('\t');
        // The time is taken after the script returns and is stored with the position, stamping
        // when that position was read.
        DateTime now = DateTime.UtcNow;
        switch (fields[0])
        {
            case "closed":
                throw new RemoteProblem("Open the Music app and play something, then Lucent can show and control it.");
            case "stopped":
                return null;
        }
        // Any state other than "playing", such as "paused", gives false.
        bool playing = fields[0] == "playing";
        // Fewer than seven fields means the answer lacks a full track and position, so only the
        // playing flag is reported.
        if (fields.Length < 7)
            return new RemoteState(null, playing, TimeSpan.Zero, now, null, null, null, false, null, null, null);
        RemoteTrack track = new(fields[1], fields[2], fields[3], fields[4], Seconds(fields[5]));
        string? device = fields.Length > 7 && fields[7].Length > 0 ? fields[7] : null;
        // Music gives whole percent, mapped to 0–1 and clamped. For example "65" becomes 0.65, and
        // "140" becomes 1.
        double? volume = fields.Length > 8 && int.TryParse(fields[8], NumberStyles.Integer, CultureInfo.InvariantCulture, out int percent)
            ? Math.Clamp(percent / 100d, 0d, 1d) : null;
        bool? shuffle = fields.Length > 9
            ? fields[9] switch { "true" => true, "false" => false, _ => default(bool?) }
            : null;
        // Unrecognised repeat words become null, not Off.
        RepeatMode? repeat = fields.Length > 10
            ? fields[10] switch { "off" => RepeatMode.Off, "all" => RepeatMode.All, "one" => RepeatMode.One, _ => default(RepeatMode?) }
            : null;
        string? listId = fields.Length > 11 && fields[11].Length > 0 ? fields[11] : null;
        return new RemoteState(track, playing, Seconds(fields[6]), now, listId, device, volume, listId != null, shuffle, repeat, null);
    }

    /// <inheritdoc />
    public Task PlayHereAsync(CancellationToken cancel) =>
        TellAsync("set current AirPlay devices to (every AirPlay device whose kind is computer)", cancel);

    /// <inheritdoc />
    public Task SetShuffleAsync(bool on, CancellationToken cancel) =>
        TellAsync("set shuffle enabled to " + (on ? "true" : "false"), cancel);

    /// <inheritdoc />
    public Task SetRepeatAsync(RepeatMode mode, CancellationToken cancel) =>
        TellAsync(mode switch
        {
            RepeatMode.All => "set song repeat to all",
            RepeatMode.One => "set song repeat to one",
            _ => "set song repeat to off",
        }, cancel);

    /// <inheritdoc />
    public async Task<RemoteList?> ListAsync(RemoteState state, CancellationToken cancel)
    {
        // Without a playing list id no script runs at all.
        if (state.ListId == null)
            return null;
        return ParseList(state.ListId, await RunAsync(ListScript, cancel));
    }

    /// <inheritdoc />
    public Task SetVolumeAsync(double volume, CancellationToken cancel) =>
        TellAsync($"set sound volume to {(int)Math.Round(Math.Clamp(volume, 0d, 1d) * 100d)}", cancel);

    /// <inheritdoc />
    public Task PlayFromListAsync(RemoteList list, RemoteTrack track, CancellationToken cancel) =>
        TellAsync($"play (first track of (first playlist whose persistent ID is \"{Hex(list.Id)}\") whose persistent ID is \"{Hex(track.Id)}\")", cancel);

    /// <summary>Reads back the answer to <see cref="SongsScript"/> — the playlist's name first, then its songs' columns.</summary>
    internal static RemoteList? ParseList(string id, string text)
    {
        // U+001F and U+001E are the "character id 31" and "character id 30" separators SongsScript
        // uses between columns and between items in a column.
        string[] parts = text.Split('\u001F');
        // An empty playlist still parses, because the script returns its name followed by one
        // separator. That gives two parts and no songs.
        if (parts.Length < 2 || parts[0].Length == 0)
            return null;
        List<RemoteTrack> songs = [];
        if (parts.Length >= 6)
        {
            // Parts 1 to 5 are ids, names, artists, albums and durations, in the script's order.
            string[][] columns = parts[1..6].Select(static section => section.Split('\u001E')).ToArray();
            // The shortest core column sets the song count, so a column that came back short never
            // causes an out-of-range index.
            int count = columns.Min(static column => column.Length);
            // Up to six detail columns follow; when the script omits them, or their read failed,
            // they are empty or missing.
            string[][] details = parts.Skip(6).Take(6).Select(static section => section.Split('\u001E')).ToArray();
            // Reads detail column which at row i, giving an empty string when either is out of
            // range.
            string Detail(int which, int i) => which < details.Length && i < details[which].Length ? details[which][i] : string.Empty;
            DateTime now = DateTime.UtcNow;
            // With 1000 tracks or more, the script has already cut the list to the first 1000.
            for (int i = 0; i < count; i++)
                songs.Add(new RemoteTrack(columns[0][i], columns[1][i], columns[2][i], columns[3][i], Seconds(columns[4][i]))
                {
                    AlbumArtist = Detail(0, i),
                    Genre = Detail(1, i),
                    Year = Number(Detail(2, i)),
                    TrackNumber = Number(Detail(3, i)),
                    Disc = Number(Detail(4, i)),
                    AddedAt = long.TryParse(Detail(5, i), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long minutes) && minutes >= 0
                        ? now - TimeSpan.FromMinutes(minutes) : null,
                });
        }
        // The list is keyed by the id the caller passed, not by anything in the text.
        return new RemoteList(id, parts[0], songs, null, false);
    }

    /// <summary>A count Music sent, or nothing if it's missing.</summary>
    static uint Number(string text) => uint.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out uint value) ? value : 0;

    /// <summary>The hexadecimal characters an id is spelled in, everything else left out.</summary>
    static string Hex(string id) => new([.. (id ?? string.Empty).Where(Uri.IsHexDigit)]);

    /// <inheritdoc />
    public Task PlayAsync(CancellationToken cancel) => TellAsync("play", cancel);

    /// <inheritdoc />
    public Task PauseAsync(CancellationToken cancel) => TellAsync("pause", cancel);

    /// <inheritdoc />
    public Task NextAsync(CancellationToken cancel) => TellAsync("next track", cancel);

    /// <inheritdoc />
    public Task PreviousAsync(CancellationToken cancel) => TellAsync("previous track", cancel);

    /// <inheritdoc />
    public Task SeekAsync(TimeSpan position, CancellationToken cancel) =>
        TellAsync($"set player position to {Math.Max(0, position.TotalSeconds).ToString("0.###", CultureInfo.InvariantCulture)}", cancel);

    /// <inheritdoc />
    public async Task<byte[]?> ArtworkAsync(RemoteTrack track, CancellationToken cancel) =>
        ParseData(await RunAsync(ArtworkScript, cancel));

    /// <summary>The raw bytes inside a printed <c>«data TIFF...»</c>; nothing when there are none.</summary>
    internal static byte[]? ParseData(string text)
    {
        // The answer is expected to look like "«data " plus a four-character type code, then hex
        // digits, then "»".
        int start = text.IndexOf("«data ", StringComparison.Ordinal);
        int end = text.LastIndexOf('»');
        // The closing mark must come after the type code. For example "«data TIFF»" leaves nothing
        // to decode and yields null.
        if (start < 0 || end < start + "«data ".Length + 4)
            return null;
        // For example "«data TIFFABCD»" leaves "ABCD", which becomes the two bytes 0xAB and 0xCD.
        string hex = text[(start + "«data ".Length + 4)..end].Trim();
        try
        {
            return hex.Length > 0 ? Convert.FromHexString(hex) : null;
        }
        catch (FormatException)
        {
            // Hex with an odd length or a stray character fails to convert, and that gives no
            // artwork rather than an error.
            return null;
        }
    }

    /// <summary>
    /// A decimal comma is accepted, so "12,3" reads as 12.3 seconds. Zero, negative and unreadable
    /// values all give TimeSpan.Zero.
    /// </summary>
    static TimeSpan Seconds(string text) =>
        double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds) && seconds > 0
            ? TimeSpan.FromSeconds(seconds)
            : TimeSpan.Zero;

    async Task TellAsync(string command, CancellationToken cancel)
    {
        // A plain app command would launch Music if it weren't running, opening a window the listener
        // never asked for; this one checks first.
        string answer = await RunAsync("if application \"Music\" is not running then return \"closed\"\ntell application \"Music\" to " + command + "\nreturn \"ok\"", cancel);
        // Any answer other than "closed" is taken as success; a failing command itself shows up
        // through RunAsync's exit-code check.
        if (answer == "closed")
            throw new RemoteProblem("Open the Music app and play something, then Lucent can control it.");
    }

    static async Task<string> RunAsync(string script, CancellationToken cancel)
    {
        // The script is not passed as an argument. All three streams are redirected so the script
        // can be written in and both answers read back.
        ProcessStartInfo info = new(Osascript)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using Process process = Process.Start(info)
            ?? throw new RemoteProblem("Lucent couldn't run AppleScript to reach the Music app.");
        try
        {
            await process.StandardInput.WriteAsync(script);
            // Closing standard input marks the end of the script, so osascript can run it.
            process.StandardInput.Close();
            // Both output streams are read at the same time as waiting for exit, so a full pipe
            // cannot stall the process before it exits.
            Task<string> output = process.StandardOutput.ReadToEndAsync(cancel);
            Task<string> error = process.StandardError.ReadToEndAsync(cancel);
            await process.WaitForExitAsync(cancel);
            if (process.ExitCode != 0)
            {
                // This error code in standard error is the case the message maps to a missing
                // Automation permission; any other failure gets the generic message.
                string message = (await error).Contains("-1743", StringComparison.Ordinal)
                    ? "Lucent isn't allowed to control Music. Turn it on in System Settings, Privacy & Security, Automation."
                    : "The Music app didn't answer just now.";
                throw new RemoteProblem(message);
            }
            // Only trailing line breaks are removed, so tabs and separators at the end of an
            // answer are kept for the parsers.
            return (await output).TrimEnd('\n', '\r');
        }
        catch (OperationCanceledException)
        {
            // On cancellation the process is killed so it does not keep running. An
            // InvalidOperationException from Kill is ignored, so the cancellation is what
            // propagates.
            try { process.Kill(); }
            catch (InvalidOperationException) { }
            throw;
        }
    }

    /// <inheritdoc />
    public void Dispose() { }
}
