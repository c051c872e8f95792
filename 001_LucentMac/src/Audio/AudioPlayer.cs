using Avalonia.Threading;
using Lucent.Audio;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Lucent.Video;

namespace Lucent.Mac.Audio;

// Core Audio behind the same facade as the desktop player, so the view model
// doesn't know which platform it's driving.
public sealed class AudioPlayer : IDisposable
{
    /// <summary>
    /// Buffer length handed to each audio queue; 150 ms at 44.1 kHz is 6615 frames per buffer.
    /// </summary>
    public const int OutputLatencyMs = 150;
    AudioQueueOutput? _output;
    TrackChain? _chain;
    public AudioCapture Capture { get; } = new();
    public Lucent.Audio.Equalizer Equalizer { get; } = new();
    public bool Gapless { get; set; } = true;
    VolumeSampleProvider? _volumeProvider;
    float _volume = 0.8f;
    // Overlap between tracks, in seconds; never negative.
    private double _crossfadeSeconds;
    public double CrossfadeSeconds
    {
        get => _crossfadeSeconds;
        set
        {
            // Negative overlaps become zero, so zero alone means crossfade off; a live chain picks
            // up the change at once.
            _crossfadeSeconds = Math.Max(0.0, value);
            if (_chain is not null) _chain.CrossfadeSeconds = _crossfadeSeconds;
        }
    }
    // null means the system default device.
    public string? OutputDeviceId { get; set; }
    public bool Exclusive { get; set; }
    // What the queue actually negotiated; null until a track is loaded.
    public OutputInfo? Output { get; private set; }
    // True when the chain is samples straight into the output, bit for bit the file:
    // exclusive, no resample, no EQ shaping, full volume. The indicator surfaces this.
    public bool IsBitPerfect =>
        Output is { Exclusive: true, Resampled: false, SourceBits: > 0 and <= FloatExactBits }
        && Volume >= 1f && Equalizer.Design.IsBypass;
    /// <summary>
    /// Cleared by Play, set by Stop, and read only when the output reports it has stopped.
    /// </summary>
    bool _stopRequested; // keeps a requested Stop from counting as the track ending
    bool _disposed;
    VideoStream? _shownVideo;
    // Bumped at every point that releases the output, so a released-file operation's
    // deferred reopen can tell whether the player changed source or shut down under it.
    int _generation;

    /// <summary>
    /// False between Close or a failed Load and the next successful Load.
    /// </summary>
    public bool HasTrack => _chain is not null;
    public VideoStream? Video => _chain?.Current.Reader as VideoStream;
    // Readers that want to know when playback starts, pauses or stops.
    private IPlayerControlled? Controlled => _chain?.Current.Reader as IPlayerControlled;
    public event EventHandler? VideoChanged;
    public string? CurrentPath => _chain?.Current.Path;
    // The track queued to follow the current one, if any.
    public string? QueuedPath => _chain?.Next?.Path;
    public bool IsPlaying => _output is { PlaybackState: PlaybackState.Playing };
    public TimeSpan Duration => _chain?.Current.Reader.TotalTime ?? TimeSpan.Zero;
    public TimeSpan Position
    {
        get => _chain?.Current.Reader.CurrentTime ?? TimeSpan.Zero;
        set
        {
            if (_chain is null) return;
            // Out-of-range targets are pinned to the track, so -5 s seeks to 0 and a seek past the
            // end lands exactly on Duration.
            TimeSpan target = value < TimeSpan.Zero ? TimeSpan.Zero :
                              value > Duration ? Duration : value;
            // A seek ends any crossfade in progress.
            _chain.EndCrossfade();
            _chain.Current.Reader.CurrentTime = target;
        }
    }
    public float Volume
    {
        get => _volume;
        set
        {
            // Clamped to 0..1; only exactly 1 counts toward IsBitPerfect.
            _volume = Math.Clamp(value, 0f, 1f);
            if (_volumeProvider is not null) _volumeProvider.Volume = _volume;
        }
    }
    public event EventHandler? TrackEnded;
    public event EventHandler? TrackAdvanced;
    public event EventHandler<Exception>? PlaybackFailed;

    // Queues the track that follows the current one in the same output; false (and
    // nothing queued) when gapless and crossfade are both off, when video is
    // involved, or when the file won't open.
    public bool QueueNext(string? path)
    {
        if (_chain is null) return false;
        // Any refusal also drops a track queued earlier, so a stale successor can never follow the
        // current one.
        if (path is null || !Gapless && _crossfadeSeconds <= 0 || Video is not null
                         || VideoFiles.IsVideo(path))
        {
            _chain.SetNext(null)?.Dispose();
            return false;
        }
        NAudio.Wave.WaveStream reader;
        try { reader = AudioReaderFactory.OpenQuickly(path); }
        catch (Exception) { _chain.SetNext(null)?.Dispose(); return false; }
        // The last argument asks for conversion to the chain's format unless the output is
        // exclusive at the file's own rate; a null track means the file can't join this chain.
        ChainedTrack? track = ChainedTrack.Create(path, reader, _chain.WaveFormat,
            Output is not { Exclusive: true, Resampled: false });
        // The reader isn't owned by anything yet, so it is closed here.
        if (track is null) reader.Dispose();
        _chain.SetNext(track)?.Dispose();
        return track is not null;
    }

    // A format switch replaces its first track together with its signal chain and output;
    // full EQ state carries to the new rate.

    public void Load(string path)
    {
        // CloseTrack bumps the generation too; the extra bump covers the case where nothing was
        // open.
        CloseTrack();
        // Any reopen deferred against the track just released was superseded by
        // this deliberate load.
        _generation++;
        try
        {
            NAudio.Wave.WaveStream reader = AudioReaderFactory.OpenForPlaying(path);
            try
            {
                // Exclusive output is tried first inside Open, falling back to the shared mixer.
                Open(path, reader);
            }
            catch
            {
                // The chain doesn't own the reader yet, so a failed Open must not
                // leave the file held open.
                reader.Dispose();
                Close();
                throw;
            }
        }
        finally { NotifyVideo(); }
    }

    // Plays a stream the caller already positioned (CD rip, video...).
    public void Load(string name, NAudio.Wave.WaveStream stream)
    {
        CloseTrack();
        _generation++;
        try
        {
            Open(name, stream);
        }
        catch
        {
            stream.Dispose();
            Close();
            throw;
        }
        finally { NotifyVideo(); }
    }

    /// <summary>
    /// The public entry may rebuild the output once; the retry inside passes false so it can never
    /// recurse again.
    /// </summary>
    public void Play() => Play(reopenIfLost: true);

    void Play(bool reopenIfLost)
    {
        if (_output is null) return;
        _stopRequested = false;
        try
        {
            _output.Play();
        }
        catch (Exception exception)
        {
            ErrorLog.Write("Resume playback", exception);
            // A failed *start* is not a track ending: every automatic successor
            // runs from the same handler as natural completion, so reporting one
            // here would loop through a doomed queued track once per entry. Try to
            // replace the output once; a second failure is reported and play stays
            // stopped, where the listener's next instruction is theirs rather than
            // a cascade the app invented.
            string? reloadable = CurrentPath;
            // Streams, recognised by "://", can't be reopened from a path, so their failure is
            // reported as it stands.
            if (reopenIfLost && reloadable is not null && !reloadable.Contains("://"))
            {
                // Read before Load, which resets the position to the start of the reopened track.
                TimeSpan resumePosition = Position;
                try
                {
                    Load(reloadable);
                    Position = resumePosition;
                    Play(reopenIfLost: false);
                }
                catch (Exception reopenException)
                { PlaybackFailed?.Invoke(this, reopenException); }
            }
            else PlaybackFailed?.Invoke(this, exception);
            return;
        }
        // Reached only when the output started, so a video reader never hears Playing for a start
        // that failed.
        Controlled?.Playing();
    }

    public void Pause()
    {
        try { _output?.Pause(); }
        catch (Exception exception) { ErrorLog.Write("Pause playback", exception); }
        // Pause failures are logged but the reader is still told, keeping a video frame in step
        // with the button.
        Controlled?.Paused();
    }

    public void Stop()
    {
        if (_output is null || _chain is null) return;
        // Set before _output.Stop, which raises PlaybackStopped; the handler then treats the stop
        // as asked for rather than a track end.
        _stopRequested = true;
        _output.Stop();
        _chain.EndCrossfade();
        if (Controlled is { } controlled) controlled.Stopped();
        else _chain.Current.Reader.Position = 0; // rewind as soon as playback stops
    }

    public void Close()
    {
        CloseTrack();
        // Only a full Close gives up the exclusive device; Load keeps it so consecutive tracks on
        // one device skip a re-take.
        ReleaseExclusive();
        NotifyVideo();
    }

    void NotifyVideo()
    {
        if (!ReferenceEquals(_shownVideo, Video))
        {
            _shownVideo = Video;
            VideoChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public void Dispose()
    {
        // Set before Close, so a pending RunWithFileReleasedAsync reopen sees the player is gone.
        _disposed = true;
        Close();
    }

    // True when path is the local file currently playing (compared by full path,
    // ignoring case).
    public bool IsCurrentFile(string path) => SameFile(CurrentPath, path);

    public async Task RunWithFileReleasedAsync(string path, Func<Task> work)
    {
        // The queued reader holds the file too, so drop it before running.
        if (SameFile(QueuedPath, path)) QueueNext(null);
        if (!IsCurrentFile(path))
        {
            await work();
            return;
        }
        // Still playing from the file being rewritten, so the handle goes for the
        // work's duration and the track is reopened where it was afterwards.
        string? reopenPath = CurrentPath; // captured: a track may end mid-wait
        TimeSpan position = Position;
        bool wasPlaying = IsPlaying;
        CloseTrack();
        // Captured after CloseTrack's own bump; any later Load, Close or CloseTrack changes it and
        // cancels the reopen.
        int released = _generation;
        try
        {
            await work();
        }
        finally
        {
            // A quit right behind the write skips the reopen; a load started in
            // the meantime is deliberate and owns the player.
            if (!_disposed && _generation == released) Reopen(reopenPath!, position, wasPlaying);
        }
    }

    static bool SameFile(string? a, string? b) =>
        a is not null && b is not null && !a.Contains("://") && !b.Contains("://") &&
        string.Equals(Path.GetFullPath(a), Path.GetFullPath(b),
                      StringComparison.OrdinalIgnoreCase);

    // Tears down the output and the chain; the output's handler is detached first,
    // so this never reads as a track ending.
    void CloseTrack()
    {
        _generation++;
        if (_output is not null)
        {
            // Detached before Stop, which would otherwise raise PlaybackStopped and read as a
            // track ending.
            _output.PlaybackStopped -= OnPlaybackStopped;
            _output.Stop();
            _output.Dispose();
            _output = null;
        }
        if (_chain is not null)
        {
            _chain.Advanced -= OnAdvanced;
            _chain.Finished -= OnFinished;
            // A queued track never played, closes here rather than fading in
            // during this close; the current one goes with whatever fade still
            // shares its single reader.
            _chain.SetNext(null)?.Dispose();
            // The fading track, if any, is disposed before the current one.
            _chain.Fading?.Dispose();
            _chain.Current.Dispose();
            _chain = null;
        }
        _volumeProvider = null;
        Output = null;
        // Detaching lets the next BuildChain attach the same Equalizer, keeping the app's
        // settings.
        Equalizer.Detach(); // per-track chain — the app edits this same instance
    }

    // Hands the device back to the system.
    void ReleaseExclusive()
    {
        _exclusive?.Dispose();
        _exclusive = null;
    }

    /// <summary>
    /// With 24-bit samples a float's mantissa holds every value exactly; 32-bit integer samples
    /// would round, so they never count as bit-perfect.
    /// </summary>
    const int FloatExactBits = 24; // widest integer samples a 32-bit float holds exactly
    // The device held exclusively, kept across tracks on the same device.
    ExclusiveDevice? _exclusive;

    void Open(string path, NAudio.Wave.WaveStream reader)
    {
        var source = reader.ToSampleProvider().WaveFormat;
        string? diag = null;
        if (Exclusive)
        {
            try
            {
                // A true return means the exclusive path already started playback, so the shared
                // setup is skipped.
                if (TryOpenExclusive(path, reader, source)) return;
                diag = "Your output doesn't accept this track's format on its " +
                       "own, so it's playing through macOS's mixer.";
            }
            catch (Exception exception)
            {
                ErrorLog.Write("Exclusive output", exception);
                diag = "Couldn't take the output for Lucent alone (another app may " +
                       "have it), so it's playing through macOS's mixer.";
                // A partly started exclusive output is dropped before the shared one replaces it.
                _output?.Dispose();
                _output = null;
            }
        }
        // The shared mixer path never holds the device, so any earlier hold is given back.
        ReleaseExclusive();
        // No conversion is asked for, because the shared output runs at the file's own rate and
        // channel count.
        var current = ChainedTrack.Create(path, reader, source, false)!;
        var target = WaveFormat.CreateIeeeFloatWaveFormat(source.SampleRate, source.Channels);
        var chain = new TrackChain(current, target);
        var device = OutputDeviceId is null ? null : OutputDevices.Open(OutputDeviceId);
        var output = new AudioQueueOutput(OutputLatencyMs, device?.Id);
        Start(chain, output, BuildChain(chain),
              new OutputInfo(device?.Name, false, source.SampleRate, 32, source.Channels,
                             false, SourceBits(path), diag));
    }

    // Tries to take the target device alone and start it at its own rate (fixed, where
    // the source's rate can't be), then plays. False only when nothing was changed; an
    // exception means a rate switch went partway, which the caller rebuilds over.
    bool TryOpenExclusive(string path, NAudio.Wave.WaveStream reader, WaveFormat source)
    {
        var device = OutputDevices.Open(OutputDeviceId);
        if (device is null) return false;
        // Keep the hold across tracks on the same device; another device releases
        // the old one first.
        var exclusive = _exclusive is { } held && held.Device.Id == device.Id ? held : null;
        if (exclusive is null)
        {
            ReleaseExclusive();
            exclusive = _exclusive = ExclusiveDevice.Take(device);
        }
        int rate = source.SampleRate;
        bool resampled = false;
        // If the device refuses the file's rate, its current rate is used and the chain resamples,
        // e.g. a 44100 Hz file on a fixed 48000 Hz device.
        if (!exclusive.TrySetSampleRate(rate))
        {
            rate = (int)Math.Round(exclusive.SampleRate);
            resampled = true;
        }
        // A device reporting no usable rate counts as refused, leaving the caller to fall back to
        // the mixer.
        if (rate <= 0) return false;
        var sourceFormat = WaveFormat.CreateIeeeFloatWaveFormat(rate, source.Channels);
        var chain = new TrackChain(ChainedTrack.Create(path, reader, sourceFormat, true)!, sourceFormat);
        var output = new AudioQueueOutput(OutputLatencyMs, device.Id);
        Start(chain, output, BuildChain(chain),
              new OutputInfo(device.Name, true, rate, 32, source.Channels,
                             resampled, SourceBits(path), null));
        return true;
    }

    // Bit depth the source file declares — the stream is already widened to float
    // by decode time, so the indicator has to ask the container. 0 for streams and
    // when unknown.
    static int SourceBits(string path)
    {
        if (path.Contains("://")) return 0;
        try
        {
            using var file = TagLib.File.Create(path);
            // Containers without a declared depth give 0, which keeps IsBitPerfect false.
            return file.Properties?.BitsPerSample ?? 0;
        }
        catch (Exception) { return 0; }
    }

    ISampleProvider BuildChain(TrackChain chain)
    {
        // Order: EQ, then capture, then volume, so the captured signal is before the volume
        // change.
        var capture = new CapturingSampleProvider(Equalizer.Attach(chain), Capture);
        _volumeProvider = new VolumeSampleProvider(capture) { Volume = _volume };
        return _volumeProvider;
    }

    // Two-phase Init lets a format switch restart with a fresh output; the volume provider
    // is created inside BuildChain, so no save/restore is needed.
    void Start(TrackChain chain, AudioQueueOutput output, ISampleProvider audio, OutputInfo info)
    {
        _output = output;
        _output.PlaybackStopped += OnPlaybackStopped;
        // Init runs before the chain is stored, so if it throws the player keeps no half-built
        // chain.
        _output.Init(audio.ToWaveProvider());
        _chain = chain;
        _chain.Advanced += OnAdvanced;
        _chain.Finished += OnFinished;
        _chain.CrossfadeSeconds = _crossfadeSeconds;
        Output = info;
    }

    // The chain raises this from its render, possibly on the audio thread, so the
    // work moves to the UI thread; a chain replaced meanwhile is ignored.
    private void OnAdvanced()
    {
        TrackChain? chain = _chain;
        Dispatcher.UIThread.Post(() =>
        {
            // A chain closed or replaced before the post runs would describe the wrong track.
            if (_disposed || _chain is not { } current || !ReferenceEquals(current, chain)) return;
            // Re-measure: the handed-over track may have a different bit depth.
            if (Output is { } prior) Output = prior with { SourceBits = SourceBits(current.Current.Path!) };
            TrackAdvanced?.Invoke(this, EventArgs.Empty);
        });
    }

    // A track that finished fading out; disposed on the UI thread.
    private static void OnFinished(ChainedTrack finished) =>
        Dispatcher.UIThread.Post(finished.Dispose);

    // The deferred reopen for RunWithFileReleasedAsync — degrades to a stopped
    // player on failure, which the owner's error handling recognizes.
    void Reopen(string path, TimeSpan position, bool play)
    {
        try
        {
            Load(path);
            Position = position;
            // Play here may itself rebuild once more if the new output fails to start.
            if (play) Play();
        }
        catch (Exception exception)
        { PlaybackFailed?.Invoke(this, exception); }
    }

    void OnPlaybackStopped(object? sender, StoppedEventArgs e)
    {
        // Device callbacks arrive off the UI thread; marshal so the owner can
        // tear the player down (device changes, rate switches) freely.
        Dispatcher.UIThread.Post(() => OnStoppedOnUiThread(sender, e));
    }

    void OnStoppedOnUiThread(object? sender, StoppedEventArgs e)
    {
        // Only the outputs we currently track — changing the device hands over
        // silently, and a superseded output's final callback is not a track end.
        if (!ReferenceEquals(sender, _output)) return;
        if (e.Exception is not null) PlaybackFailed?.Invoke(this, e.Exception);
        else if (!_stopRequested && _output?.PlaybackState == PlaybackState.Stopped)
            TrackEnded?.Invoke(this, EventArgs.Empty);
    }
}
