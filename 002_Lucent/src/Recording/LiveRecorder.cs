using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.InteropServices;
using Lucent.Audio;
using Lucent.Editor.Plugins;
using NAudio.Dsp;
using NAudio.Wave;

namespace Lucent.Recording;

/// <summary>
/// Writes what arrives live to a WAV file. Sound arrives on the audio callback and must never
/// be made to wait, so samples go into a queue and a thread of their own writes them out,
/// resamples, detects the song changes and sends the levels to the meters.
/// </summary>
public sealed class LiveRecorder : ILiveInputSink, IDisposable
{
    /// <summary>
    /// The most that may be waiting to be written out before whatever arrives is thrown away.
    /// </summary>
    public const int QueueSeconds = 20;

    private static readonly TimeSpan FlushEvery = TimeSpan.FromSeconds(2);

    /// <summary>How far past a track's start its song is first listened to.</summary>
    public static readonly TimeSpan FirstLookup = TimeSpan.FromSeconds(25);

    /// <summary>How far past a track's start its song is listened to again, when the first try found nothing.</summary>
    public static readonly TimeSpan SecondLookup = TimeSpan.FromSeconds(85);

    /// <summary>
    /// Whether song changes in the sound are marked as new tracks. Read when a file is opened.
    /// </summary>
    public bool DetectSongChanges { get; set; } = true;

    public int BitDepth { get; set; } = 24;

    /// <summary>
    /// Whether a one-channel recording takes the average of the chosen channel and the one after it.
    /// </summary>
    public bool SumPair { get; set; }

    private readonly AudioCapture _capture;
    private readonly Thread _thread;
    private readonly ConcurrentQueue<object> _work = new();
    private readonly SemaphoreSlim _ready = new(0);
    private readonly object _meterLock = new();
    private readonly object _markerLock = new();
    private volatile bool _stopping;
    private int _queuedFrames;
    private long _dropped;
    private bool _clipped;

    private WavRecording? _file;
    private WavRecording? _dryFile;
    private RecordingTarget? _target;
    private SongChangeDetector? _detector;
    private DateTime _lastFlush;
    private long _recordedFrames;
    // What the tracks list now shows. The dialog compares it before it redraws.
    private int _tracksVersion;
    private int _resamplerRate;
    private WdlResampler? _resampler;
    private BufferedWaveProvider? _monitor;
    private float[] _resampled = System.Array.Empty<float>();
    private float[] _mono = System.Array.Empty<float>();
    private float[] _left = System.Array.Empty<float>();
    private float[] _right = System.Array.Empty<float>();
    private float[] _stereo = System.Array.Empty<float>();
    private readonly float[] _peaks = new float[2];
    private readonly List<TrackMarker> _markers = new();
    private readonly List<Listening> _listening = new();
    private readonly List<Task> _lookups = new();
    private readonly CancellationTokenSource _lookupCancel = new();
    // Replaced as a whole (SetPlugins), read as a whole, so the recording's thread never sees it half changed.
    private volatile IReadOnlyList<ChainSlot> _plugins = System.Array.Empty<ChainSlot>();
    private float[][] _planes = System.Array.Empty<float[]>();
    private volatile SongIdentifier? _identifier;
    private volatile string? _identifyProblem;

    public LiveRecorder(AudioCapture capture, int sampleRate, int channels)
    {
        _capture = capture;
        SampleRate = sampleRate;
        Channels = channels;
        // Capture is told to go live before the worker starts, and Dispose ends it only after the
        // worker has been joined.
        _capture.BeginLive(sampleRate);
        _thread = new Thread(Run)
        {
            IsBackground = true,
            Name = "Lucent recorder",
            Priority = ThreadPriority.AboveNormal,
        };
        _thread.Start();
    }

    public event EventHandler<Exception>? Failed;

    /// <summary>
    /// The loudest each side has been since the last read, and whether it reached full scale.
    /// Reading clears them, so the meters see every peak once.
    /// </summary>
    public (float Left, float Right, bool Clipped) ReadMeters()
    {
        lock (_meterLock)
        {
            var read = (_peaks[0], _peaks[1], _clipped);
            _peaks[0] = 0;
            _peaks[1] = 0;
            _clipped = false;
            return read;
        }
    }

    /// <summary>
    /// Raised once a song change has been marked in the sound, from a thread that may not be
    /// the one on screen.
    /// </summary>
    public event EventHandler<TrackMarker>? SongChanged;

    /// <summary>
    /// Raised once a marked track's song has been identified, from a thread that may not be
    /// the one on screen.
    /// </summary>
    public event EventHandler<TrackMarker>? SongIdentified;

    /// <summary>
    /// What tells the songs apart. It belongs to the application, not to this program,
    /// which works without one.
    /// </summary>
    public SongIdentifier? Identifier
    {
        get => _identifier;
        set
        {
            _identifier = value;
            _identifyProblem = null;
        }
    }

    /// <summary>
    /// Why the last lookup came back empty for want of a key, until a new identifier is set.
    /// Without this the track list is simply quiet, and the one standing thing that would make
    /// the whole feature work looks exactly as if it were switched off.
    /// </summary>
    public string? IdentifyProblem => _identifyProblem;

    /// <summary>
    /// Goes up whenever <see cref="Tracks"/> changes, and never reads the markers themselves, so
    /// the dialog can check it from the user interface thread without taking the
    /// marker lock the recording's own thread needs.
    /// </summary>
    public int TracksVersion => Volatile.Read(ref _tracksVersion);

    /// <summary>The recording's sample rate, for working out times from a marker's position.</summary>
    public int SampleRate { get; }

    /// <summary>The recording's channel count.</summary>
    public int Channels { get; }

    public bool IsRecording => _file != null;
    public string? CurrentPath => _target?.Path;

    /// <summary>How long has been written to the file so far.</summary>
    public TimeSpan Elapsed => TimeSpan.FromSeconds(Interlocked.Read(ref _recordedFrames) / (double)SampleRate);

    /// <summary>How many bytes the recording's files hold so far.</summary>
    public long Bytes => (_file?.Bytes ?? 0) + (_dryFile?.Bytes ?? 0);

    /// <summary>
    /// The plug-in chain's complaint from the last pass, null while it is all in order.
    /// A plug-in that stops working passes the sound through rather than stopping the
    /// recording, because the recording matters more than a convenience.
    /// </summary>
    public string? PluginProblem { get; private set; }

    /// <summary>How much sound is waiting to be written, which is also how far behind it is.</summary>
    public TimeSpan Queued => TimeSpan.FromSeconds(Volatile.Read(ref _queuedFrames) / (double)SampleRate);

    /// <summary>How much sound arrived while the queue was already full and was thrown away.</summary>
    public TimeSpan Dropped => TimeSpan.FromSeconds(Interlocked.Read(ref _dropped) / (double)SampleRate);

    /// <summary>Every track in the file, in order. Safe to call at any time.</summary>
    public IReadOnlyList<TrackMarker> Tracks
    {
        get { lock (_markerLock) return _markers.ToList(); }
    }

    /// <summary>The stream being listened through, or null.</summary>
    public IWaveProvider? Monitor => _monitor;

    /// <summary>
    /// The stream to play while this is being recorded, or null for silence.
    /// </summary>
    public IWaveProvider? ListenThrough(bool listen)
    {
        if (!listen)
        {
            _monitor = null;
            return null;
        }

        return _monitor ??= new BufferedWaveProvider(WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, 2))
        {
            BufferDuration = TimeSpan.FromSeconds(1),
            DiscardOnBufferOverflow = true,
            ReadFully = true,
        };
    }

    /// <summary>
    /// The chain the recording runs the sound through. The list is copied, so the caller may
    /// change its own afterwards.
    /// </summary>
    public void SetPlugins(IReadOnlyList<ChainSlot> plugins)
    {
        _plugins = plugins.ToList();
    }

    /// <remarks>Called on the audio thread, which must never be made to wait.</remarks>
    public void Write(ReadOnlySpan<float> audio, int frames, int inputChannels, int firstChannel, int inputRate)
    {
        if (_stopping || frames <= 0) return;

        // Full means more than QueueSeconds of input-rate frames still waiting, e.g. 48000 × 20 =
        // 960000 frames. New blocks are then only counted as dropped, so the callback never
        // allocates or waits on a backlog it cannot clear.
        if (Volatile.Read(ref _queuedFrames) > inputRate * QueueSeconds)
        {
            Interlocked.Add(ref _dropped, frames);
            return;
        }

        // Interleaved already, so it travels as one array of floats: the rate the samples
        // arrived in first, then the samples.
        var block = new float[1 + (frames * Channels)];
        // The rate is stored as a float in slot 0 and read back with a cast in Process. Common
        // rates such as 44100 or 48000 are exact in a float.
        block[0] = inputRate;

        // Both picks are clamped to the last input channel. A first channel past the end, or a
        // stereo pair that starts on the last channel, reads that last channel twice rather than
        // past the frame.
        var first = Math.Min(firstChannel, inputChannels - 1);
        var second = Math.Min(firstChannel + 1, inputChannels - 1);
        // Only a one-channel output can take a pair: summing two channels into a stereo
        // recording would give the right one a copy of the left.
        var sum = Channels == 1 && SumPair && second != first;

        for (var frame = 0; frame < frames; frame++)
        {
            var from = frame * inputChannels;
            if (sum)
            {
                block[1 + frame] = 0.5f * (audio[from + first] + audio[from + second]);
                continue;
            }
            block[1 + (frame * Channels)] = audio[from + first];
            if (Channels > 1) block[2 + (frame * Channels)] = audio[from + second];
        }

        // The count goes up before the block is queued, so Process, which takes it down, can never
        // see a block it has not yet counted.
        Interlocked.Add(ref _queuedFrames, frames);
        _work.Enqueue(block);
        _ready.Release();
    }

    /// <summary>Opens a file and starts writing to it.</summary>
    public void Start(RecordingTarget target)
    {
        Do(() => Open(target));
    }

    /// <summary>Closes the file once what is already queued has been written to it.</summary>
    public Task<FinishedRecording?> StopAsync()
    {
        var done = new TaskCompletionSource<FinishedRecording?>(TaskCreationOptions.RunContinuationsAsynchronously);
        Do(() =>
        {
            try
            {
                done.TrySetResult(Close());
            }
            catch (Exception ex)
            {
                done.TrySetException(ex);
                throw;
            }
        });
        return done.Task;
    }

    /// <summary>Closes the file and goes straight on in the next one, without losing a sample between them.</summary>
    public Task<FinishedRecording?> SplitAsync(RecordingTarget next)
    {
        var done = new TaskCompletionSource<FinishedRecording?>(TaskCreationOptions.RunContinuationsAsynchronously);
        Do(() =>
        {
            FinishedRecording? finished = null;
            try
            {
                finished = Close();
                Open(next);
                done.TrySetResult(finished);
            }
            catch (Exception)
            {
                // Null when the close failed. Guard reports the failure through Failed.
                done.TrySetResult(finished);
                throw;
            }
        });
        return done.Task;
    }

    /// <summary>
    /// Adds a track mark where the record button was pressed, unless one is already there.
    /// Can arrive while the file is still being opened.
    /// </summary>
    public void MarkTrack()
    {
        Do(() => AddMarker(_file?.Frames ?? 0, automatic: false));
    }

    /// <summary>Takes away the track mark at a frame. The first track cannot be taken away.</summary>
    public void RemoveMarker(long frame)
    {
        Do(() =>
        {
            lock (_markerLock)
            {
                if (frame <= 0) return;
                _markers.RemoveAll(m => m.Frame == frame);
                _listening.RemoveAll(l => l.Marker == frame);
                Renumber();
            }
        });
    }

    /// <summary>
    /// The close is queued ahead of the stop flag. The worker keeps looping until the queue is
    /// empty, so every block already waiting reaches the file before it is finished.
    /// </summary>
    public void Dispose()
    {
        if (_stopping) return;
        Do(() => Close());
        _stopping = true;
        _lookupCancel.Cancel();
        // Wakes the worker at once instead of after its 250 ms wait, so it notices the stop flag.
        _ready.Release();

        // The thread drains whatever is still in the queue, and closes the file when it meets the close.
        _thread.Join(TimeSpan.FromSeconds(10));
        _capture.EndLive();
    }

    private void Do(Action command)
    {
        _work.Enqueue(command);
        _ready.Release();
    }

    private void Run()
    {
        do
        {
            // The timeout lets the periodic flush run even while nothing arrives.
            _ready.Wait(TimeSpan.FromMilliseconds(250));
            while (_work.TryDequeue(out var item))
            {
                if (item is float[] block) Guard(() => Process(block));
                else if (item is Action command) Guard(command);
            }

            // Flushing every two seconds keeps most of the sound on disk if the process dies
            // mid-recording.
            if (_file != null && DateTime.UtcNow - _lastFlush > FlushEvery)
            {
                Guard(() =>
                {
                    _file?.Flush();
                    _dryFile?.Flush();
                    _lastFlush = DateTime.UtcNow;
                });
            }
        }
        while (!_stopping || !_work.IsEmpty);
    }

    /// <summary>
    /// Any failure closes the files so that what was written stays readable, then reports it. A
    /// second failure during that close is swallowed so the first one still gets reported.
    /// </summary>
    private void Guard(Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            try
            {
                Close();
            }
            catch (Exception)
            {
            }
            Failed?.Invoke(this, ex);
        }
    }

    private void Process(float[] block)
    {
        // The cast undoes the float encoding made in Write.
        var inputRate = (int)block[0];
        var frames = (block.Length - 1) / Channels;

        // The block counts as leaving the queue here, before its work is done, so a slow write
        // does not trigger drops in Write.
        Interlocked.Add(ref _queuedFrames, -frames);

        var audio = block.AsSpan(1);
        if (inputRate != SampleRate)
        {
            audio = Resample(audio, frames, inputRate);
            frames = audio.Length / Channels;
            // Early blocks can yield nothing while the resampler fills its filter. Such a block is
            // then skipped entirely, including the meters.
            if (frames == 0) return;
        }

        // The dry copy goes out before the chain touches the buffer, so a plug-in that broke
        // something cannot have damaged it.
        if (_dryFile != null) _dryFile.Write(audio);

        RunPlugins(audio, frames);

        if (_file != null)
        {
            _file.Write(audio);
            Interlocked.Exchange(ref _recordedFrames, _file.Frames);
        }

        Share(audio, frames);
    }

    /// <summary>Resamples one block to the recording's rate, or returns an empty span.</summary>
    /// <remarks>The resampler is kept between blocks, so its filter and fractional position stay continuous.</remarks>
    private Span<float> Resample(Span<float> audio, int frames, int inputRate)
    {
        // A new resampler is built only when the input rate changes. That change resets its filter
        // state, so there may be a brief discontinuity at the switch.
        if (_resampler == null || _resamplerRate != inputRate)
        {
            _resampler = new WdlResampler();
            _resampler.SetMode(true, 2, false, 64, 32);
            _resampler.SetFilterParms(0.693f, 0.707f);
            _resampler.SetFeedMode(true);
            _resampler.SetRates(inputRate, SampleRate);
            _resamplerRate = inputRate;
        }

        // A little more than the exact amount, because the resampler works at fractional positions.
        var capacity = (int)((long)frames * SampleRate / inputRate) + 64;
        if (_resampled.Length < capacity * Channels) _resampled = new float[capacity * Channels];

        var done = 0;
        var fed = 0;
        // Stops once the input is used up or the output room is full. Any input left over in that
        // second case is lost for this block.
        while (fed < frames && done < capacity)
        {
            var want = _resampler.ResamplePrepare(frames - fed, Channels, out var buffer, out var offset);
            want = Math.Min(want, frames - fed);
            audio.Slice(fed * Channels, want * Channels).CopyTo(buffer.AsSpan(offset));
            done += _resampler.ResampleOut(_resampled, done * Channels, want, capacity - done, Channels);
            fed += want;
            // A resampler that wants no input would otherwise loop forever.
            if (want == 0) break;
        }

        return _resampled.AsSpan(0, done * Channels);
    }

    private void RunPlugins(Span<float> audio, int frames)
    {
        var chain = _plugins;
        if (chain.Count == 0) return;

        // A plug-in works on one array per channel, so the interleaved samples are split
        // out for the pass and then put back together.
        if (_planes.Length != Channels || _planes[0].Length < frames)
        {
            _planes = Enumerable.Range(0, Channels).Select(_ => new float[Math.Max(frames, 4096)]).ToArray();
        }

        for (var channel = 0; channel < Channels; channel++)
        for (var frame = 0; frame < frames; frame++)
            _planes[channel][frame] = audio[(frame * Channels) + channel];

        var sound = false;
        foreach (var slot in chain)
        {
            // Bypassed or unloaded hosts are skipped. If every slot is skipped or throws, the
            // buffer is left untouched.
            if (slot.IsBypassed || slot.Host.IsGone) continue;

            try
            {
                slot.Host.Process(_planes, 0, frames);
                sound = true;
            }
            catch (Exception ex)
            {
                // The message stays after recovery; nothing here clears it.
                PluginProblem = $"{slot.Host.Name} stopped working, so the sound goes past it now. ({ex.Message})";
            }
        }

        // The planes are copied back only if some plug-in ran, so a chain where all plug-ins
        // failed cannot write back half-processed data.
        if (!sound) return;

        for (var channel = 0; channel < Channels; channel++)
        for (var frame = 0; frame < frames; frame++)
            audio[(frame * Channels) + channel] = _planes[channel][frame];
    }

    /// <remarks>
    /// Delivers what was written to the file to the meters, the monitor and the detector. The
    /// mono mix and the channels are each split out in one pass.
    /// </remarks>
    private void Share(ReadOnlySpan<float> audio, int frames)
    {
        // These buffers all grow together, so checking one of them is enough.
        if (_mono.Length < frames)
        {
            _mono = new float[frames];
            _left = new float[frames];
            _right = new float[frames];
            _stereo = new float[frames * 2];
        }

        var peakLeft = 0f;
        var peakRight = 0f;
        for (var frame = 0; frame < frames; frame++)
        {
            var left = audio[frame * Channels];
            var right = Channels > 1 ? audio[(frame * Channels) + 1] : left;
            _left[frame] = left;
            _right[frame] = right;
            _mono[frame] = (left + right) / 2;
            _stereo[frame * 2] = left;
            _stereo[(frame * 2) + 1] = right;
            peakLeft = Math.Max(peakLeft, Math.Abs(left));
            peakRight = Math.Max(peakRight, Math.Abs(right));
        }

        // Anything within 0.001 of full scale counts as clipped. The flag stays set until whatever
        // reads the meters resets it.
        var clipped = peakLeft >= 0.999f || peakRight >= 0.999f;
        lock (_meterLock)
        {
            // Peaks accumulate as maxima under the lock until the meter reader takes and clears
            // them.
            _peaks[0] = Math.Max(_peaks[0], peakLeft);
            _peaks[1] = Math.Max(_peaks[1], peakRight);
            _clipped |= clipped;
        }

        _capture.WriteLive(_mono.AsSpan(0, frames), _left.AsSpan(0, frames), _right.AsSpan(0, frames));

        var buffer = _monitor;
        if (buffer != null)
        {
            // The bytes are copied because the monitor keeps them while _stereo is reused for the
            // next block.
            var bytes = MemoryMarshal.AsBytes(_stereo.AsSpan(0, frames * 2)).ToArray();
            // A listener that falls a little behind would otherwise keep sounding that time late for
            // the whole of the recording.
            if (buffer.BufferedDuration > TimeSpan.FromMilliseconds(250)) buffer.ClearBuffer();
            buffer.AddSamples(bytes, 0, bytes.Length);
        }

        var detector = _detector;
        if (detector != null)
        {
            var file = _file;
            if (file != null)
            {
                foreach (var boundaryFrame in detector.Add(_mono.AsSpan(0, frames)))
                    AddMarker(Math.Min(boundaryFrame, file.Frames), automatic: true);
            }
        }

        var written = _file;
        if (written != null)
        {
            // The block's start is worked out from the written frame count, for example 96000
            // written minus this block's 480 gives 95520.
            Listen(_mono.AsSpan(0, frames), written.Frames - frames);
        }
    }

    /// <remarks>Called under the marker lock.</remarks>
    private void ListenFor(long marker, int attempt)
    {
        // Once a key problem has been seen, no more listening is set up until a new identifier
        // clears it.
        if (_identifier == null || _identifyProblem != null) return;

        _listening.RemoveAll(l => l.Marker == marker);
        var delay = attempt == 1 ? FirstLookup : SecondLookup;
        _listening.Add(new Listening
        {
            Marker = marker,
            From = marker + (long)(delay.TotalSeconds * SampleRate),
            Attempt = attempt,
            Sound = new float[(int)(SongIdentifier.SampleLength.TotalSeconds * SampleRate)],
        });
    }

    private void Listen(ReadOnlySpan<float> mono, long blockStart)
    {
        List<Listening>? full = null;
        lock (_markerLock)
        {
            if (_listening.Count == 0) return;

            foreach (var listening in _listening)
            {
                var blockEnd = blockStart + mono.Length;
                var next = listening.From + listening.Filled;
                // The stretch has not been reached yet.
                if (blockEnd <= next) continue;

                // The offset is zero when the stretch began in an earlier block.
                var offset = (int)Math.Max(0L, next - blockStart);
                var count = Math.Min(mono.Length - offset, listening.Sound.Length - listening.Filled);
                mono.Slice(offset, count).CopyTo(listening.Sound.AsSpan(listening.Filled));
                listening.Filled += count;
                if (listening.Filled >= listening.Sound.Length) (full ??= new List<Listening>()).Add(listening);
            }

            if (full == null) return;

            foreach (var listening in full) _listening.Remove(listening);
            // A track that ends inside the stretch heard would be asked about two songs at once.
            full.RemoveAll(l => _markers.Any(m => m.Frame > l.Marker && m.Frame < l.From + l.Sound.Length));
        }

        // Lookups are started outside the lock, so the network is never waited on while the lock
        // is held.
        foreach (var listening in full) Ask(listening);
    }

    private void Ask(Listening listening)
    {
        var identifier = _identifier;
        if (identifier == null) return;

        var cancel = _lookupCancel.Token;
        var lookup = Task.Run(async () =>
        {
            var answer = await identifier.IdentifyAsync(listening.Sound, SampleRate, cancel).ConfigureAwait(false);
            // A key problem silences all further lookups until Identifier is set again.
            if (answer.KeyProblem) _identifyProblem = answer.Problem;

            TrackMarker? named = null;
            lock (_markerLock)
            {
                var index = _markers.FindIndex(m => m.Frame == listening.Marker);
                // The mark may have been removed, or the file closed, while the lookup was
                // running.
                if (index < 0) return;

                var song = answer.Song;
                if (song != null)
                {
                    _markers[index] = _markers[index] with { Song = song };
                    Renumber();
                    named = _markers.First(m => m.Frame == listening.Marker);
                }
                else if (listening.Attempt == 1 && !answer.KeyProblem)
                {
                    ListenFor(listening.Marker, 2);
                }
            }

            // Raised outside the lock so that handlers cannot deadlock with the recording thread.
            if (named != null) SongIdentified?.Invoke(this, named);
        }, cancel);

        lock (_lookups)
        {
            // Finished lookups are pruned here, so the list holds only those still running.
            _lookups.RemoveAll(t => t.IsCompleted);
            _lookups.Add(lookup);
        }
    }

    private void WaitForLookups()
    {
        Task[] pending;
        lock (_lookups)
        {
            pending = _lookups.Where(t => !t.IsCompleted).ToArray();
            _lookups.Clear();
        }

        try
        {
            // Gives running lookups six seconds to name their songs before the file is finished.
            // Failures or cancellations are ignored.
            Task.WaitAll(pending, TimeSpan.FromSeconds(6));
        }
        catch (AggregateException)
        {
        }
    }

    private void Open(RecordingTarget target)
    {
        // A second Start while recording is ignored; splitting goes through Close first.
        if (_file != null) return;

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target.Path))!);
        _file = new WavRecording(target.Path, SampleRate, Channels, BitDepth);
        try
        {
            // If the dry file cannot be made, the wet one is closed and cleared so that no
            // half-open recording remains.
            _dryFile = target.DryPath is { } dryPath ? new WavRecording(dryPath, SampleRate, Channels, BitDepth) : null;
        }
        catch
        {
            _file.Dispose();
            _file = null;
            throw;
        }

        _target = target;
        RecordingsInProgress.Add(target.Path);
        if (target.DryPath is { } dry) RecordingsInProgress.Add(dry);

        // The setting is read only here, so a change takes effect with the next file.
        _detector = DetectSongChanges ? new SongChangeDetector(SampleRate, null) : null;
        _lastFlush = DateTime.UtcNow;
        Interlocked.Exchange(ref _recordedFrames, 0);

        lock (_markerLock)
        {
            _markers.Clear();
            _listening.Clear();
            // Track 1 at frame 0 always exists, and RemoveMarker and AddMarker both refuse frame
            // 0.
            _markers.Add(new TrackMarker(0, "Track 1", false, null));
            ListenFor(0, 1);
            Interlocked.Increment(ref _tracksVersion);
        }
    }

    private FinishedRecording? Close()
    {
        var file = _file;
        var dryFile = _dryFile;
        var target = _target;
        // The fields are cleared first, so a failure further down cannot cause a second close, or
        // further writes, to reach the same files.
        _file = null;
        _dryFile = null;
        _target = null;
        _detector = null;
        if (file == null || target == null) return null;

        RecordingsInProgress.Remove(target.Path);
        if (target.DryPath is { } dry) RecordingsInProgress.Remove(dry);

        lock (_markerLock)
        {
            // Pending listening is dropped so nothing can start a new lookup once the tracks are
            // being read.
            _listening.Clear();
        }
        WaitForLookups();

        // Tracks is taken after the lookups finish, so names found in time go into the file and
        // the cue sheet.
        var tracks = Tracks;
        file.Finish(tracks, target.Title);
        dryFile?.Finish(tracks, target.Title);

        string? cuePath = null;
        // A cue sheet is written only when there are at least two tracks. Failing to write one
        // does not fail the recording.
        if (target.CueSheet && tracks.Count > 1)
        {
            cuePath = Path.ChangeExtension(target.Path, ".cue");
            try
            {
                CueSheet.Write(cuePath, target.Path, tracks.Select(t => new TrackMark(
                    TimeSpan.FromSeconds(t.Frame / (double)SampleRate),
                    t.Song?.Title ?? t.Title,
                    t.Song is { Artist.Length: > 0 } song ? song.Artist : null)).ToList(), target.Title);
            }
            catch (Exception)
            {
                cuePath = null;
            }
        }

        return new FinishedRecording(target.Path, dryFile?.Path, cuePath, file.Duration, tracks);
    }

    /// <summary>
    /// Adds a track mark at a frame. A mark the detector finds near another is left out; one
    /// set by hand near a detected one takes its place.
    /// </summary>
    private void AddMarker(long frame, bool automatic)
    {
        // Marks are refused when no file is open or at frame 0, so a hand mark made before the
        // file opens is ignored.
        if (_file == null || frame <= 0) return;

        TrackMarker added;
        lock (_markerLock)
        {
            // A detected mark needs 30 s of clearance from every existing one, a hand mark only 5
            // s; the first track is never compared.
            var near = _markers.FirstOrDefault(m => m.Frame > 0 && Math.Abs(m.Frame - frame) < SampleRate * (automatic ? 30L : 5L));
            if (near != null)
            {
                // A detected mark never replaces another. A hand mark replaces only a detected
                // one.
                if (automatic || !near.Automatic) return;
                _markers.Remove(near);
                _listening.RemoveAll(l => l.Marker == near.Frame);
            }

            _markers.Add(new TrackMarker(frame, string.Empty, automatic, null));
            Renumber();
            ListenFor(frame, 1);
            added = _markers.First(m => m.Frame == frame);
        }

        if (automatic) SongChanged?.Invoke(this, added);
    }

    /// <remarks>Called under the marker lock.</remarks>
    private void Renumber()
    {
        // Titles come from the sorted position, so any add or remove renames the later tracks that
        // have no song.
        _markers.Sort((a, b) => a.Frame.CompareTo(b.Frame));
        for (var index = 0; index < _markers.Count; index++)
        {
            _markers[index] = _markers[index] with { Title = _markers[index].Song?.ToString() ?? $"Track {index + 1}" };
        }
        // The version goes up even when nothing was moved, so the dialog redraws on every song
        // found.
        Interlocked.Increment(ref _tracksVersion);
    }

    private sealed class Listening
    {
        public long Marker;
        public long From;
        public int Attempt;
        public int Filled;
        public float[] Sound = System.Array.Empty<float>();
    }
}
