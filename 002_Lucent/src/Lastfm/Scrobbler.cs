using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using Lucent.Settings;

namespace Lucent.Lastfm;

/// <summary>Decides when a song has been heard for scrobbling: half of it, or four minutes, whichever comes first, and keeps what still needs sending until it has been sent.</summary>
/// <remarks>
/// Nothing here knows about the network. <see cref="IScrobbleService"/> does the sending.
/// </remarks>
public sealed class Scrobbler
{
    /// <summary>The most a single scrobble call accepts, by Last.fm's rule.</summary>
    public const int MaxBatch = 50;

    /// <summary>The most held while the network is away, so earlier listens are dropped for newer ones rather than using up the memory.</summary>
    private const int MostWaiting = 5000;

    /// <summary>A song shorter than this isn't scrobbled, by Last.fm's rule.</summary>
    private static readonly TimeSpan ShortestSong = TimeSpan.FromSeconds(30);

    /// <summary>The longest a song is heard before it counts, whatever the song's length.</summary>
    private static readonly TimeSpan LongestWait = TimeSpan.FromMinutes(4);

    /// <summary>A song without its length has a minute of listening to show for it before it may count.</summary>
    private static readonly TimeSpan UnknownLengthWait = TimeSpan.FromMinutes(1);

    /// <summary>The most one look may add to what was heard, so time Lucent spent asleep doesn't count as listening.</summary>
    private static readonly TimeSpan LongestStep = TimeSpan.FromSeconds(5);

    /// <summary>Going back this much, to the start again, is the song being played again.</summary>
    private static readonly TimeSpan RestartJump = TimeSpan.FromSeconds(30);

    /// <summary>What counts as the start of a song being played again.</summary>
    private static readonly TimeSpan RestartWithin = TimeSpan.FromSeconds(15);

    /// <summary>How long to wait before trying again after a send failed.</summary>
    private static readonly TimeSpan RetryAfter = TimeSpan.FromMinutes(5);

    /// <summary>How long something may sit waiting for the network. Anything older than this in the waiting list is thrown out.</summary>
    private static readonly TimeSpan KeepFor = TimeSpan.FromDays(14);

    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly IScrobbleService _service;
    private readonly string? _waitingPath;
    private readonly Func<DateTime> _clock;

    // The waiting list. The ones this run has already sent are thrown away as soon as they have been sent,
    // so it is a queue rather than a record of everything the run has ever heard: the first send would
    // otherwise repeat the whole run to Last.fm.
    private readonly List<Scrobble> _waiting;

    // The song being heard right now, and how much of it has been, counted only while it is seen playing
    // and by no more than a few seconds a look, so a stall doesn't have a song counting that had only
    // sounded for part of its length.
    private ScrobbleSong? _song;
    private DateTime _startedAt;       // When the listens this scrobble is made of began, in UTC.
    private TimeSpan _heard;
    private TimeSpan? _lastPosition;
    private bool _wasPlaying;
    private bool _scrobbled;
    private bool _toldNowPlaying;
    private DateTime _lastLook;

    // Whether anything is being sent now. Only one send runs at a time, so two sends cannot pick out the
    // same listens and send them twice between them.
    private bool _sending;
    private DateTime _sendAfter;

    public Scrobbler( IScrobbleService service, string? waitingPath = null, Func<DateTime>? clock = null )
    {
        _service = service;
        _waitingPath = waitingPath;
        // The default clock is UTC, which Add relies on when it marks _startedAt as UTC.
        _clock = clock ?? ( () => DateTime.UtcNow );
        _waiting = Load( waitingPath );
    }

    /// <summary>Where the listens not yet sent are written down, so a failure while closing Lucent cannot lose them.</summary>
    public static string WaitingFile => Path.Combine( AppDataFolder.Path, "lastfm-scrobbles.json" );

    /// <summary>Raised when Last.fm says the sign-in is gone, so whoever has Last.fm open can say so instead of leaving it to wonder why nothing is being reported.</summary>
    public event EventHandler? SignedOut;

    /// <summary>Raised when something Status shows has changed.</summary>
    public event EventHandler? Changed;

    /// <summary>How many scrobbles Last.fm has taken this run. Now-playing ones aren't scrobbles.</summary>
    public int Sent { get; private set; }

    /// <summary>What the last one sent was, like "The Velvet Five – Midnight Rain", or null if there hasn't been one.</summary>
    public string? LastSent { get; private set; }

    /// <summary>How many are waiting to be sent.</summary>
    public int Waiting => _waiting.Count;

    /// <summary>What is wrong, if something is. Null while scrobbling is working.</summary>
    public string? Problem { get; private set; }

    /// <summary>What the Last.fm page should say about scrobbling right now.</summary>
    public string Status => Problem is not null
        ? Problem
        : _waiting.Count > 0
            ? $"{Count( _waiting.Count )} waiting to be sent."
        : LastSent is not null
            ? $"Last scrobbled: {LastSent}. {Count( Sent )} since Lucent started."
        : "Songs are scrobbled once you've heard half of them, or four minutes.";

    /// <summary>
    /// Status uses this to say "1 scrobble" but "2 scrobbles".
    /// </summary>
    private static string Count( int scrobbles ) => scrobbles == 1 ? "1 scrobble" : $"{scrobbles} scrobbles";

    /// <summary>Takes what is playing now, or null if nothing is, and counts the time since the last look toward the song while it plays.</summary>
    public void Observe( Listening? playing )
    {
        // How much time has passed since the last look, capped, since a computer that was asleep would
        // otherwise have a song counting for the whole of the time it slept.
        DateTime now = _clock();

        // The first look has nothing to measure from, so it adds no listening time.
        TimeSpan step = _lastLook == default( DateTime ) ? TimeSpan.Zero : now - _lastLook;

        // The step is held between zero and LongestStep. A 90-second gap after sleep adds only 5
        // seconds, and a clock set backwards adds nothing.
        step = step < TimeSpan.Zero ? TimeSpan.Zero : step > LongestStep ? LongestStep : step;

        _lastLook = now;

        if ( playing is { } listening && listening.Song is var heard && heard.Artist.Trim().Length > 0 && heard.Title.Trim().Length > 0 )
        {
            // PlayedAgain is checked even for the same song, so a replay counts again. Going from
            // 3:00 back to 0:05 is a restart, but landing on 0:20 is not, since that is past
            // RestartWithin.
            if ( _song is null || !heard.IsSameSong( _song ) || PlayedAgain( listening.Position ) )
                Start( listening, now );
            else
            {
                // Time counts only when this look and the one before both saw the song playing. A
                // paused stretch in between adds nothing, even when it is shorter than
                // LongestStep.
                if ( _wasPlaying && listening.IsPlaying )
                    _heard += step;

                // Fill in what the start didn't have, like the song's length.
                if ( heard.Album.Length > _song.Album.Length || heard.Duration > TimeSpan.Zero && _song.Duration <= TimeSpan.Zero )
                    _song = heard;
            }

            // The position is kept for PlayedAgain on the next look.
            _lastPosition = listening.Position;

            // Once a song actually sounds, since that is what Last.fm asks of it.
            if ( listening.IsPlaying && !_toldNowPlaying )
            {
                _toldNowPlaying = true;

                // The task is not awaited. TellNowPlayingAsync catches its own failures, so the
                // look goes on at once.
                _ = TellNowPlayingAsync( _song );
            }
            else if ( !listening.IsPlaying )
                _toldNowPlaying = false;

            _wasPlaying = listening.IsPlaying;

            // _scrobbled makes each play add at most one listen. It is only cleared in Start, when
            // a new play begins.
            if ( !_scrobbled && Counts( _song, _heard ) )
            {
                _scrobbled = true;
                // Add saves at once, so the listen is on disk before any send is tried.
                Add( _song );
            }
        }
        else
        {
            _wasPlaying = false;
            // With nothing sounding, the next time a song plays it is told to Last.fm as now
            // playing again.
            _toldNowPlaying = false;
        }

        if ( _waiting.Count > 0 && !_sending && now >= _sendAfter )
            _ = SendAsync();
    }

    /// <summary>
    /// Loves a song on Last.fm, or takes the love back.
    /// Returns whether Last.fm has it now.
    /// </summary>
    public async Task<bool> LoveAsync( string artist, string title, bool love )
    {
        if ( artist.Trim().Length == 0 || title.Trim().Length == 0 )
            return false;

        try
        {
            // The names are sent trimmed, the same way Add trims a listen's names.
            await _service.LoveAsync( artist.Trim(), title.Trim(), love, CancellationToken.None );

            return true;
        }
        catch ( LastfmProblem problem ) when ( problem.SignInGone )
        {
            ForgetSignIn( problem );
        }
        catch ( Exception ex ) when ( ex is LastfmProblem or HttpRequestException or TaskCanceledException or IOException )
        {
            // Problem shows the failure on the Last.fm page until a send goes through.
            Problem = love ? "Couldn't love that song on Last.fm." : "Couldn't take the love back on Last.fm.";

            Changed?.Invoke( this, EventArgs.Empty );
        }

        return false;
    }

    /// <summary>
    /// Whether this song is loved on Last.fm.
    /// False means that its name was missing, that Last.fm did not say it was loved, or that asking went wrong.
    /// </summary>
    public async Task<bool> IsLovedAsync( string artist, string title, CancellationToken cancel )
    {
        if ( artist.Trim().Length == 0 || title.Trim().Length == 0 )
            return false;

        try
        {
            // With "is true", only a plain yes counts as loved. A null answer is false.
            return await _service.IsLovedAsync( artist.Trim(), title.Trim(), cancel ) is true;
        }
        catch ( Exception ex ) when ( ex is LastfmProblem or HttpRequestException or IOException or OperationCanceledException )
        {
            return false;
        }
    }

    /// <summary>Drops anything waiting, as after somebody signs out of Last.fm.</summary>
    public void Forget()
    {
        _waiting.Clear();

        Save();
    }

    /// <summary>Whether the song has gone back to the start, which is it being played again rather than more of it.</summary>
    private bool PlayedAgain( TimeSpan? position ) =>
        position is { } now
        && _lastPosition is { } last
        && now < RestartWithin
        && last - now > RestartJump;

    private void Start( Listening listening, DateTime at )
    {
        // Everything below resets the count for the new play, including whether now-playing has
        // been told.
        _song = listening.Song;

        // A song first seen at 12:00:00 already 1:00 in is dated 11:59:00, the moment its play
        // began.
        _startedAt = ( listening.Position ?? TimeSpan.Zero ) is var position && position > TimeSpan.Zero
            ? at - position   // Part of the song had already been played when it was found.
            : at;

        _heard = TimeSpan.Zero;
        _scrobbled = false;
        _toldNowPlaying = false;
        _wasPlaying = listening.IsPlaying;
    }

    /// <summary>Half of a song, or four minutes of it, whichever comes first, and no sooner than Last.fm says.</summary>
    /// <remarks>
    /// For a song with no length, a minute of heard listening stands in for that, since there is nothing
    /// else to count until it reports one.
    /// </remarks>
    private static bool Counts( ScrobbleSong song, TimeSpan heard )
    {
        if ( song.Duration <= TimeSpan.Zero )
            return heard >= UnknownLengthWait;

        if ( song.Duration < ShortestSong )
            return false;

        // A 3:20 song needs 1:40 of listening and a 10-minute song needs 4:00. A 20-second song
        // was already turned away above.
        TimeSpan half = TimeSpan.FromTicks( song.Duration.Ticks / 2 );

        return heard >= ( half < LongestWait ? half : LongestWait );
    }

    private async Task TellNowPlayingAsync( ScrobbleSong song )
    {
        try
        {
            await _service.NowPlayingAsync( song, CancellationToken.None );
        }
        catch ( LastfmProblem problem ) when ( problem.SignInGone )
        {
            ForgetSignIn( problem );
        }
        catch ( Exception ex ) when ( ex is LastfmProblem or HttpRequestException or TaskCanceledException or IOException )
        {
            // Now-playing is only told, so missing one costs nothing the scrobble after it doesn't cover.
        }
    }

    private void Add( ScrobbleSong song )
    {
        // StartedAt is stored as Unix seconds, which is what the KeepFor cutoff in SendAsync
        // compares against.
        _waiting.Add( new Scrobble(
            song.Artist.Trim(),
            song.Title.Trim(),
            song.Album.Trim(),
            song.AlbumArtist.Trim(),
            (int) Math.Round( song.Duration.TotalSeconds ),
            new DateTimeOffset( DateTime.SpecifyKind( _startedAt, DateTimeKind.Utc ) ).ToUnixTimeSeconds(),
            song.ChosenByUser ) );

        // Past MostWaiting, the oldest listens go first. With 5003 waiting, the first 3 are
        // dropped.
        if ( _waiting.Count > MostWaiting )
            _waiting.RemoveRange( 0, _waiting.Count - MostWaiting );

        // This also lifts the MaxValue stop set by ForgetSignIn, so a new listen tries the sign-in
        // again.
        _sendAfter = default; // Something new, so try sending again now.

        Save();
    }

    private async Task SendAsync()
    {
        // _sending is set before the first await, so the check in Observe sees it on the next look
        // and doesn't start a second send.
        _sending = true;

        try
        {
            // Anything too old, dropped without a word, since what Last.fm files under a date is the
            // listen rather than when it was sent.
            DateTimeOffset tooOld = new( DateTime.SpecifyKind( _clock() - KeepFor, DateTimeKind.Utc ) );
            // Unix seconds here, to match Scrobble.StartedAt.
            long tooOldSeconds = tooOld.ToUnixTimeSeconds();

            // The file is written only when something was actually dropped.
            if ( _waiting.RemoveAll( scrobble => scrobble.StartedAt < tooOldSeconds ) > 0 )
                Save();

            while ( _waiting.Count > 0 )
            {
                List<Scrobble> batch = _waiting.Take( MaxBatch ).ToList();

                try
                {
                    await _service.ScrobbleAsync( batch, CancellationToken.None );
                }
                catch ( LastfmProblem problem ) when ( problem.Unsendable )
                {
                    // Something Last.fm will never take, like a listen dated by a clock that was far off.
                    // Left in the file, it would be the same batch and the same answer on every run, for ever.
                }

                _waiting.RemoveRange( 0, batch.Count );

                Save();

                Sent += batch.Count;

                LastSent = $"{batch[^1].Artist} – {batch[^1].Title}";

                // A batch that went through clears any earlier problem, including one from loving
                // a song.
                Problem = null;
            }
        }
        catch ( LastfmProblem problem ) when ( problem.SignInGone )
        {
            ForgetSignIn( problem );
        }
        catch ( Exception ex ) when ( ex is LastfmProblem or HttpRequestException or TaskCanceledException or IOException )
        {
            // Later looks don't send until this time has passed, unless Add clears it first.
            _sendAfter = _clock() + RetryAfter;

            // Whatever Last.fm said, or that it couldn't be reached, with the songs going when it's back.
            Problem = ex is LastfmProblem problem ? $"{problem.Message} {Count( _waiting.Count )} waiting to be sent." : $"Couldn't reach Last.fm. {Count( _waiting.Count )} waiting, sent when it's back.";
        }
        finally
        {
            // This runs on every way out, so a failed send doesn't stop sends for the rest of the
            // run, and Status listeners hear of it.
            _sending = false;

            Changed?.Invoke( this, EventArgs.Empty );
        }
    }

    /// <summary>
    /// Stops sending while the sign-in is gone, since every send with a dead sign-in would only be
    /// refused again.
    /// </summary>
    private void ForgetSignIn( LastfmProblem problem )
    {
        Problem = problem.Message;

        // No more sends until a new listen is added.
        _sendAfter = DateTime.MaxValue;

        // Problem and the send stop are set before the event is raised, so handlers already see
        // the signed-out state.
        SignedOut?.Invoke( this, EventArgs.Empty );
    }

    // What still needs sending, written to its own file rather than into the settings.
    /// <summary>Reads the listens still waiting from last time Lucent ran, or none if the file is missing or unreadable.</summary>
    /// <remarks>
    /// Unreadable rather than failing, because listens not sent are worth having but not worth stopping
    /// Lucent opening to argue about.
    /// </remarks>
    private static List<Scrobble> Load( string? path )
    {
        try
        {
            // A file holding JSON null comes back as null and is turned into an empty list here.
            return path is not null && File.Exists( path )
                ? System.Text.Json.JsonSerializer.Deserialize<List<Scrobble>>( File.ReadAllText( path ), JsonOptions ) ?? []
                : [];
        }
        catch ( Exception ex ) when ( ex is IOException or System.Text.Json.JsonException or UnauthorizedAccessException or NotSupportedException )
        {
            return [];
        }
    }

    /// <summary>Saves the listens still waiting, or removes the file when there are none.</summary>
    /// <remarks>
    /// Written to a temporary file first and moved into place, so a failure halfway leaves the old file whole.
    /// </remarks>
    private void Save()
    {
        if ( _waitingPath is null )
            return;

        try
        {
            if ( _waiting.Count == 0 )
            {
                // Deleting a file that is already gone is not an error, so an empty list can
                // always be saved this way.
                File.Delete( _waitingPath );

                return;
            }

            Directory.CreateDirectory( Path.GetDirectoryName( _waitingPath )! );

            string temporary = _waitingPath + ".tmp";

            File.WriteAllText( temporary, System.Text.Json.JsonSerializer.Serialize( _waiting, JsonOptions ) );
            // With overwrite, the move replaces the old file in one step, and the half-written
            // temporary file is never read as the real one.
            File.Move( temporary, _waitingPath, overwrite: true );
        }
        catch ( Exception ex ) when ( ex is IOException or UnauthorizedAccessException )
        {
            // A listen that isn't written down is still waiting to be sent, so the worst this costs is
            // losing it if Lucent closes before it goes.
        }
    }
}
