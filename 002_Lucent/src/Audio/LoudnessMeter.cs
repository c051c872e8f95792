using System;
using System.Runtime.InteropServices;

namespace Lucent.Audio;
/// <summary>
/// Measures how loud a song is as EBU R 128 asks, for levelling out the difference between songs
/// mastered at different volumes. It reads the momentary loudness (400 ms) and the short-term
/// loudness (3 s), the gated integrated level, the loudness range and the true peak. It follows
/// the format's own test tones: a 1 kHz sine at -23 dBFS reads -23 LUFS.
/// </summary>
public sealed class LoudnessMeter
{
    /// <summary>
    /// Levels at or below -70 LUFS never enter a histogram; the integrated gate sits 10 LU under
    /// the mean of what passed, the range's gate 20 LU under.
    /// </summary>
    private const double AbsoluteGate = -70.0, IntegratedRelativeGate = -10.0;
    private const double RangeRelativeGate = -20.0, HistogramTop = 10.0;
    // The histogram's steps of 0.1 LU from the absolute gate up, 80 LU in all.
    private const int HistogramSteps = 800;
    // The momentary averages four 100 ms pieces, the short-term thirty. Power is additive since
    // the pieces are weighted before they're summed.
    private const int MomentaryPieces = 4, ShortTermPieces = 30;
    /// <summary>
    /// One lock guards every field below, since Write, Read and Restart may come from different
    /// threads.
    /// </summary>
    private readonly object _lock = new();
    private int _listeners;
    // The level never needed all the song at once: each 100 ms of it reduces to a mean power, the
    // way EBU 3341 calls a momentary and a short-term the mean power of the pieces in its window.
    // Only thirty pieces are kept here while the gates read running histograms, so the memory
    // stays the same however long the song.
    private readonly double[] _pieces = new double[ShortTermPieces];
    /// <summary>
    /// _newestPiece starts at -1 so the first EndPiece lands in slot 0; _piecesFilled stops at
    /// thirty, the ring's size.
    /// </summary>
    private int _piecesFilled, _newestPiece = -1;
    private double _pieceSum;
    private int _pieceLength, _pieceSamples;
    /// <summary>
    /// Step i covers -70 + i/10 LUFS up to 0.1 LU more. A block's count and its summed power share
    /// a step, so a gate can average power over whole steps without keeping the blocks.
    /// </summary>
    private readonly long[] _blockCounts = new long[HistogramSteps], _shortCounts = new long[HistogramSteps];
    private readonly double[] _blockPower = new double[HistogramSteps], _shortPower = new double[HistogramSteps];
    private Biquad _shelf, _highPass;
    // Each channel's shelf and the high-pass after it, two delays each, four a channel.
    private readonly double[] _state = new double[8];
    // The true peak is the highest the signal itself may have risen to between its samples, read
    // by oversampling: the polyphase filter's line at each phase between two samples, twelve taps
    // a phase.
    private const int TapsPerPhase = 12, HistoryLength = TapsPerPhase;
    /// <summary>
    /// Empty until the first Design, which is how Restart knows the filters still need designing
    /// even when the rate matches.
    /// </summary>
    private float[][] _phases = [];
    /// <summary>
    /// Each channel's history is stored twice in a row, so the twelve samples ending at any ring
    /// position read as one unbroken run with no wrapping.
    /// </summary>
    private readonly float[] _history = new float[HistoryLength * 4];
    private int _historyAt;
    private float _truePeak;

    public LoudnessMeter(int sampleRate = 44100) => Restart(sampleRate);

    /// <summary>The rate the weighting was designed for, songs' own.</summary>
    public int SampleRate { get; private set; }

    /// <summary>Whether anything's measuring, the meter doing nothing while nothing asks.</summary>
    public bool IsListening => Volatile.Read(ref _listeners) > 0;

    /// <summary>
    /// Begins measuring, the history cleared when the first listener arrives. Balanced with
    /// <see cref="StopListening"/>.
    /// </summary>
    public void Listen()
    {
        // Only the first listener clears the history; later ones join a measurement already
        // running.
        if (Interlocked.Increment(ref _listeners) == 1) Restart();
    }

    /// <summary>Stops once everything asking for it has stopped.</summary>
    public void StopListening()
    {
        // An unbalanced StopListening would push the count below zero, and it is put back to zero
        // so the next Listen still restarts.
        if (Interlocked.Decrement(ref _listeners) < 0) Interlocked.Exchange(ref _listeners, 0);
    }

    /// <summary>
    /// Clears the history and the filters' state, a song never counting into the gate another
    /// measured.
    /// </summary>
    public void Restart() => Restart(SampleRate);

    /// <summary>
    /// Clears the history, as <see cref="Restart()"/>, and measures songs at that rate from now,
    /// its filters redesigned when the rate changes, 8 kHz being the least it takes.
    /// </summary>
    public void Restart(int sampleRate)
    {
        lock (_lock)
        {
            if (sampleRate != SampleRate || _phases.Length == 0)
            {
                // Rates under 8 kHz are measured as 8 kHz, so the filters and the 100 ms piece
                // length are designed for that.
                SampleRate = Math.Max(8000, sampleRate);
                Design(SampleRate);
            }
            Array.Clear(_pieces);
            _piecesFilled = 0;
            _newestPiece = -1;
            _pieceSum = 0;
            _pieceSamples = 0;
            Array.Clear(_blockCounts);
            Array.Clear(_blockPower);
            Array.Clear(_shortCounts);
            Array.Clear(_shortPower);
            Array.Clear(_state);
            Array.Clear(_history);
            _historyAt = 0;
            _truePeak = 0;
        }
    }

    /// <summary>Every sample that comes.</summary>
    public void Write(ReadOnlySpan<float> left, ReadOnlySpan<float> right)
    {
        lock (_lock)
            // The weighting filters carry across calls, each one a slice of a continuous signal.
            for (var i = 0; i < left.Length; i++)
            {
                // The left channel's filter state sits in slots 0 to 3, the right's in 4 to 7.
                var weightedLeft = Weigh(left[i], 0, _state, _shelf, _highPass);
                var weightedRight = Weigh(right[i], 4, _state, _shelf, _highPass);
                _pieceSum += weightedLeft * weightedLeft + weightedRight * weightedRight;
                // A piece is exactly _pieceLength samples, whatever the size of the slices
                // written, so windows line up across calls.
                if (++_pieceSamples == _pieceLength) EndPiece();
                PeakOf(left[i], right[i]);
            }
    }

    /// <summary>
    /// The momentary, short-term and integrated loudness and range, the loudness minus infinity
    /// until 400 ms have been written, the short-term averaging what there is of its 3 s until
    /// then, and the song's true peak in dBTP alongside.
    /// </summary>
    public LoudnessReading Read()
    {
        lock (_lock)
        return new(
            _piecesFilled >= MomentaryPieces ? Lufs(Mean(MomentaryPieces)) : double.NegativeInfinity,
            _piecesFilled >= MomentaryPieces ? Lufs(Mean(Math.Min(_piecesFilled, ShortTermPieces))) : double.NegativeInfinity,
            Integrated(),
            Range(),
            _truePeak > 0 ? 20 * Math.Log10(_truePeak) : double.NegativeInfinity);
    }

    /// <summary>Mean power as loudness, silence measuring minus infinity.</summary>
    private static double Lufs(double power) => power > 0 ? -0.691 + 10 * Math.Log10(power) : double.NegativeInfinity;
    private static double PowerOf(double lufs) => Math.Pow(10, (lufs + 0.691) / 10);

    /// <summary>The mean power of the last <paramref name="count"/> pieces.</summary>
    private double Mean(int count)
    {
        var sum = 0.0;
        // Adding ShortTermPieces before the modulo keeps the index from going negative as it steps
        // back past slot 0.
        for (var i = 0; i < count; i++) sum += _pieces[(_newestPiece - i + ShortTermPieces) % ShortTermPieces];
        return sum / count;
    }

    /// <summary>Turns the piece just measured into its mean power and gathers the windows ending with it.</summary>
    private void EndPiece()
    {
        _newestPiece = (_newestPiece + 1) % ShortTermPieces;
        _pieces[_newestPiece] = _pieceSum / _pieceLength;
        _piecesFilled = Math.Min(_piecesFilled + 1, ShortTermPieces);
        _pieceSum = 0;
        _pieceSamples = 0;
        // Every 100 ms adds a window, so momentary blocks overlap by 75% and short-term ones by
        // about 97%, as the standard's gating asks.
        if (_piecesFilled >= MomentaryPieces) Gather(_blockCounts, _blockPower, Mean(MomentaryPieces));
        if (_piecesFilled >= ShortTermPieces) Gather(_shortCounts, _shortPower, Mean(ShortTermPieces));
    }

    /// <summary>Counts a window into the histogram, silence (-70 or below) leaving it out.</summary>
    private static void Gather(long[] counts, double[] power, double blockPower)
    {
        var lufs = Lufs(blockPower);
        if (lufs <= AbsoluteGate) return;
        // Anything louder than +10 LUFS falls into the top step and is not dropped. For example
        // -23 LUFS gives (47 × 10) = step 470.
        var step = Math.Min(HistogramSteps - 1, (int)((lufs - AbsoluteGate) * HistogramTop));
        counts[step]++;
        power[step] += blockPower;
    }

    /// <summary>The histogram step a level falls in, 0.1 LU apiece from -70 LUFS up.</summary>
    private static int StepOf(double lufs)
        => Math.Clamp((int)Math.Floor((lufs - AbsoluteGate) * HistogramTop), 0, HistogramSteps);

    /// <summary>
    /// EBU R 128's integrated level: the windows above the absolute gate whose own level is within
    /// 10 LU of what those average, their power averaged. Minus infinity when nothing's been
    /// measured.
    /// </summary>
    private double Integrated()
    {
        var (count, power) = Sum(_blockCounts, _blockPower, 0);
        if (count == 0) return double.NegativeInfinity;
        // The relative gate is taken from the power mean of the blocks, not the mean of their
        // LUFS. Blocks averaging -20 LUFS put it at -30.
        var threshold = Lufs(power / count) + IntegratedRelativeGate;
        (count, power) = Sum(_blockCounts, _blockPower, StepOf(threshold));
        return count > 0 ? Lufs(power / count) : double.NegativeInfinity;
    }

    /// <summary>
    /// EBU 3342's loudness range: the short-term windows above minus 70 LUFS, those within 20 LU
    /// of what they average, the span between 10% and 95% of what's left. Zero until there are
    /// two windows, a range is a spread.
    /// </summary>
    private double Range()
    {
        var (count, power) = Sum(_shortCounts, _shortPower, 0);
        if (count == 0) return 0;
        var first = StepOf(Lufs(power / count) + RangeRelativeGate);
        double Percentile(double share)
        {
            // This is the rank within the gated windows, counted from the lowest; with 11 windows,
            // 10% is rank 1 and 95% is rank 10.
            var wanted = (long)Math.Round((count - 1) * share);
            long above = 0;
            for (var i = first; i < HistogramSteps; i++)
            {
                above += _shortCounts[i];
                // Each level is reported at the middle of its 0.1 LU step.
                if (above > wanted) return AbsoluteGate + (i + 0.5) / HistogramTop;
            }
            return HistogramTop;
        }
        (count, _) = Sum(_shortCounts, _shortPower, first);
        return count == 0 ? 0 : Math.Max(0, Percentile(0.95) - Percentile(0.10));
    }

    /// <summary>The count and total power of every window from this step up.</summary>
    private static (long Count, double Power) Sum(long[] counts, double[] power, int from)
    {
        long count = 0;
        var total = 0.0;
        for (var i = from; i < HistogramSteps; i++)
        {
            count += counts[i];
            total += power[i];
        }
        return (count, total);
    }

    /// <summary>
    /// The K-weighting's two filters at a rate, the high shelf near 1.7 kHz and the high-pass near
    /// 38 Hz, put there by the bilinear transform. The editor's meters weigh with them too.
    /// </summary>
    internal static (Biquad Shelf, Biquad HighPass) KWeights(int sampleRate)
    {
        // The shelf above about 1.7 kHz, its lift about 4 dB.
        double k = Math.Tan(Math.PI * 1681.974450955533 / sampleRate), q = 0.7071752369554196;
        var g = Math.Pow(10, 0.19999219269866736);
        var root = Math.Pow(g, 0.4996667741545416);
        var det = 1 + k / q + k * k;
        Biquad shelf = new()
        {
            B0 = (g + root * k / q + k * k) / det, B1 = 2 * (k * k - g) / det, B2 = (g - root * k / q + k * k) / det,
            A1 = 2 * (k * k - 1) / det, A2 = (1 - k / q + k * k) / det,
        };
        // The 38 Hz high-pass of the measurement.
        k = Math.Tan(Math.PI * 38.13547087602444 / sampleRate);
        q = 0.5003270373238773;
        det = 1 + k / q + k * k;
        Biquad highPass = new()
        {
            B0 = 1, B1 = -2, B2 = 1, A1 = 2 * (k * k - 1) / det, A2 = (1 - k / q + k * k) / det,
        };
        return (shelf, highPass);
    }

    /// <summary>
    /// Designs the two filters for a song's rate: the K-weighting's high shelf near 1.7 kHz and
    /// high-pass near 38 Hz, put at that rate by the bilinear transform, and the true peak's
    /// oversampling filter.
    /// </summary>
    private void Design(int sampleRate)
    {
        (_shelf, _highPass) = KWeights(sampleRate);
        // A piece is a tenth of a second: 4410 samples at 44.1 kHz.
        _pieceLength = Math.Max(1, sampleRate / 10);
        // The true peak's oversampling: four phases below 96 kHz, two below 192 kHz, none past
        // that, each phase twelve taps of a Blackman-windowed sinc.
        var phases = sampleRate < 96000 ? 4 : sampleRate < 192000 ? 2 : 1;
        var fir = TapsPerPhase * phases;
        var center = (fir - 1) / 2.0;
        _phases = new float[phases][];
        for (var phase = 0; phase < phases; phase++)
        {
            var taps = new float[TapsPerPhase];
            double gain = 0;
            for (var n = 0; n < TapsPerPhase; n++)
            {
                var at = n * phases + phase;
                var position = (at - center) / phases;
                var sinc = Math.Abs(position) < 1e-9 ? 1.0 : Math.Sin(Math.PI * position) / (Math.PI * position);
                var window = 0.42 - 0.5 * Math.Cos(2 * Math.PI * (at + 0.5) / fir)
                    + 0.08 * Math.Cos(4 * Math.PI * (at + 0.5) / fir);
                taps[n] = (float)(sinc * window);
                gain += sinc * window;
            }
            // Unity gain at every phase, so a steady level passes through unchanged.
            for (var n = 0; n < TapsPerPhase; n++) taps[n] = (float)(taps[n] / gain);
            _phases[phase] = taps;
        }
    }

    /// <summary>A biquad's coefficients, run in transposed direct form II.</summary>
    internal struct Biquad { public double B0, B1, B2, A1, A2; }

    /// <summary>
    /// Pushes one sample through a channel's two filters, that channel's state in <paramref name="s"/>
    /// starting at <paramref name="at"/>.
    /// </summary>
    internal static double Weigh(float sample, int at, double[] s, in Biquad shelfFilter, in Biquad highPassFilter)
    {
        var v = (double)sample;
        // Transposed direct form II: two delays carry each filter's past, and the order of these
        // lines is what keeps each delay's old value until it has been used.
        var shelf = shelfFilter.B0 * v + s[at];
        s[at] = shelfFilter.B1 * v - shelfFilter.A1 * shelf + s[at + 1];
        s[at + 1] = shelfFilter.B2 * v - shelfFilter.A2 * shelf;
        // The high-pass numerator 1, -2, 1 is left without the division by det, so its gain is not
        // one; this goes by the shelf's output as it comes.
        var pass = highPassFilter.B0 * shelf + s[at + 2];
        s[at + 2] = highPassFilter.B1 * shelf - highPassFilter.A1 * pass + s[at + 3];
        s[at + 3] = highPassFilter.B2 * shelf - highPassFilter.A2 * pass;
        return pass;
    }

    /// <summary>
    /// Oversamples the song a little: each sample joins the eleven before it on each channel, and
    /// the taps of each polyphase phase run over them, the highest value of the samples and of
    /// every phase being kept as the peak.
    /// </summary>
    private void PeakOf(float left, float right)
    {
        // Writing both copies keeps the doubled layout intact, so reads from _historyAt onward
        // always see the newest twelve samples in order.
        _history[_historyAt] = _history[_historyAt + HistoryLength] = left;
        _history[HistoryLength * 2 + _historyAt] = _history[HistoryLength * 3 + _historyAt] = right;
        _historyAt = (_historyAt + 1) % HistoryLength;
        var peak = _truePeak;
        peak = MathF.Max(peak, MathF.Max(MathF.Abs(left), MathF.Abs(right)));
        var at = _historyAt;
        foreach (var taps in _phases)
        {
            float l = 0, r = 0;
            for (var n = 0; n < HistoryLength; n++)
            {
                // Tap n meets the nth newest sample; with _historyAt just advanced, at + 11 is the
                // newest.
                var sample = at + HistoryLength - 1 - n;
                l += taps[n] * _history[sample];
                r += taps[n] * _history[HistoryLength * 2 + sample];
            }
            peak = MathF.Max(peak, MathF.Max(MathF.Abs(l), MathF.Abs(r)));
        }
        _truePeak = peak;
    }
}

/// <summary>
/// A song's measured level: momentary, short-term and integrated loudness, the loudness range and
/// the true peak.
/// </summary>
public readonly record struct LoudnessReading(
    double Momentary, double ShortTerm, double Integrated, double Range, double TruePeak);
