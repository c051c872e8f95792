using Lucent.Library;
using Lucent.Settings;

namespace Lucent.Streaming;

/// <summary>
/// Owns the session with a player that runs apart from Lucent, and keeps it on the
/// same footing as Lucent's own player: follow this, control that.
///
/// It does no sound of its own. It keeps its state in step with the player's buttons,
/// reads what it is playing and shows its artwork, takes play, stop, next and previous
/// from its own buttons, and - when the player will say what is queued - lists it too.
/// </summary>
public sealed partial class RemoteControl : IDisposable
{
    /// <summary>An empty "Up next" list for a player that will not say what is queued.</summary>
    private readonly RemoteList _limitList;
    /// <summary>What the player's queue was read to be; null until one was read.</summary>
    private RemoteList? _list;

    /// <summary>The command that failed because the player's window was not open, to be tried again once it is.</summary>
    private Func<CancellationToken, Task>? _afterOpen;

    private readonly CancellationTokenSource _stop = new();
    /// <summary>Rung when something asks for the player to be read now rather than on its own beat.</summary>
    private readonly SemaphoreSlim _readNow = new(0);
    private bool _disposed;

    // Keep pressing and the number keeps up: only the number being sent now is sent, and the one buffered while that goes is the one that counts.
    private double? _volumeWanted;
    private bool _sendingVolume;

    /// <summary>What was pressed last, not what the player has caught up to: the player is a beat behind the click.</summary>
    public RemoteState? State { get; private set; }

    public byte[]? Artwork { get; private set; }
    /// <summary>Whether the list the track is playing from is read whenever the track or its list changes.</summary>
    public bool ReadsList { get; set; } = true;
    private (string?, string?)? _listFor;
    private int _listReads;
    private string? _artworkFor;
    private RemoteTrack? _artworkTrack;
    private string? _artworkLoading;
    private DateTime _artworkAskedUntil;

    /// <summary>The last thing that went wrong, in words for the person, or null. Nonfatal by nature: a later good read clears it.</summary>
    public string? Problem { get; private set; }

    /// <summary>How long after a command the player is given to act before it is read again.</summary>
    private static readonly TimeSpan SettleTime = TimeSpan.FromMilliseconds(400);
    private static readonly TimeSpan ArtworkAskTime = TimeSpan.FromSeconds(5);

    /// <summary>Until when a read of the volume may still be from before the one sent, so the one set here is kept.</summary>
    private DateTime _volumeHeldUntil;
    private DateTime _problemHeldUntil;
    private readonly SharperCover? _sharperCover;

    public RemoteControl(IRemotePlayer player, SharperCover? sharperCover = null)
    {
        Player = player;
        _sharperCover = sharperCover;
        // Null-forgiving null when the player lists its own queue or gives no limit, so List then
        // stays null until a read; otherwise an empty "Up next" carrying the player's limit stands
        // in until one is read.
        _limitList = player is IRemoteLists || player.ListLimit is not { } limit ? null! : new RemoteList(null, "Up next", [], limit);
        // What the player says the instant it changes is told here the same instant, and Lucent's own timer is only the backstop for the case nothing happened to say so.

        if (player is IRemoteNotifier notifier)
            notifier.Changed += OnPlayerChanged;
        // Started without awaiting: the loop runs for the life of this object and ends only when
        // _stop is cancelled in Dispose.
        ReadLoopAsync();
    }

    /// <summary>This, for a player that will not say what is queued, and whatever its queue was read to be once it has been.</summary>
    public RemoteList? List
    {
        get => _list ?? _limitList;
        private set => _list = value;
    }

    public IRemotePlayer Player { get; }

    // Shuffle and repeat are reads like any other, and a read that lands while a change is being sent is the player's state from a moment ago, so while a change is not yet done, the reading is not believed.
    private bool? _shuffleWanted;
    private RepeatMode? _repeatWanted;
    private DateTime _modesHeldUntil;

    public bool IsPlaying => State?.IsPlaying == true;

    /// <summary>Whether the player's window is not open, nothing is playing, and Lucent can open it.</summary>
    public bool NeedsOpening => Player is IRemoteOpener && !_appOpen && !IsPlaying && !_disposed;
    public bool IsOpening => _opening;
    private bool _opening;
    /// <summary>Whether the player's own window is there to be acted on, as last seen.</summary>
    private bool _appOpen = true;
    /// <summary>How long the window is waited for after asking it to open.</summary>
    private static readonly TimeSpan OpenTime = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan ReadyTime = TimeSpan.FromSeconds(12);

    public async Task OpenAppAsync()
    {
        if (_disposed || _opening || Player is not IRemoteOpener opener) return;
        // Taken and cleared before opening, so a press failing again during the open stores a new
        // retry instead of being lost.
        var retry = _afterOpen;
        _afterOpen = null;
        _opening = true;
        // A failure of the thing that was being pressed is not a reason to give up on opening the window: while the window is the thing in the way, it is the thing to try about.
        Problem = null;
        _problemHeldUntil = default;
        Changed?.Invoke(this, EventArgs.Empty);
        try
        {
            await opener.OpenAsync(_stop.Token);

            var startedBy = DateTime.UtcNow + OpenTime;
            // While waiting, a read is asked for every two seconds so the state keeps up.
            var readAt = DateTime.UtcNow;
            // Polls every half second up to OpenTime, for example 20 seconds: 40 checks before
            // giving up with a message.
            while (!opener.IsOpen)
            {
                if (DateTime.UtcNow >= startedBy)
                    throw new RemoteProblem(Player.Name + " didn't open. Try opening it yourself.");
                // A read is only released when none is pending, so the two-second beat never
                // stacks reads.
                if (DateTime.UtcNow >= readAt && _readNow.CurrentCount == 0)
                {
                    readAt = DateTime.UtcNow + TimeSpan.FromSeconds(2);
                    _readNow.Release();
                }
                await Task.Delay(500, _stop.Token);
            }
            _appOpen = true;

            // A window standing is not the player being ready: a press made too early comes back that it is not reachable. So a press that failed for that reason is tried again until ReadyTime has passed, while anything else that can go wrong abandons the retry at once.
            if (retry is not null)
            {
                var readyBy = DateTime.UtcNow + ReadyTime;
                await Task.Delay(1000, _stop.Token);
                while (true)
                {
                    // Only RemoteProblem within ReadyTime is retried, every 1.5 seconds after a
                    // first one-second wait; any other exception, or one after ReadyTime, falls to
                    // the outer catch and is reported.
                    try { await retry(_stop.Token); break; }
                    catch (RemoteProblem) when (DateTime.UtcNow < readyBy) { await Task.Delay(1500, _stop.Token); }
                }
                // Like any other press, the player is given a moment to act before it is read.
                await Task.Delay(SettleTime, _stop.Token);
            }
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested) { return; }
        catch (Exception ex) { Report(ex, fromButton: true); }
        finally { _opening = false; }
        if (!_disposed)
        {
            // Tell listeners the opening is over, and read the player now.
            Changed?.Invoke(this, EventArgs.Empty);
            // A final read is asked for after the opening, so the state no longer waits for the
            // loop's own interval.
            if (_readNow.CurrentCount == 0) _readNow.Release();
        }
    }

    public Task PlayPauseAsync() => IsPlaying
        ? Run(Player.PauseAsync, state => state with { IsPlaying = false, Position = state.PositionNow, ReadAt = DateTime.UtcNow })
        : Run(Player.PlayAsync, state => state with { IsPlaying = true, Position = state.PositionNow, ReadAt = DateTime.UtcNow });

    public Task PauseAsync() => IsPlaying ? PlayPauseAsync() : Task.CompletedTask;

    public Task StopAsync()
    {
        var wasPlaying = State?.IsPlaying == true;
        return Run(async cancel =>
        {
            // Pausing something that was not playing may fail; that failure is swallowed only
            // then, and a failed pause while playing still reaches Run and is reported.
            try { await Player.PauseAsync(cancel); }
            catch when (!wasPlaying) { } // already stopped is already stopped
            try { await Player.SeekAsync(TimeSpan.Zero, cancel); }
            catch (Exception) when (cancel.IsCancellationRequested) { throw; }
            catch { } // a player that won't seek back is still stopped
        }, state => state with { IsPlaying = false, Position = TimeSpan.Zero, ReadAt = DateTime.UtcNow });
    }

    public Task NextAsync() => Run(Player.NextAsync, null);
    public Task PreviousAsync() => Run(Player.PreviousAsync, null);

    public Task PlayFromListAsync(RemoteTrack track)
    {
        if (Player is not IRemoteLists lists || _list is not { } list) return Task.CompletedTask;
        return Run(cancel => lists.PlayFromListAsync(list, track, cancel), null);
    }

    public Task PlayFromListAsync(RemoteList list, RemoteTrack track) =>
        Player is not IRemoteLists lists ? Task.CompletedTask
            : Run(cancel => lists.PlayFromListAsync(list, track, cancel), null);

    /// <summary>The songs of one of the player's playlists; an empty list when it has none to give.</summary>
    public Task<RemoteList> PlaylistSongsAsync(RemotePlaylist playlist) =>
        Player is not IRemotePlaylists playlists ? Task.FromResult(new RemoteList(playlist.Uri, playlist.Name, []))
            : playlists.SongsAsync(playlist, CancellationToken.None);

    public Task PlayPlaylistAsync(RemotePlaylist playlist) =>
        Player is not IRemotePlaylists playlists ? Task.CompletedTask
            : Run(cancel => playlists.PlayPlaylistAsync(playlist, cancel), null);

    /// <summary>What is worth saying when the player is playing on another device, so the sound doesn't pass through this computer; null otherwise.</summary>
    public string? ElsewhereNote =>
        State is { IsPlaying: true, IsElsewhere: true } state
            ? $"{Player.Name} is playing on {state.Device ?? "another device"}, so the sound doesn't pass through this computer and the visuals can't hear it."
            : null;

    /// <summary>Whether the player can be moved back onto this computer: it is able to, and it is playing elsewhere.</summary>
    public bool CanPlayHere => Player is IRemoteDevices && State is { IsElsewhere: true };

    public Task PlayHereAsync() =>
        Player is not IRemoteDevices devices ? Task.CompletedTask
            : Run(devices.PlayHereAsync, state => state with { IsElsewhere = false, Device = null });

    /// <summary>
    /// Everything pressed at once lands at once: only the number being sent now is
    /// sent, and the one waiting behind it is the one that counts, so nothing is
    /// sent and then taken back.
    /// </summary>
    public async void SetVolume(double volume)
    {
        // A player that reports no volume has nothing to move, so a slider change is ignored
        // rather than sent blind.
        if (_disposed || Player is not IRemoteVolume remote || State?.Volume is null) return;
        volume = Math.Clamp(volume, 0, 1);
        State = State with { Volume = volume };
        _volumeWanted = volume;
        _volumeHeldUntil = DateTime.UtcNow + TimeSpan.FromSeconds(3);
        // Only one sender runs at a time; later calls just update the wanted value and the hold
        // time.
        if (_sendingVolume) return;
        _sendingVolume = true;
        try
        {
            // A moment first, so a drag that only skims past a number does not ride the player there.
            await Task.Delay(150, _stop.Token);
            // The loop drains the latest wanted value: a SetVolume arriving while a send is
            // awaited only overwrites _volumeWanted, and it is picked up on the next pass. Ten
            // drags during one send become one more send, not ten.
            while (_volumeWanted is { } next && !_disposed)
            {
                _volumeWanted = null;
                await remote.SetVolumeAsync(next, _stop.Token);
            }
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
        catch (Exception ex) { _volumeWanted = null; Report(ex, fromButton: true); }
        finally { _sendingVolume = false; _volumeHeldUntil = DateTime.UtcNow + TimeSpan.FromSeconds(1); }
    }

    public Task ToggleShuffleAsync()
    {
        if (Player is not IRemoteModes modes || State?.Shuffle is not { } current) return CantChange("shuffle");
        var on = !current;
        _shuffleWanted = on;
        _modesHeldUntil = DateTime.UtcNow + TimeSpan.FromSeconds(5);
        return Run(async cancel =>
        {
            try { await modes.SetShuffleAsync(on, cancel); }
            catch (Exception) { _shuffleWanted = null; throw; }
        }, state => state with { Shuffle = on });
    }

    /// <summary>Off to all to one, then back to off; off goes straight to one where the player does not repeat all.</summary>
    public Task CycleRepeatAsync()
    {
        if (Player is not IRemoteModes modes || State?.Repeat is not { } current) return CantChange("repeat");
        var next = current switch
        {
            RepeatMode.Off => modes.RepeatsAll(State) ? RepeatMode.All : RepeatMode.One,
            RepeatMode.All => RepeatMode.One,
            _ => RepeatMode.Off,
        };
        _repeatWanted = next;
        _modesHeldUntil = DateTime.UtcNow + TimeSpan.FromSeconds(5);
        return Run(async cancel =>
        {
            try { await modes.SetRepeatAsync(next, cancel); }
            catch (Exception) { _repeatWanted = null; throw; }
        }, state => state with { Repeat = next });
    }

    /// <summary>Whether the player lets Lucent change its shuffle and has said what it is.</summary>
    public bool HasShuffle => Player is IRemoteModes && State?.Shuffle is not null;
    /// <summary>Whether the player lets Lucent set its volume.</summary>
    public bool HasVolume => Player is IRemoteVolume;
    public bool HasRepeat => Player is IRemoteModes && State?.Repeat is not null;

    /// <summary>What the shuffle button says, going by what it will do and what the player is doing now.</summary>
    public string ShuffleTip => HasShuffle
        ? State!.Shuffle == true
            ? $"{Player.Name} is shuffling. Click to turn it off (S)"
            : $"Shuffle {Player.Name} (S)"
        : $"{Player.Name} doesn't let Lucent change its shuffle";

    public string RepeatTip => !HasRepeat
        ? $"{Player.Name} doesn't let Lucent change its repeat"
        : State!.Repeat switch
        {
            RepeatMode.All => $"{Player.Name} repeats the whole playlist. Click to repeat just this song (R)",
            RepeatMode.One => $"{Player.Name} repeats this song. Click to stop repeating (R)",
            _ when Player is IRemoteModes modes && !modes.RepeatsAll(State) =>
                $"Repeat is off in {Player.Name}. Click to repeat this song (R)",
            _ => $"Repeat is off in {Player.Name}. Click to repeat the whole playlist (R)",
        };

    // A thumb just given for a track is kept over what reads say until the player has caught up with it.
    private (string Track, SongRating Rating)? _ratingWanted;
    private DateTime _ratingHeldUntil;

    public bool HasRating => Player is IRemoteRating && State?.Rating is not null && State.Track is not null;

    public Task ThumbUpAsync() => Rate(SongRating.Up);
    public Task ThumbDownAsync() => Rate(SongRating.Down);

    private Task Rate(SongRating thumb)
    {
        if (Player is not IRemoteRating rating || State?.Rating is not { } current || State.Track is not { } track)
            return CantChange("thumbs");
        // Pressing the thumb already given takes it back: Up on Up gives None.
        var wanted = current == thumb ? SongRating.None : thumb;
        // Keyed by track id, so a held thumb is never applied to a different track that comes
        // next.
        _ratingWanted = (track.Id, wanted);
        _ratingHeldUntil = DateTime.UtcNow + TimeSpan.FromSeconds(5);
        return Run(async cancel =>
        {
            try { await rating.RateAsync(wanted, cancel); }
            catch (Exception) { _ratingWanted = null; throw; }
        }, state => state with { Rating = wanted });
    }

    public string ThumbUpTip => State?.Rating == SongRating.Up
        ? $"You gave this a thumbs up in {Player.Name}. Click to take it back (T)"
        : $"Thumbs up: {Player.Name} plays more like this (T)";

    public string ThumbDownTip => State?.Rating == SongRating.Down
        ? $"You gave this a thumbs down in {Player.Name}. Click to take it back (Shift+T)"
        : $"Thumbs down: {Player.Name} skips it and plays less like it (Shift+T)";

    private Task CantChange(string what)
    {
        // Not the player complaining at nothing in particular: something was just wanted of it.
        Report(new RemoteProblem(State is null
            ? $"Wait a moment for {Player.Name} to connect, then try {what} again."
            : $"{Player.Name} doesn't let Lucent change its {what}. Change it in {Player.Name} itself."), fromButton: true);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Until when, after a seek, a read's position for the same track is not believed: the player can still report where it was before the seek.
    /// </summary>
    private DateTime _positionHeldUntil;

    public Task SeekAsync(TimeSpan position)
    {
        // Set before Run so that a read landing during the send already keeps the sought position.
        _positionHeldUntil = DateTime.UtcNow + TimeSpan.FromSeconds(2);
        return Run(cancel => Player.SeekAsync(position, cancel),
                   state => state with { Position = position, ReadAt = DateTime.UtcNow });
    }

    /// <summary>
    /// Sends a command, shows what it should show right away, and asks for the sound
    /// to be looked at shortly after. If it fails, the player's own answer wins.
    /// </summary>
    private async Task Run(Func<CancellationToken, Task> command, Func<RemoteState, RemoteState>? guess)
    {
        if (_disposed) return;
        // The guess is applied only when a state has been read; before the first read there is
        // nothing to guess from, and the command is sent anyway.
        if (guess is not null && State is { } state)
        {
            State = guess(state);
            Changed?.Invoke(this, EventArgs.Empty);
        }

        try
        {
            await command(_stop.Token);
            await Task.Delay(SettleTime, _stop.Token); // let the player act before reading it
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested) { return; }
        catch (Exception ex)
        {
            // When the player's window is not open, the command is kept to be tried again once it is opened.
            if (Player is IRemoteOpener opener && !opener.IsOpen)
            {
                _appOpen = false;
                _afterOpen = command;
            }
            Report(ex, fromButton: true);
        }
        // Reached on success and on failure alike, so the player's own answer replaces the guess
        // either way; only cancellation skips it.
        _readNow.Release();
    }

    private async Task ReadLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            await ReadOnceAsync();
            // Waits for whichever comes first, a release of _readNow or the player's own interval
            // for the current state; a release already pending makes the wait return at once.
            try { await _readNow.WaitAsync(Player.ReadAgainAfter(State), _stop.Token); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>The player said something changed, so a read is asked for now rather than on its own beat: release, not read, because the read is the loop's and one already asked for is the same read.</summary>
    private void OnPlayerChanged(object? sender, EventArgs e)
    {
        // At most one read is ever pending: a count above zero already means the loop will read
        // next, so further releases would only pile up extra reads.
        if (_disposed || _readNow.CurrentCount > 0) return;
        try { _readNow.Release(); }
        catch (ObjectDisposedException) { } // the loop stopped on its own: there is no one left to ask
    }

    private async Task ReadOnceAsync()
    {
        RemoteState? state;
        try { state = await Player.ReadAsync(_stop.Token); }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested) { return; }
        catch (Exception ex)
        {
            // A failed read says nothing of the window, so only the window itself is asked whether it is open.
            NoteWhetherOpen(null);
            Report(ex);
            return;
        }
        if (_disposed) return; // a read can still land after the player is closed
        // The player being checked is what a reading comes from, so it is what says whether the window behind it is there.
        NoteWhetherOpen(state);
        // While a volume is being sent, or just was, the read's volume is from before it, so the one set here is kept.
        if (state?.Volume is not null && State?.Volume is { } heard && (_sendingVolume || DateTime.UtcNow < _volumeHeldUntil))
            state = state with { Volume = heard };
        if (DateTime.UtcNow < _modesHeldUntil)
        {
            // Held values only replace fields the read actually reported; a null field stays null.
            if (state?.Shuffle is not null && _shuffleWanted is { } shuffle) state = state with { Shuffle = shuffle };
            if (state?.Repeat is not null && _repeatWanted is { } repeat) state = state with { Repeat = repeat };
        }
        else
        {
            _shuffleWanted = null;
            _repeatWanted = null;
        }
        // Likewise a thumb just given for this track, until the player has caught up with it.
        if (state?.Rating is not null && state.Track is { } ratedTrack && _ratingWanted is { } wanted
            && wanted.Track == ratedTrack.Id && DateTime.UtcNow < _ratingHeldUntil)
            state = state with { Rating = wanted.Rating };
        // And the position, for a moment after a seek on the same track.
        if (state is { Track: { } read } && State?.Track is { } now && read.Id == now.Id && DateTime.UtcNow < _positionHeldUntil)
            state = state with { Position = State.PositionNow, ReadAt = DateTime.UtcNow };
        // Every held value above is applied before State is replaced, so listeners never see the
        // player's stale reading flash in and out.
        State = state;
        // A problem from a button press survives good reads for six seconds, so the person can
        // read it before a routine read clears it.
        if (DateTime.UtcNow >= _problemHeldUntil) Problem = null;
        Changed?.Invoke(this, EventArgs.Empty);
        ReadListIfChanged(state);
        ShowArtwork(state?.Track);
    }

    /// <summary>Shows the artwork of what the player is playing, asking for it only when that is what it is playing.</summary>
    private async void ShowArtwork(RemoteTrack? track)
    {
        // The same track read again only asks again while its artwork is missing, not being fetched, and within its ask time.
        var again = track is not null && track.Id == _artworkFor;
        // Asks again only while nothing is shown, nothing is loading and the five-second ask time
        // has not passed, so a missing cover is retried on each read for at most five seconds.
        if (again && (Artwork is not null || _artworkLoading == track!.Id || DateTime.UtcNow >= _artworkAskedUntil))
            return;
        if (!again)
        {
            // Same id as before with again false means both are null: no track then and no track
            // now, nothing to do.
            if (track?.Id == _artworkFor) return;
            // The same song under a new id keeps its picture, unless a new address may give a sharper one.
            var sameSong = track is not null && Artwork is not null && track.IsSameSong(_artworkTrack);
            var previous = _artworkTrack;
            _artworkFor = track?.Id;
            _artworkTrack = track;
            _artworkAskedUntil = DateTime.UtcNow + ArtworkAskTime;
            // A new id for the same song keeps its picture unless it brings a different address
            // and the current picture is not already sharp.
            if (sameSong && (track!.ArtworkUrl is null || track.ArtworkUrl == previous!.ArtworkUrl || SharperCover.IsSharp(Artwork!))) return;
            if (!sameSong) Artwork = null;
        }
        if (track is null) return;
        var found = false;
        _artworkLoading = track.Id;
        try
        {
            byte[]? artwork = null;
            // A track without an artwork address of its own may have one in the list the player is showing.
            if (!again && track.ArtworkUrl is null && ListedCover(track) is { } url)
            {
                try { artwork = await Player.ArtworkAsync(track with { ArtworkUrl = url }, _stop.Token); }
                catch (Exception) when (!_stop.IsCancellationRequested) { }
            }
            // A newer track may have taken over while the listed cover was fetched; its answer
            // must not be shown here.
            if (_artworkFor != track.Id) return;
            // If the listed cover gave nothing, the player is asked for the track's own artwork.
            artwork ??= await Player.ArtworkAsync(track, _stop.Token);
            if (artwork is not null && !_disposed && _artworkFor == track.Id
                && (Artwork is null || ImageFormats.WidthOf(artwork) > ImageFormats.WidthOf(Artwork)))
            { Artwork = artwork; found = true; Changed?.Invoke(this, EventArgs.Empty); }
        }
        catch (Exception) { }
        finally { if (_artworkLoading == track.Id) _artworkLoading = null; }
        // A sharper cover is then looked for, on a new track or when this read found one.
        if (!again || found) await ShowSharperCoverAsync(track);
    }

    /// <summary>The artwork address of the same song in the list the player is showing, or null.</summary>
    private string? ListedCover(RemoteTrack track)
    {
        if (List?.Tracks is not { Count: > 0 } tracks) return null;
        foreach (var listed in tracks)
            if (listed.ArtworkUrl is { } url && listed.IsSameSong(track))
                return url;
        return null;
    }

    /// <summary>Asks for a sharper cover of the track and shows it if nothing else has replaced the artwork meanwhile.</summary>
    private async Task ShowSharperCoverAsync(RemoteTrack track)
    {
        if (_sharperCover is null || _disposed || _artworkFor != track.Id) return;
        var shown = Artwork;
        try
        {
            var better = await _sharperCover.FindAsync(track, shown, _stop.Token);
            // Shown only if the artwork is still the one passed in, so a newer picture set
            // meanwhile is never overwritten.
            if (better is not null && !_disposed && _artworkFor == track.Id && Artwork == shown)
            {
                Artwork = better;
                Changed?.Invoke(this, EventArgs.Empty);
            }
        }
        catch (Exception) { }
    }

    /// <summary>Raised whenever the state, the list, the artwork or the problem may have changed.</summary>
    public event EventHandler? Changed;

    /// <summary>Whether the window is there to be asked, from a reading that got as far as asking it: a player with no window of its own is there whenever it answers at all.</summary>
    private void NoteWhetherOpen(RemoteState? state)
    {
        if (Player is not IRemoteOpener opener) return;
        // A track playing proves the player is there even if its window reports closed.
        try { _appOpen = state?.IsPlaying == true || opener.IsOpen; }
        catch (Exception) { _appOpen = true; } // unknowable counts as there: a press then has the chance to work, and gives the honest account if not
        // Once the window is there and not being opened, nothing waits to be tried again.
        if (_appOpen && !_opening) _afterOpen = null;
    }

    /// <summary>Reads what the track is sitting in when the track or its list has moved on.</summary>
    private async void ReadListIfChanged(RemoteState? state)
    {
        if (!ReadsList || Player is not IRemoteLists lists || state?.Track is null) return;
        var id = state.ListId; // the list the player says it is playing from
        // A list that follows the song, or none read yet, is asked again for each song.
        var wanted = (id, List?.FollowsSong != false ? state.Track.Title.Trim().ToLowerInvariant() : null);
        if (_listFor == wanted) return;
        _listFor = wanted;
        // Each read takes a number; an answer whose number is no longer the latest is dropped, so
        // a slow read for an old track cannot replace a newer list.
        var read = ++_listReads; // a newer track's answer overtakes an older one's
        RemoteList? list;
        try { list = await lists.ListAsync(state, _stop.Token); }
        catch (Exception) { list = null; }
        if (_disposed || read != _listReads) return;
        // Rekeyed after the answer, because only now is it known that the list does not follow the
        // song.
        if (list is not null && !list.FollowsSong) _listFor = (state.ListId, null); // keyed by the list alone: another track in it doesn't ask again
        List = list;
        Changed?.Invoke(this, EventArgs.Empty);
        if (list?.Rest is not { } rest) return;
        // The rest of a list that comes in parts is read after the first part is shown.
        try { list = await rest(_stop.Token); }
        catch (Exception) { return; }
        if (_disposed || read != _listReads) return;
        List = list;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void Report(Exception ex, bool fromButton = false)
    {
        if (_disposed) return;
        if (fromButton) _problemHeldUntil = DateTime.UtcNow + TimeSpan.FromSeconds(6);
        // Only RemoteProblem messages are written for people; any other exception is shown as the
        // player being unreachable.
        Problem = ex is RemoteProblem ? ex.Message : "Can't reach " + Player.Name + " right now.";
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Set first so callbacks and reads still in flight see it and stop changing state.
        _disposed = true;
        if (Player is IRemoteNotifier notifier) notifier.Changed -= OnPlayerChanged;
        // Cancelling ends the read loop, any volume send, opening wait and artwork fetch through
        // their cancellation catches.
        _stop.Cancel();
        Player.Dispose();
    }
}
