using LibVLCSharp.Shared;
using Lucent.Audio;
using Lucent.Radio;
using NAudio.Wave;
using System.IO;
using System.Runtime.InteropServices;

namespace Lucent.Video;

/// <summary>
/// Plays a video file or a station through libVLC and takes its sound and
/// pictures into memory. The sound card and the window each read what libVLC
/// has filled, and the sound is kept in step with libVLC's clock.
/// It is the only place that knows libVLC can decode a video.
/// </summary>
public sealed class VideoStream : WaveStream, IPlayerControlled, ILiveStream
{
    private const int Channels = 2;
    private const int DefaultRate = 48000;
    internal const long HeardDelayUs = 100_000;
    private const long DriftUs = 60_000;
    private const long LineUpUs = 15_000;
    private const double HeldSeconds = 2;
    private const double StationHeldSeconds = 10;
    private const int StationCachingMs = 3000;
    private const double StationPrebufferSeconds = 1;
    private const long SeekDiscardUs = 2_000_000;

    private readonly LibVLCSharp.Shared.LibVLC _libVlc;
    private Media _media;
    private Media _playlist;     // the list that was opened - what is played is the first item inside it
    private readonly MediaPlayer _player;
    private readonly WaveFormat _format;
    private readonly int _rate;
    private readonly int _heldFrames;
    private (int Width, int Height) _pictureSize;
    private int _sizeChecked;
    private readonly bool _rotated;
    private readonly object _gate = new();
    private readonly Queue<Block> _blocks = new();
    private int _heldFrameCount;
    private bool _lined;
    private bool _refilling;
    private bool _closing;
    private bool _ended;
    private bool _discarding;
    private long _discardSince;
    private long _lengthMs;
    private long? _seekMs;
    private long _seekSentAt;
    private const long SeekLandsEarlyMs = 500;
    private const long SeekLandsLateMs = 1000;
    private const long SeekGiveUpMs = 3000;
    private long _startMs;
    private bool _started;
    private bool _wantPlaying;
    private long _position;
    private long _pausedAt = -1;
    private long _anchorMs = -1;
    private long _anchorClock;
    private volatile bool _hasPicture;
    private string _nowPlaying;

    public VideoStream(string pathOrAddress) : this(pathOrAddress, false, null) { }

    public VideoFrames Frames { get; } = new();

    private VideoStream(string pathOrAddress, bool live, string userAgent)
    {
        Source = pathOrAddress;
        IsLive = live;
        _libVlc = VideoEngine.Get();

        _media = pathOrAddress.Contains("://")
            ? new Media(_libVlc, new Uri(pathOrAddress))
            : new Media(_libVlc, Path.GetFullPath(pathOrAddress), FromType.FromPath);

        if (userAgent != null)
            _media.AddOption(":http-user-agent=" + userAgent);

        MediaTrack[] tracks;
        AudioTrack audio;
        VideoTrack video;

        if (live)
        {
            _media.AddOption($":network-caching={StationCachingMs}");

            // PLS/M3U/ASX/XSPF are lists of streams; the first item is what gets
            // played, and the list is kept so it can be disposed with it.
            if (IsPlaylist(pathOrAddress))
            {
                // Parse is asynchronous in libVLC, so this blocks on it with an 8 s timeout.
                // Sub-items only exist after parsing.
                Task.Run(() => _media.Parse(MediaParseOptions.ParseNetwork, 8000)).GetAwaiter().GetResult();
                if (_media.SubItems.Count > 0 && _media.SubItems[0] is { } item)
                {
                    _playlist = _media;
                    _media = item;
                    if (userAgent != null)
                        _media.AddOption(":http-user-agent=" + userAgent);
                    // Options belong to each media, so the item needs the user agent and caching
                    // set again. The ones on the list do not carry over.
                    _media.AddOption($":network-caching={StationCachingMs}");
                }
            }
        }
        else
        {
            // Only files are parsed up front, so their tracks, length and size are known before
            // playing. A failed parse is reported, and the media is disposed first because the
            // constructor throws.
            var status = Task.Run(() => _media.Parse(pathOrAddress.Contains("://") ? MediaParseOptions.ParseNetwork : MediaParseOptions.ParseLocal, 10000))
                .GetAwaiter().GetResult();
            if (status == MediaParsedStatus.Failed) { _media.Dispose(); throw new InvalidDataException("This file can't be played: it may be damaged, or not a video."); }
        }

        // A station is never parsed, so its tracks are taken as empty. Audio and video then come
        // out as default structs, with rate 0 (so DefaultRate is used) and size 0, which is filled
        // in later from the decoder.
        tracks = live ? [] : _media.Tracks;
        audio = tracks.Where(track => track.TrackType == TrackType.Audio).Select(track => track.Data.Audio).FirstOrDefault();
        video = tracks.Where(track => track.TrackType == TrackType.Video).Select(track => track.Data.Video).FirstOrDefault();

        // A station is not parsed up front, so its tracks are only known once it is playing.
        HasSound = live || tracks.Any(track => track.TrackType == TrackType.Audio);
        _hasPicture = tracks.Any(track => track.TrackType == TrackType.Video);
        {
            // Rates outside 8 kHz to 384 kHz, including 0 from an unknown track, fall back to
            // 48000.
            _rate = audio.Rate is >= 8000 and <= 384000 ? (int)audio.Rate : DefaultRate;
            _format = WaveFormat.CreateIeeeFloatWaveFormat(_rate, Channels);
            // A station's buffering and the heard delay both sit ahead of the playhead,
            // so it has to hold well over them to be ahead at all.
            _heldFrames = (int)(_rate * (live ? StationHeldSeconds : HeldSeconds));
            _lengthMs = Math.Max(0, _media.Duration);

            _pictureSize = VideoFrames.SizeFor((int)video.Width, (int)video.Height, video.SarNum, video.SarDen);
            _rotated = video.Orientation >= VideoOrientation.LeftTop;

            Title = _media.Meta(MetadataType.Title);
            _player = new MediaPlayer(_media);

            _player.SetAudioCallbacks(OnSound, OnSoundPaused, OnSoundResumed, OnSoundFlushed, OnSoundDrained);
            _player.SetAudioFormatCallback(OnSoundFormat, OnSoundCleanup);
            _player.SetVideoFormatCallbacks(OnPictureFormat, OnPictureCleanup);
            _player.SetVideoCallbacks(OnPictureLock, null, OnPictureShown);

            _player.EndReached += (_, _) => End();
            _player.EncounteredError += (_, _) =>
            {
                Problem = live ? "The station couldn't be played, or stopped sending." : "The video stopped because libVLC couldn't go on reading it.";
                End();
            };
            // A station changes it mid-stream.
            _media.MetaChanged += (_, e) =>
            {
                if (e.MetadataType != MetadataType.NowPlaying) return;
                var now = _media.Meta(MetadataType.NowPlaying);
                if (now is { Length: > 0 } && now != _nowPlaying)
                {
                    _nowPlaying = now;
                    TitleChanged?.Invoke(now);
                }
            };

            _player.LengthChanged += (_, e) => { if (e.Length > 0) Interlocked.Exchange(ref _lengthMs, e.Length); };
            _player.TimeChanged += (_, e) =>
            {
                // Release as soon as the player reports what was asked for, or once
                // it has taken too long to.
                if (_seekMs is { } ask && (e.Time >= ask - SeekLandsEarlyMs && e.Time < ask + SeekLandsLateMs
                    || Environment.TickCount64 - _seekSentAt > SeekGiveUpMs))
                    _seekMs = null;
            };
        }
    }

    public event Action PictureStarted;

    public event Action<string> TitleChanged;

    public event Action<Exception> Lost;

    public string Source { get; }
    public bool IsLive { get; }
    WaveStream ILiveStream.Sound => this;

    public string NowPlaying => _nowPlaying;
    /// A station buffering, or one that has stopped getting data.
    public bool IsBuffering
    {
        get
        {
            lock (_gate)
                return IsLive && !_ended && (_blocks.Count == 0 || _refilling);
        }
    }
    public int Bitrate => 0;
    public string Codec
    {
        get
        {
            // The audio track's own four-character code, which only exists once
            // the stream is playing.
            uint fourcc = _player.Media?.Tracks.FirstOrDefault(track => track.TrackType == TrackType.Audio).Codec ?? 0;
            return fourcc == 0 ? null : CodecName(fourcc);
        }
    }

    /// Open a live station for playing rather than reading back.
    public static VideoStream OpenStation(string address, string userAgent) => new(address, true, userAgent);

    /// Whether this address is a list of other streams, by its extension -
    /// PLS, M3U, ASX or XSPF. A plain stream is one item and needs no parse.
    private static bool IsPlaylist(string address)
    {
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri)) return false;
        string extension = Path.GetExtension(uri.AbsolutePath).ToLowerInvariant();
        return extension is ".pls" or ".m3u" or ".asx" or ".xspf";
    }

    // A four-character codec code is not something a person reads.
    private static string CodecName(uint fourcc)
    {
        var text = new string([(char)(fourcc & 0xFF), (char)(fourcc >> 8 & 0xFF), (char)(fourcc >> 16 & 0xFF), (char)(fourcc >> 24 & 0xFF)]).Trim();
        return text.ToLowerInvariant() switch
        {
            "mpga" or "mp3" => "MP3",
            "mp4a" => "AAC",
            "opus" => "Opus",
            "vorb" => "Vorbis",
            "flac" => "FLAC",
            "a52" => "AC-3",
            _ => text.ToUpperInvariant(),
        };
    }
    public string Title { get; }
    public bool HasSound { get; }
    /// Whether a picture track was found, or a picture has started to arrive.
    public bool HasPicture => _hasPicture;
    public string Problem { get; private set; }
    public int LostPictures => _media.Statistics.LostPictures;
    public int Relined { get; private set; }
    public long Clock => _libVlc.Clock;

    public override WaveFormat WaveFormat => _format;
    public override bool CanSeek => !IsLive;
    /// <summary>
    /// Milliseconds are turned into bytes, then rounded down to whole frames. For example, 1000 ms
    /// at 48000 Hz stereo float is 384000 bytes.
    /// </summary>
    public override long Length => IsLive ? 0 : Interlocked.Read(ref _lengthMs) * _format.AverageBytesPerSecond / 1000 / _format.BlockAlign * _format.BlockAlign;
    public override long Position
    {
        get => (long)(CurrentTime.TotalSeconds * _format.AverageBytesPerSecond) / _format.BlockAlign * _format.BlockAlign;
        set => CurrentTime = TimeSpan.FromSeconds((double)value / _format.AverageBytesPerSecond);
    }
    public override TimeSpan CurrentTime
    {
        get
        {
            if (IsLive)
                return TimeSpan.FromSeconds((double)Interlocked.Read(ref _position) / _format.AverageBytesPerSecond);
            // The player answers a seek late - with libVLC 3.0, a second or two
            // later - and the time read back in that second is the old one.
            if (_seekMs is { } ask)
                return TimeSpan.FromMilliseconds(ask);
            if (!_started)
                return TimeSpan.FromMilliseconds(_startMs);
            lock (_gate)
                if (_ended && _blocks.Count == 0)
                    return TotalTime;   // the player stops telling us a time once the film is done
            return TimeSpan.FromMilliseconds(SmoothTime());
        }
        set => Seek((long)Math.Max(0, value.TotalMilliseconds));
    }

    /// The player's time, carried forward from when that time went by - the card
    /// asks several times for every one libVLC answers, so a raw number jumps.
    private long SmoothTime()
    {
        long at = Math.Max(0, _player.Time);
        long now = _libVlc.Clock;
        if (!_wantPlaying || _anchorMs < 0)
        {
            _anchorMs = at;
            _anchorClock = now;
            return at;
        }
        // The anchor's time is carried forward by the clock in µs divided down to ms. If it drifts
        // over 400 ms from the player's own time, such as after a seek or a stall, it is reset to
        // that time.
        long time = _anchorMs + (now - _anchorClock) / 1000;
        if (Math.Abs(time - at) > 400)
        {
            _anchorMs = at;
            _anchorClock = now;
            return at;
        }
        long length = Interlocked.Read(ref _lengthMs);
        // The smoothed time is clamped to the length, so extrapolation never reports past the end.
        return length > 0 ? Math.Min(time, length) : time;
    }

    public void Playing()
    {
        _wantPlaying = true;
        if (!_started)
        {
            _started = true;
            if (_startMs > 0)
                _media.AddOption($":start-time={_startMs / 1000.0:0.###}".Replace(',', '.'));
            _player.Play();
            return;
        }

        // Once the film has ended, playing again starts it from the beginning.
        bool ended;
        lock (_gate) ended = _ended;
        if (ended) { Restart(0); return; }
        _player.SetPause(false);
    }

    public void Paused()
    {
        _wantPlaying = false;
        // Not started yet - the flag is all there is to set.
        if (_started) _player.SetPause(true);
    }

    public void Stopped()
    {
        Paused();
        Seek(0);
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        int frames = count / _format.BlockAlign;
        var output = MemoryMarshal.Cast<byte, float>(buffer.AsSpan(offset, frames * _format.BlockAlign));
        int written = 0;

        lock (_gate)
        {
            // While libVLC reports a pause, the whole request is filled with silence, so the
            // queued blocks stay in place for the resume.
            if (_pausedAt >= 0)
            {
                output.Clear();
                written = frames;
                frames = 0;
            }

            // A station with no picture has nothing to keep in step - the sound plays in order.
            if (IsLive && !_hasPicture && written < frames)
            {
                written = ReadInOrder(output, written, frames);
                frames = 0;
            }

            // The clock is moved forward by the heard delay, so each block is matched against when
            // its sound will reach the ear rather than when it leaves this method.
            long at = _libVlc.Clock + HeardDelayUs;
            while (written < frames)
            {
                if (_blocks.Count == 0)
                {
                    if (_ended) break;
                    // Each frame is two floats, so frame counts are doubled to get span offsets.
                    // Marking the sound as not lined makes the next block line up again under the
                    // tight limit.
                    output[(written * 2)..].Clear();   // nothing buffered yet - silence, and the picture waits too
                    written = frames;
                    _lined = false;
                    break;
                }

                var block = _blocks.Peek();
                // A block's due time is its pts plus the frames already taken from it. At 48000
                // Hz, 4800 used frames add 100,000 µs.
                long due = block.Pts + block.Used * 1_000_000L / _rate;
                // This is the time the next output frame will be heard. Frames already written in
                // this call push it later by written/rate seconds.
                long heardAt = at + written * 1_000_000L / _rate;
                long error = due - heardAt;
                // Before the sound is lined up, the tolerance is tight (15 ms) so it can settle in
                // place. Once lined, the wider 60 ms lets small clock jitter pass without
                // repeatedly skipping or padding.
                long limit = _lined ? DriftUs : LineUpUs;

                if (error > limit)
                {
                    // The sound is not due yet - play silence until it is.
                    int gap = (int)Math.Min(frames - written, error * _rate / 1_000_000);
                    output.Slice(written * 2, gap * 2).Clear();
                    written += gap;
                    Reline();
                    continue;
                }
                if (error < -limit)
                {
                    // The sound is late, so the frames that are already due are dropped. The cast
                    // is clamped because a large negative error multiplied by the rate could
                    // overflow an int.
                    SkipFrames((int)Math.Min(int.MaxValue, -error * _rate / 1_000_000));
                    Reline();
                    continue;
                }

                _lined = true;
                int frameCount = Math.Min(frames - written, block.Frames - block.Used);
                block.Samples.AsSpan(block.Used * 2, frameCount * 2)
                    .CopyTo(output[(written * 2)..]);

                block.Used += frameCount;
                written += frameCount;
                _heldFrameCount -= frameCount;

                if (block.Used == block.Frames)
                    _blocks.Dequeue();
            }

            // Wakes a decode thread that is blocked in OnSound because the held limit was reached,
            // or one waiting in OnSoundDrained for the queue to empty.
            Monitor.PulseAll(_gate);
        }

        Interlocked.Add(ref _position, written * _format.BlockAlign);
        return written * _format.BlockAlign;
    }

    // A station's sound is played in order, with nothing skipped. Once it has run
    // dry it waits for a second's worth to be held again before playing on, so it
    // does not stutter on every block that arrives.
    private int ReadInOrder(Span<float> output, int written, int frames)
    {
        // The wait lasts until a second's worth is held. An ended stream plays out whatever
        // remains instead of waiting.
        if (_refilling && _heldFrameCount < _rate * StationPrebufferSeconds && !_ended)
        {
            output[(written * 2)..].Clear();
            return frames;   // still refilling - silence until enough is held
        }

        _refilling = false;
        while (written < frames && _blocks.Count > 0)
        {
            var block = _blocks.Peek();
            int frameCount = Math.Min(frames - written, block.Frames - block.Used);
            block.Samples.AsSpan(block.Used * 2, frameCount * 2)
                .CopyTo(output[(written * 2)..]);

            block.Used += frameCount;
            written += frameCount;
            _heldFrameCount -= frameCount;
            if (block.Used == block.Frames)
                _blocks.Dequeue();
        }

        // Ran dry mid-station - fill with silence and wait for a refill.
        if (written < frames && !_ended)
        {
            output[(written * 2)..].Clear();
            written = frames;
            _refilling = true;
        }
        return written;
    }

    private void Reline()
    {
        // Only a break in a lined-up state counts, so repeated corrections while the sound is
        // settling count once.
        if (_lined) Relined++;
        _lined = false;
    }

    private void SkipFrames(int frames)
    {
        while (frames > 0 && _blocks.Count > 0)
        {
            var block = _blocks.Peek();
            int frameCount = Math.Min(frames, block.Frames - block.Used);
            block.Used += frameCount;
            frames -= frameCount;
            _heldFrameCount -= frameCount;
            if (block.Used == block.Frames)
                _blocks.Dequeue();
        }
    }

    private unsafe void OnSound(nint data, nint samples, uint count, long pts)
    {
        int frames = (int)count;
        var copy = new float[frames * Channels];

        // The format callback asks for S16N, so each sample is a 16-bit short. Dividing by 32768
        // maps it into [-1, 1) as float.
        var raw = new ReadOnlySpan<short>((void*)samples, copy.Length);
        for (int i = 0; i < copy.Length; i++)
            copy[i] = raw[i] / 32768f;

        lock (_gate)
        {
            // For two seconds of libVLC's clock after a seek, arriving blocks are dropped. These
            // are decoded from before the seek. A flush ends this window early.
            if (_discarding && _libVlc.Clock - _discardSince < SeekDiscardUs)
                return;                       // what follows a seek, decoded before it
            _discarding = false;

            // This applies back-pressure: the decode thread stalls until Read drains below the
            // held limit. Waiting in 200 ms slices lets closing or a new seek release it.
            while (!_closing && !_discarding && _heldFrameCount >= _heldFrames)
                Monitor.Wait(_gate, 200);

            // The state is checked again after waiting, because a seek or shutdown may have
            // happened during the wait. Enqueuing then would bring back stale sound.
            if (_closing || _discarding)
                return;                       // the new position lands with no sound first

            _blocks.Enqueue(new Block(copy, frames, pts));
            _heldFrameCount += frames;
        }
    }

    // libVLC is asked for interleaved signed 16-bit samples in native byte order,
    // which are turned into float as they arrive.
    private unsafe int OnSoundFormat(ref nint opaque, ref nint format, ref uint rate, ref uint channels)
    {
        fixed (nint* p = &format)
            "S16N"u8.CopyTo(new Span<byte>(p, 4));
        rate = (uint)_rate;
        channels = Channels;
        return 0;
    }

    private void OnSoundCleanup(nint opaque) { }

    private void OnSoundPaused(nint data, long pts)
    {
        lock (_gate) _pausedAt = pts;
    }

    private void OnSoundResumed(nint data, long pts)
    {
        lock (_gate)
        {
            if (_pausedAt >= 0)
            {
                // The pause gap is added to every held block's pts, so blocks decoded before the
                // pause are still due relative to the resumed clock. Without this they would all
                // read as late and be skipped.
                long gap = pts - _pausedAt;
                foreach (var block in _blocks)
                    block.Pts += gap;
            }
            _pausedAt = -1;
            _lined = false;
        }
    }

    private void OnSoundFlushed(nint data, long pts)
    {
        lock (_gate)
        {
            _blocks.Clear();
            _heldFrameCount = 0;
            _discarding = false;   // the new position starts fresh
            _lined = false;
            Monitor.PulseAll(_gate);
        }
    }

    private void OnSoundDrained(nint data)
    {
        lock (_gate)
        {
            // Events that never come must not hang the player - it decodes ahead
            // of the clock, so the tail it already holds can take a while to play.
            long deadline = Environment.TickCount64 + 30_000;
            while (!_closing && !_discarding && _blocks.Count > 0 && Environment.TickCount64 < deadline)
                Monitor.Wait(_gate, 200);
        }
    }

    private void End()
    {
        lock (_gate)
        {
            _ended = true;
            Monitor.PulseAll(_gate);
        }

        // A classic shoutcast stream has no end to reach - the server just stops
        // sending and the demuxer gives up. The player tears down around that
        // without the file really having finished; it is a station dropping out.
        if (IsLive)
            Lost?.Invoke(Problem != null ? new RadioProblem(Problem, null) : null);
    }

    // Called on libVLC's decode thread.
    private uint OnPictureFormat(ref nint opaque, nint chroma, ref uint width, ref uint height, ref uint pitches, ref uint lines)
    {
        var (displayWidth, displayHeight) = _pictureSize;
        // When the track size is unknown (a station before it plays), the decoder's own size is
        // used. A rotated track swaps width and height to match the upright picture.
        if (displayWidth == 0 || displayHeight == 0)
            (displayWidth, displayHeight) = VideoFrames.SizeFor((int)width, (int)height, 1, 1);
        else if (_rotated)
            (displayWidth, displayHeight) = (displayHeight, displayWidth);

        // RV32: 32-bit RGB, four bytes a pixel.
        Marshal.Copy("RV32"u8.ToArray(), 0, chroma, 4);
        (width, height) = ((uint)displayWidth, (uint)displayHeight);
        // RV32 takes four bytes a pixel, so the pitch is width times 4. Returning 1 tells libVLC
        // to use one plane.
        pitches = (uint)(displayWidth * 4);
        lines = (uint)displayHeight;

        Frames.SetSize(displayWidth, displayHeight);
        if (!_hasPicture)
        {
            _hasPicture = true;
            PictureStarted?.Invoke();   // before any frame is shown - the player reads it straight away
        }
        return 1;
    }

    private void OnPictureCleanup(ref nint opaque) { }

    private nint OnPictureLock(nint opaque, nint planes)
    {
        Marshal.WriteIntPtr(planes, Frames.BeginPicture());
        return 0;
    }

    private void OnPictureShown(nint opaque, nint picture)
    {
        Frames.FinishPicture();
        // Exchange makes the check run once only, even though pictures keep arriving on the decode
        // thread.
        if (IsLive && Interlocked.Exchange(ref _sizeChecked, 1) == 0)
            Task.Run(CheckLiveSize);
    }

    // A station's picture size is not known until it plays, so once the first
    // picture is shown the real size is checked, and the video track restarted
    // if it differs from the one being drawn.
    private void CheckLiveSize()
    {
        uint w = 0, h = 0;
        if (_closing || !_player.Size(0, ref w, ref h) || w == 0 || h == 0)
            return;
        var pictureSize = VideoFrames.SizeFor((int)w, (int)h, 1, 1);
        if (pictureSize == (Frames.Width, Frames.Height)) return;

        _pictureSize = pictureSize;
        int track = _player.VideoTrack;
        // Turning the track off and on again makes libVLC call the format callback once more,
        // which picks up the new _pictureSize.
        if (track >= 0) { _player.SetVideoTrack(-1); _player.SetVideoTrack(track); }
    }

    private void Seek(long ms)
    {
        if (IsLive)
            return;   // nothing to seek to - and a station's length could read as 0, which would clamp a seek away
        long length = Interlocked.Read(ref _lengthMs);
        if (length > 0)
            ms = Math.Min(ms, length);

        if (!_started)
        {
            _startMs = ms;
            return;
        }

        // Once the film has run out, the player has thrown its clock away.
        bool ended;
        // Held sound is discarded under the lock before the seek is sent, so nothing from the old
        // position is enqueued after it.
        lock (_gate) { ended = _ended; DiscardHeld(); }
        // After the end, setting Time has no effect, so the player is rebuilt at the position.
        // Play unpauses it, so the pause is restored if it was wanted.
        if (ended) { Restart(ms); if (!_wantPlaying) _player.SetPause(true); return; }

        _seekSentAt = Environment.TickCount64;
        _seekMs = ms;
        _anchorMs = -1;
        _player.Time = ms;
    }

    /// What was decoded before a seek is what was asked to be left behind - so
    /// for a while after the seek, none of what arrives may be played.
    private void DiscardHeld()
    {
        _blocks.Clear();
        _heldFrameCount = 0;
        _discarding = true;
        _discardSince = _libVlc.Clock;
        _lined = false;
        Monitor.PulseAll(_gate);
    }

    /// Brings the player back from the end of the film, at the place asked for.
    /// Options added here apply to the player's current media - in the middle of
    /// its own shutdown they did not, and the film came back from the beginning.
    private void Restart(long ms)
    {
        lock (_gate) { _closing = true; Monitor.PulseAll(_gate); }   // shuts the sound callback up while things are rebuilt

        // Stop waits for the callbacks to finish. Setting _closing first releases a sound callback
        // waiting on the lock, which would otherwise block Stop.
        _player.Stop();

        lock (_gate)
        {
            _closing = false;
            _ended = false;
            _blocks.Clear();
            _heldFrameCount = 0;
            _discarding = false;
            _lined = false;
        }

        // The options stay on the media, so an older start-time is replaced by adding this later
        // one.
        _media.AddOption($":start-time={ms / 1000.0:0.###}".Replace(',', '.'));
        _seekSentAt = Environment.TickCount64;
        _seekMs = ms;
        _anchorMs = -1;
        _player.Play();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            lock (_gate)
            {
                // Waiting callbacks are woken before Stop, for the same reason as in Restart.
                _closing = true;
                Monitor.PulseAll(_gate);
            }
            _player.Stop();
            _player.Dispose();
            _media.Dispose();
            // The list is disposed after its item, since the item was taken from the list.
            _playlist?.Dispose();
            Frames.Dispose();
        }
        base.Dispose(disposing);
    }

    private sealed class Block(float[] samples, int frames, long pts)
    {
        public float[] Samples { get; } = samples;
        public int Frames { get; } = frames;
        public long Pts { get; set; } = pts;
        public int Used { get; set; }
    }
}
