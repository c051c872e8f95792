/*
 * Fills in missing tempo and key tags on one low-priority background thread. Played songs are
 * analysed first, then, if scanning is on, the library list, with a rest after each library song.
 * Each song's tags are read, its audio is decoded to mono and analysed, and any result is handed
 * through _post to the main thread, where it joins _waiting. Songs with nothing to write, or that
 * fail to read, go into a checked set that is saved to a text file so they are not analysed again.
 * The queues, flags and set are shared under _gate, and _wake rouses the thread whenever they
 * change.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lucent.Audio;
using Lucent.Editor;
using Lucent.Editor.Dsp;
using Lucent.Settings;
using NAudio.Wave;

namespace Lucent.Library;

/// <summary>Works out and writes missing tempo and key tags in the background: for songs as they are played, and optionally for the whole library.</summary>
public sealed partial class TempoKeyFiller : IDisposable
{
    /// <summary>After a library song, rest this many times as long as listening to it took.</summary>
    private const double RestFactor = 3;
    private const int MostTries = 6;

    /// <summary>
    /// Listen, SetLibrary and LoadMono all use this limit: longer songs are skipped, and decoding
    /// stops 10 seconds past it.
    /// </summary>
    public static readonly TimeSpan LongestSong = TimeSpan.FromMinutes(20);
    private static readonly TimeSpan ShortestRest = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan RetryAfter = TimeSpan.FromSeconds(20);

    /// <summary>Files being written by this filler, and until when.</summary>
    private static readonly ConcurrentDictionary<string, DateTime> Writing = new(StringComparer.OrdinalIgnoreCase);

    private readonly Func<string, bool> _isBusy;
    private readonly Func<string, Func<Task>, Task> _runReleased;
    private readonly Action<Action> _post;
    private readonly string _checkedPath;
    /// <summary>
    /// Paths analysed with nothing to write, or unreadable. Compared case-insensitively, guarded by
    /// _gate, and persisted to _checkedPath.
    /// </summary>
    private readonly HashSet<string> _checked;
    private int _libraryNext;
    /// <summary>
    /// Counts new entries since the last save; MarkChecked calls SaveChecked once this reaches 20.
    /// </summary>
    private int _checkedSinceSave;
    private DateTime _restUntil;
    private bool _onPlay;
    private bool _scanLibrary;
    /// <summary>
    /// The token source of the analysis in progress, or null between songs. Switch and Dispose
    /// cancel it under _gate.
    /// </summary>
    private CancellationTokenSource _listening;
    /// <summary>
    /// Lets Switch cancel a running library song when scanning is turned off, while a played song
    /// keeps going.
    /// </summary>
    private bool _listeningToLibrary;
    private int _filled;
    private readonly Thread _thread;
    private readonly object _gate = new object();
    private readonly List<string> _played = new List<string>();
    private List<string> _library = new List<string>();
    /// <summary>
    /// Results waiting to be written. The shown code only touches it inside actions passed to
    /// _post.
    /// </summary>
    private readonly List<Found> _waiting = new List<Found>();
    private readonly AutoResetEvent _wake = new AutoResetEvent(false);
    private readonly CancellationTokenSource _stop = new CancellationTokenSource();

    public TempoKeyFiller(Func<string, bool> isBusy, Func<string, Func<Task>, Task> runReleased, Action<Action> runOnMain)
    {
        _isBusy = isBusy;
        _runReleased = runReleased;
        _post = runOnMain;
        _checkedPath = Path.Combine(AppDataFolder.Path, "tempo-key-checked.txt");
        // The checked set is loaded before the thread starts, so Next never sees it half-filled.
        _checked = LoadChecked(_checkedPath);
        _thread = new Thread(Run) { IsBackground = true, Name = "Tempo and key" };
        try
        {
            // Any exception from setting the priority is ignored, and the thread still starts.
            _thread.Priority = ThreadPriority.Lowest;
        }
        catch (Exception)
        {
        }
        _thread.Start();
    }

    public event EventHandler<TagsSavedEventArgs> Filled;

    public event EventHandler StatusChanged;

    public bool OnPlay
    {
        get { lock (_gate) return _onPlay; }
        set => Switch(value, ScanLibrary);
    }

    public bool ScanLibrary
    {
        get { lock (_gate) return _scanLibrary; }
        set => Switch(OnPlay, value);
    }

    public string Status
    {
        get
        {
            int left;
            bool scanning;
            lock (_gate)
            {
                // For example, 120 library songs with _libraryNext at 20 gives "100 songs left to
                // check in the library."
                left = _library.Count - _libraryNext;
                scanning = _onPlay && _scanLibrary;
            }
            var parts = new List<string>();
            if (_filled > 0)
                parts.Add(_filled == 1 ? "Filled in 1 song." : $"Filled in {_filled:N0} songs.");
            if (scanning)
            {
                parts.Add(left switch
                {
                    0 => "Every song in the library has been checked.",
                    1 => "1 song left to check in the library.",
                    _ => $"{left:N0} songs left to check in the library.",
                });
            }
            return string.Join(" ", parts);
        }
    }

    /// <summary>Whether this filler is writing the file right now, also when asked about its temporary or backup copy.</summary>
    public static bool IsWriting(string path)
    {
        if (Writing.IsEmpty)
            return false;
        // Each matching suffix is stripped in turn, so a temporary or backup copy maps back to the
        // song's own path.
        foreach (var suffix in new[] { TagWriter.TempSuffix, TagWriter.BackupSuffix })
        {
            if (path.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                path = path.Substring(0, path.Length - suffix.Length);
        }
        // An entry only counts until its deadline; once it has passed, the answer is false.
        return Writing.TryGetValue(path, out var until) && DateTime.UtcNow < until;
    }

    /// <summary>A song started playing: it goes to the front of the queue, unless it has already been checked.</summary>
    public void Played(string path)
    {
        WriteWaiting();
        if (!IsCandidate(path))
            return;
        lock (_gate)
        {
            if (!_onPlay || _checked.Contains(path))
                return;
            // Removing first keeps a replayed song in the queue only once, with the most recent
            // play at the front.
            _played.Remove(path);
            _played.Insert(0, path);
        }
        _wake.Set();
    }

    public void SetLibrary(IEnumerable<LibraryItem> items)
    {
        // Keeps songs with a track whose BPM is 0 or key is empty, that are no longer than
        // LongestSong, and that are writable local files.
        var missing = items
            .Where(item => item.Track is { } track
                && (track.Tags.Bpm == 0 || track.Tags.Key.Length == 0)
                && track.Duration <= LongestSong
                && IsCandidate(item.Path))
            .Select(item => item.Path)
            .ToList();
        lock (_gate)
        {
            _library = missing.Where(path => !_checked.Contains(path)).ToList();
            // A new list restarts the scan from its top, and songs already checked drop out.
            _libraryNext = 0;
        }
        _wake.Set();
        StatusChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
        // Cancelling _stop also cancels the linked listening token, and the explicit cancel covers
        // the running song directly. After waiting up to 2 seconds, SaveChecked runs even if the
        // thread has not finished.
        _stop.Cancel();
        lock (_gate)
            _listening?.Cancel();
        _thread.Join(TimeSpan.FromSeconds(2));
        SaveChecked();
    }

    /// <summary>Works out what a song is missing.</summary>
    /// <returns>The tempo and key to write, or null when the song has both, is too long, is a video, or nothing sure was found.</returns>
    public static TagChanges Listen(string path, CancellationToken cancel, int cores = 1)
    {
        bool needsBpm, needsKey;
        // Tags are read first so the costly analysis is skipped when both are present. When
        // Properties is null, the length and video checks are skipped.
        using (var file = TagLib.File.Create(path, TagWriter.TagLibMimeType(path), TagLib.ReadStyle.Average))
        {
            var properties = file.Properties;
            if (properties != null && (properties.Duration > LongestSong || properties.MediaTypes.HasFlag(TagLib.MediaTypes.Video) && properties.VideoWidth > 0))
                return null;
            needsBpm = file.Tag.BeatsPerMinute == 0;
            needsKey = string.IsNullOrWhiteSpace(file.Tag.InitialKey);
        }
        if (!needsBpm && !needsKey)
            return null;

        var analysis = MusicAnalysis.Analyze(LoadMono(path, cancel), cancel, cores);
        var changes = new TagChanges();
        if (needsBpm && analysis.Grid is { } grid)
            changes.Fields[TagField.Bpm] = TagFields.NumberText((uint)Math.Round(grid.Tempo));
        // A key is written only when the analysis marks it as sure.
        if (needsKey && analysis.Key is { } key && key.IsSure)
            changes.Fields[TagField.Key] = key.TagText;
        return changes.IsEmpty ? null : changes;
    }

    private static bool IsCandidate(string path)
    {
        // Excludes anything with "://" in its path, and files that TagWriter can't write or
        // AudioReaderFactory can't open.
        return !path.Contains("://") && TagWriter.CanWrite(path) && AudioReaderFactory.IsSupported(path);
    }

    private void Switch(bool onPlay, bool scanLibrary)
    {
        lock (_gate)
        {
            // An unchanged setting returns early, without waking the thread or raising
            // StatusChanged.
            if (_onPlay == onPlay && _scanLibrary == scanLibrary)
                return;
            _onPlay = onPlay;
            _scanLibrary = scanLibrary;
            if (!onPlay)
            {
                _played.Clear();
                _listening?.Cancel();
            }
            else if (!scanLibrary && _listeningToLibrary)
            {
                _listening?.Cancel();
            }
        }
        _wake.Set();
        StatusChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Run()
    {
        var handles = new WaitHandle[] { _wake, _stop.Token.WaitHandle };
        while (!_stop.IsCancellationRequested)
        {
            var next = Next(out var fromLibrary, out var wait);
            if (next == null)
            {
                WaitHandle.WaitAny(handles, wait);
                continue;
            }

            // Linked to _stop so that Dispose stops it too, while Switch can still cancel just
            // this song.
            var listening = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
            lock (_gate)
            {
                _listening = listening;
                _listeningToLibrary = fromLibrary;
            }
            var clock = Stopwatch.StartNew();
            // Only cancellation clears this. Any other exception leaves changes null, so the song
            // is marked checked below.
            var finished = true;
            TagChanges changes = null;
            try
            {
                changes = Listen(next, listening.Token, 1);
            }
            catch (OperationCanceledException)
            {
                finished = false;
            }
            catch (Exception)
            {
                // A song that can't be read counts as checked, so it isn't tried again and again.
            }
            finally
            {
                // Cleared under the lock before disposing, so Switch and Dispose never cancel a
                // disposed source.
                lock (_gate)
                    _listening = null;
                listening.Dispose();
            }

            if (fromLibrary)
            {
                lock (_gate)
                {
                    // The rest is three times the analysis time, with a floor of 1 second: 4
                    // seconds of work means 12 seconds of rest, and 0.2 seconds means 1 second.
                    _restUntil = DateTime.UtcNow + TimeSpan.FromTicks(Math.Max(ShortestRest.Ticks, (long)(clock.Elapsed.Ticks * RestFactor)));
                    // A cancelled library song is stepped back so it is tried again, but only if
                    // it is still the last one taken, in case SetLibrary replaced the list
                    // meanwhile.
                    if (!finished && _libraryNext > 0 && _library[_libraryNext - 1] == next)
                        _libraryNext--;
                }
            }

            // A cancelled song is neither marked checked nor queued. A played song was already
            // taken off _played, so it only returns when it is played again.
            if (!finished)
                continue;
            if (changes == null)
            {
                MarkChecked(next);
            }
            else
            {
                // On the main thread, an earlier result for the same path is replaced unless it is
                // already being saved.
                _post(() =>
                {
                    _waiting.RemoveAll(found => found.Path == next && !found.Saving);
                    _waiting.Add(new Found(next, changes));
                    WriteWaiting();
                });
            }
            _post(() => StatusChanged?.Invoke(this, EventArgs.Empty));
        }
        SaveChecked();
    }

    /// <summary>The next song to listen to: played songs first, then the library, resting between library songs.</summary>
    private string Next(out bool fromLibrary, out TimeSpan wait)
    {
        lock (_gate)
        {
            fromLibrary = false;
            wait = Timeout.InfiniteTimeSpan;
            // With OnPlay off nothing is picked, and the wait stays infinite until _wake or _stop
            // is signalled.
            if (!_onPlay)
                return null;
            while (_played.Count > 0)
            {
                var played = _played[0];
                _played.RemoveAt(0);
                if (!_checked.Contains(played))
                    return played;
            }
            if (!_scanLibrary)
                return null;
            var now = DateTime.UtcNow;
            // The rest applies only to library songs. The remaining time becomes the wait, so
            // WaitAny in Run wakes up on time.
            if (now < _restUntil)
            {
                wait = _restUntil - now;
                return null;
            }
            while (_libraryNext < _library.Count)
            {
                // The index also moves past songs checked since the list was built.
                var candidate = _library[_libraryNext++];
                if (!_checked.Contains(candidate))
                {
                    fromLibrary = true;
                    return candidate;
                }
            }
            return null;
        }
    }

    private void MarkChecked(string path)
    {
        bool save;
        lock (_gate)
            save = _checked.Add(path) && ++_checkedSinceSave >= 20;
        if (save)
            SaveChecked();
    }

    private static HashSet<string> LoadChecked(string path)
    {
        try
        {
            if (File.Exists(path))
                return new HashSet<string>(File.ReadLines(path).Where(line => line.Length > 0), StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
        return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>The whole song mixed down to one channel, cut off a little past the longest song listened to.</summary>
    private static AudioBuffer LoadMono(string path, CancellationToken cancel)
    {
        using var reader = AudioReaderFactory.Open(path);
        var samples = reader.ToSampleProvider();
        int channels = samples.WaveFormat.Channels;
        // The frame count is estimated from byte length divided by BlockAlign, or 0 when
        // BlockAlign is unknown.
        long frames = reader.WaveFormat.BlockAlign > 0 ? reader.Length / reader.WaveFormat.BlockAlign : 0;
        int rate = samples.WaveFormat.SampleRate;
        // At 44100 Hz this is 1210 × 44100 = 53,361,000 frames.
        long most = (long)(LongestSong.TotalSeconds + 10) * rate;
        // Starts at the estimate plus one second of slack, at least one second and at most the
        // cap.
        var mono = new float[(int)Math.Clamp(frames + rate, rate, most)];
        var chunk = new float[16384 * channels];
        int count = 0;
        while (true)
        {
            cancel.ThrowIfCancellationRequested();
            // Read returns interleaved samples; dividing by the channel count gives frames.
            int read = samples.Read(chunk, 0, chunk.Length) / channels;
            if (read == 0)
                break;
            if (count + read > mono.Length)
            {
                if (mono.Length >= most)
                    break;
                // Grows by half, or enough for this chunk, but never past the cap. Once at the
                // cap, reading stops and the rest of the song is cut off.
                Array.Resize(ref mono, (int)Math.Min(most, Math.Max(count + read, mono.Length * 3L / 2)));
                read = Math.Min(read, mono.Length - count);
            }
            for (int frame = 0; frame < read; frame++)
            {
                float sum = 0;
                for (int channel = 0; channel < channels; channel++)
                    sum += chunk[frame * channels + channel];
                // Each mono frame is the average of its channels.
                mono[count + frame] = sum / channels;
            }
            count += read;
        }
        // Trimmed to the frames actually read.
        Array.Resize(ref mono, count);
        return new AudioBuffer(new[] { mono }, rate);
    }

    /// <summary>
    /// A pending result. Saving stops the RemoveAll in Run from dropping an entry that is being
    /// written.
    /// </summary>
    private sealed class Found
    {
        public Found(string path, TagChanges changes)
        {
            Path = path;
            Changes = changes;
        }

        public string Path { get; }

        public TagChanges Changes { get; }

        public bool Saving { get; set; }

        public int Tries { get; set; }
    }
}
