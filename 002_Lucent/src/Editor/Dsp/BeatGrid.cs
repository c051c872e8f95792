using Lucent.Audio;

namespace Lucent.Editor.Dsp;

/// <summary>The beats a piece of music keeps to, and the bars they make.
///
/// <para>Loops are built from this grid instead of from raw frames or seconds, so every
/// operation that touches one keeps it on a whole number of bars or beats: you double a
/// chorus by saying how many bars, and the loop starts on a downbeat every time.
/// <see cref="BeatPosition"/> reads a frame as how many beats into the music it falls, and
/// <see cref="FrameAt"/> reads a beat count back as a frame.</para>
/// </summary>
public sealed class BeatGrid
{
    public const int BeatsPerBar = 4;

    private readonly double[] _beats;
    private readonly int _firstDownbeat;

    /// <summary>
    /// Within how many seconds a detected beat may sit from the fitted grid; not read by the code
    /// shown here.
    /// </summary>
    private const double SteadySeconds = 0.012;
    /// <summary>
    /// How far, in seconds, a transient may lie from a beat and still count towards the grid's
    /// shift.
    /// </summary>
    private const double AlignSeconds = 0.035;

    private BeatGrid(double[] beats, int firstDownbeat, int sampleRate, double tempo, bool steady)
    {
        _beats = beats;
        _firstDownbeat = firstDownbeat;
        SampleRate = sampleRate;
        Tempo = tempo;
        IsSteady = steady;
    }

    public int SampleRate { get; }

    /// Beats per minute.
    public double Tempo { get; }

    /// True when the beats were fitted to a steady tempo and so are evenly spaced; otherwise
    /// they are where they were detected.
    public bool IsSteady { get; }

    /// Where each beat falls.
    public IReadOnlyList<double> Beats => _beats;

    /// The tempo as text — "128 BPM", or "127.2 BPM" when the music is not on a round number.
    public string TempoText => FormatTempo(Tempo);

    /// Spacing at the grid's tempo, used before the first beat and after the last.
    public double SamplesPerBeat => 60.0 * SampleRate / Tempo;

    public static string FormatTempo(double bpm)
    {
        double rounded = Math.Round(bpm);
        return Math.Abs(bpm - rounded) < 0.05
            ? rounded.ToString("0", System.Globalization.CultureInfo.CurrentCulture) + " BPM"
            : bpm.ToString("0.0", System.Globalization.CultureInfo.CurrentCulture) + " BPM";
    }

    /// Whether a beat is where a bar begins.
    public bool IsDownbeat(int index) => Mod(index - _firstDownbeat, BeatsPerBar) == 0;

    /// The bar a beat belongs to, counted from one.
    public int BarOf(int index) => (int)Math.Floor((index - _firstDownbeat) / (double)BeatsPerBar) + 1;

    /// <summary>The position of a frame measured in beats: an integer means the frame is on a beat.
    /// Before the first beat it runs below zero at the same rate, after the last it keeps
    /// counting, so material outside the analysed part still has a place.
    /// </summary>
    public double BeatPosition(double frame)
    {
        // A single beat has no neighbour to take a spacing from, so both sides use the grid's
        // tempo.
        if (_beats.Length == 1) return (frame - _beats[0]) / SamplesPerBeat;
        if (frame <= _beats[0]) return (frame - _beats[0]) / SamplesPerBeat;
        if (frame >= _beats[^1]) return (_beats.Length - 1) + (frame - _beats[^1]) / SamplesPerBeat;

        // Search gives the first beat after the frame; with the two end cases handled above it
        // lies in 1..Length-1, so after - 1 is a valid index.
        int after = Search(frame);
        double before = _beats[after - 1];
        double span = _beats[after] - before;
        // The fraction is linear within each detected gap, so a frame two thirds of the way from
        // beat 5 to beat 6 reads as 5.667 however wide that gap is.
        return (after - 1) + (frame - before) / span;
    }

    /// The frame a position in beats falls on. Whole positions are beats; half a position is
    /// the half way point between two of them, whatever their spacing.
    public double FrameAt(double position)
    {
        // Positions below zero extend backwards at the tempo spacing, mirroring BeatPosition, so a
        // frame and its beat position convert back and forth.
        if (position <= 0 || _beats.Length == 1) return _beats[0] + position * SamplesPerBeat;
        if (position >= _beats.Length - 1) return _beats[^1] + (position - (_beats.Length - 1)) * SamplesPerBeat;

        int whole = (int)Math.Floor(position);
        return _beats[whole] + (position - whole) * (_beats[whole + 1] - _beats[whole]);
    }

    /// The frame nearest a position, snapped to a whole number of beats. A larger division
    /// snaps to that fraction of a beat instead.
    public int Nearest(int frame, int division = 1)
    {
        // With division 4, a position of 7.3 snaps to 7.25, a sixteenth on a four-beat bar.
        double snapped = Math.Round(BeatPosition(frame) * division) / division;
        return (int)Math.Round(FrameAt(snapped));
    }

    /// The length of a span in beats.
    public MusicalLength Measure(FrameRange range)
    {
        return new MusicalLength(BeatPosition(range.End) - BeatPosition(range.Start));
    }

    /// <summary>The whole-bar span from a frame's own bar: whichever bar the frame is in (rounded, so a
    /// frame shortly before a downbeat names the bar that starts there), measured forward from
    /// that downbeat.
    ///
    /// <para>A bar that would start before the file does is passed over for the next one.
    /// Null when the span does not fit in the file.</para>
    /// </summary>
    public FrameRange? BarsAt(int frame, int bars, int totalFrames)
    {
        // Adding half a beat before flooring makes a frame from half a beat ahead of a downbeat
        // onwards name that downbeat's bar; with the first downbeat at beat 1, position 8.6 gives
        // (8.6 + 0.5 - 1) / 4 = 2.025, so bar index 2 starting at beat 9.
        double atBar = Math.Floor((BeatPosition(frame) + 0.5 - _firstDownbeat) / BeatsPerBar);
        double from = _firstDownbeat + atBar * BeatsPerBar;
        while (FrameAt(from) < -0.5) from += BeatsPerBar;

        return Range(from, from + bars * BeatsPerBar, totalFrames);
    }

    /// The loop moved by its own length in the given direction. Null when that range is outside the file.
    public FrameRange? Move(FrameRange loop, int direction, int totalFrames)
    {
        // Ends are rounded to a quarter beat so small drift in the stored frames does not nudge
        // the moved loop off the grid.
        double start = Math.Round(BeatPosition(loop.Start) * 4) / 4;
        double end = Math.Round(BeatPosition(loop.End) * 4) / 4;
        // A loop shorter than a beat still moves by one whole beat.
        double length = Math.Max(1, end - start);
        double from = start + Math.Sign(direction) * length;

        // The caller gets null rather than a loop clipped at the file's start.
        return FrameAt(from) < -0.5 ? null : Range(from, from + length, totalFrames);
    }

    /// The same start with the length changed. Null when the new length is under a beat or runs
    /// past the end of the file.
    public FrameRange? Resize(FrameRange loop, double factor, int totalFrames)
    {
        double start = Math.Round(BeatPosition(loop.Start) * 4) / 4;
        // The new length is rounded to whole beats: an 8-beat loop with factor 0.5 becomes 4, with
        // factor 1.5 becomes 12.
        double length = Math.Round((BeatPosition(loop.End) - start) * factor);
        return length < 1 ? null : Range(start, start + length, totalFrames);
    }

    private FrameRange? Range(double fromBeat, double toBeat, int totalFrames)
    {
        int start = (int)Math.Round(FrameAt(fromBeat));
        int end = (int)Math.Round(FrameAt(toBeat));
        // An empty or reversed range, or one reaching outside 0..totalFrames, yields null instead
        // of a trimmed one.
        return start >= 0 && end <= totalFrames && end > start ? new FrameRange(start, end - start) : null;
    }

    /// Every downbeat the grid covers.
    public IEnumerable<int> Downbeats()
    {
        // Beat indexes, not frames; the first downbeat may be beat 0 to 3.
        for (int b = _firstDownbeat; b < _beats.Length; b += BeatsPerBar)
            yield return b;
    }

    /// Work out where a piece of audio keeps its beat. Null when no pulse comes through — a
    /// drone, a loose instrumental, a pad.
    public static BeatGrid? Analyze(AudioBuffer audio, CancellationToken cancel = default)
    {
        int rate = audio.SampleRate;
        var (full, low, hop) = BeatMap.MeasureEnergy(audio.Channels, rate);
        cancel.ThrowIfCancellationRequested();

        var found = BeatMap.FindBeats(full, low, cancel);
        if (found is null) return null;
        var (slices, firstDownbeat, period) = found.Value;

        // Prefer a steady metronome when most of the detected slices sit on one; otherwise the
        // detected slices are kept where they are.
        double[] raw;
        int firstUsedDownbeat;
        var fit = FitSteady(full, low, slices, period);
        cancel.ThrowIfCancellationRequested();
        // Transients are taken here so both the fitted and detected beats are shifted by the same
        // hits below.
        var hits = Transients.Analyze(audio).At(70);
        if (fit is { } grid) {
            // Fitted positions are in analysis hops; multiplying by hop turns them into audio
            // frames.
            raw = Enumerable.Range(0, grid.count).Select(i => (grid.start + i * grid.period) * hop).ToArray();
            firstUsedDownbeat = grid.firstDownbeat;
        } else {
            raw = slices.Select(slice => (double)slice * hop).ToArray();
            firstUsedDownbeat = firstDownbeat;
        }

        // Shift the whole grid by the median distance to the nearest transients, so the beats
        // land where the hits were played.
        double reach = AlignSeconds * rate;
        // One shift for the whole grid keeps the spacing the fit chose; only the phase moves.
        double offset = Offset(raw, hits, reach);
        for (int i = 0; i < raw.Length; i++) raw[i] += offset;

        // A shifted metronome can put its first beats before the file; drop them and keep
        // counting bars from the same downbeat.
        if (fit is not null)
            while (raw.Length > 1 && raw[0] < 0) {
                raw = raw[1..];
                // Dropping a beat from the front moves every index down by one, so the downbeat
                // index steps back one, wrapping 0 to 3, to stay on the same beats.
                firstUsedDownbeat = Mod(firstUsedDownbeat - 1, BeatsPerBar);
            }

        // The tempo comes from the fitted period, or from the average spacing of the detected beats.
        double beatPeriod = fit is not null
            ? fit.Value.period * hop
            : (raw[^1] - raw[0]) / Math.Max(1, raw.Length - 1);
        double tempo = 60.0 * rate / beatPeriod;

        return new BeatGrid(raw, firstUsedDownbeat, rate, tempo, fit is not null);
    }

    /// The grid a constant tempo lays down over material of this length, for when the tempo
    /// is known rather than detected.
    public static BeatGrid Steady(double tempo, double firstBeat, int frames, int sampleRate, int firstDownbeat = 0)
    {
        double perBeat = 60.0 * sampleRate / tempo;
        // Counts every beat that falls before the last frame; at least one beat is kept even when
        // firstBeat lies past the end.
        int count = Math.Max(1, (int)Math.Floor((frames - 1 - firstBeat) / perBeat) + 1);
        var beats = Enumerable.Range(0, count).Select(i => firstBeat + i * perBeat).ToArray();
        // Any downbeat index is folded into 0..3, so -1 becomes 3.
        return new BeatGrid(beats, Mod(firstDownbeat, BeatsPerBar), sampleRate, tempo, steady: true);
    }

    /// An exact pulse when the music keeps one. The period and phase are fitted to the onsets,
    /// seeded from the median gap between the detected slices, and accepted only when at least
    /// half of those slices sit close to the fitted grid.
    internal static (double start, double period, int count, int firstDownbeat)? FitSteady(
        float[] full, float[] low, List<int> slices, double period)
    {
        double[] onsets = BeatMap.Onsets(full);
        double known = MedianGap(slices);
        // The median gap between slices is preferred as a seed; the period passed in is used only
        // when fewer than two slices give no gap.
        var locked = FitGrid(onsets, known > 0 ? known : period);

        double tolerance = 3.0; // frames — how far a place may sit from the fitted grid
        // Wrap folds each slice to its distance from the nearest fitted beat, so a whole number of
        // periods away still counts as agreeing.
        int agree = slices.Count(slice => Math.Abs(Wrap(slice - locked.offset, locked.period)) <= tolerance);
        // With integer division, 7 slices need 3 in agreement.
        if (agree < slices.Count / 2) return null;

        double start = Wrap(locked.offset, locked.period);
        // Wrap can return up to half a period below zero; adding a period puts the first beat
        // inside the signal.
        start = start < 0 ? start + locked.period : start;
        int count = Math.Max(1, (int)Math.Floor((full.Length - 1 - start) / locked.period) + 1);

        // Downbeat placement, on the low band's kicks: the one of every four beats where they
        // are strongest on average.
        double[] kicks = BeatMap.Onsets(low);
        int downbeat = Enumerable.Range(0, BeatsPerBar)
            .Select(offset => (offset, Enumerable.Range(0, count).Where(i => i % BeatsPerBar == offset)
                                                          .Select(i => BeatMap.Peak(kicks, (int)Math.Round(start + i * locked.period)))
                                                          .DefaultIfEmpty().Average()))
            .MaxBy(choice => choice.Item2).offset;
        return (start, locked.period, count, downbeat);
    }

    private static (double period, double offset) FitGrid(double[] onsets, double guess)
    {
        double Search(double from, double to, double step)
        {
            double best = from, score = double.MinValue;
            for (double p = from; p <= to; p += step)
            {
                double candidate = Period(onsets, p).score;
                if (candidate > score) { score = candidate; best = p; }
            }
            return best;
        }
        // A coarse scan over ±2% of the guess, then a fine scan of ±0.004 around the winner at a
        // tenth of the step.
        double period = Search(guess * 0.98, guess * 1.02, 0.002);
        period = Search(period - 0.004, period + 0.004, 0.0002);
        var (_, offset) = Period(onsets, period);
        return (period, offset);
    }

    private static double MedianGap(List<int> slices)
    {
        var gaps = slices.Zip(slices.Skip(1), (a, b) => (double)(b - a)).OrderBy(gap => gap).ToList();
        // The upper median for an even count; zero marks that there is no gap.
        return gaps.Count == 0 ? 0 : gaps[gaps.Count / 2];
    }

    /// The folded correlation and where its strongest beat falls, in frames.
    private static (double score, double offset) Period(double[] onsets, double period)
    {
        // The onsets are folded onto one period, in bins of a quarter frame or finer.
        int tiles = Math.Max(8, (int)(period * 4));
        var tile = new double[tiles];

        // Indexed through the onset's own phase within the period.
        for (int i = 0; i < onsets.Length; i++)
        {
            double beats = i / period;
            // The modulo guards against a phase of exactly 1.0 after rounding, which would index
            // past the last bin.
            tile[(int)((beats - Math.Floor(beats)) * tiles) % tiles] += onsets[i];
        }

        (double score, double offset) best = (double.MinValue, 0);
        for (int t = 0; t < tiles; t++)
        {
            // Each bin counts with half of each neighbour, so a peak split across two bins
            // still scores as one.
            double centre = tile[t] + 0.5 * (tile[(t + 1) % tiles] + tile[(t + tiles - 1) % tiles]);
            // The offset is the centre of the winning bin, converted back to hops.
            if (centre > best.score) best = (centre, (t + 0.5) / tiles * period);
        }
        return best;
    }

    /// <summary>
    /// Result lies within half a period of zero: Wrap(25, 10) is -5 or 5 depending on rounding,
    /// Wrap(23, 10) is 3.
    /// </summary>
    private static double Wrap(double offset, double period) => offset - Math.Round(offset / period) * period;

    /// How far the hits lie from the beats nearest them: the median of the distances within
    /// reach, or zero when too few are.
    private static double Offset(double[] beats, IReadOnlyList<int> hits, double reach)
    {
        if (hits.Count == 0) return 0;

        // The hit nearest each beat, found with an index that walks forward with the beats.
        var distances = new List<double>();
        int near = 0;
        foreach (double beat in beats)
        {
            while (near + 1 < hits.Count && hits[near + 1] <= beat) near++;
            double nearer = hits[near];
            if (near + 1 < hits.Count && Math.Abs(hits[near + 1] - beat) < Math.Abs(nearer - beat))
                nearer = hits[near + 1];

            if (Math.Abs(nearer - beat) <= reach) distances.Add(nearer - beat);
        }

        // Too few matches would make the median noise, so the grid is left unshifted: at least 8,
        // or a quarter of the beats on long tracks.
        if (distances.Count < Math.Max(8, beats.Length / 4)) return 0;
        distances.Sort();
        return distances[distances.Count / 2];
    }

    /// The first beat strictly after a frame.
    private int Search(double frame)
    {
        int low = 0, high = _beats.Length;
        while (low < high)
        {
            int mid = (low + high) / 2;
            // Using <= makes a frame exactly on a beat return the beat after it.
            if (_beats[mid] <= frame) low = mid + 1;
            else high = mid;
        }
        return low;
    }

    /// <summary>
    /// Unlike %, this stays in 0..by-1 for negative values: Mod(-1, 4) is 3.
    /// </summary>
    private static int Mod(int value, int by) => ((value % by) + by) % by;
}
