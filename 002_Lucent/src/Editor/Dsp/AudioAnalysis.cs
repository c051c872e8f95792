namespace Lucent.Editor.Dsp;

/// <summary>
/// Everything the Stats panel shows, in one record. Channel arrays are 0-based.
/// </summary>
public sealed record AudioStats(
    double[] PeakDb,
    double[] TruePeakDb,
    double[] RmsDb,
    double[] DcOffset,
    double? IntegratedLufs,
    double? LoudnessRange,
    double? MaxMomentaryLufs,
    double? MaxShortTermLufs,
    double? Correlation,
    int ClippedSamples)
{
    public static double Highest(double[] values) => values.Length == 0 ? double.NegativeInfinity : values.Max();
}

/// <summary>
/// The read-only side of the editor — measuring never changes the audio, so none of it
/// sits behind undo. Every measurement takes a <see cref="FrameRange"/>, which is how the
/// Stats panel reports the selection rather than the whole file.
/// </summary>
public static class AudioAnalysis
{
    /// <summary>A sample this close to full scale counts as clipped.</summary>
    public const float ClipLevel = 0.9995f;

    /// <summary>
    /// Successive near-full-scale samples required before a run counts as clipping —
    /// rendered audio legitimately ends on a long full-scale tail, so a single sample
    /// isn't evidence of anything.
    /// </summary>
    public const int ClipRun = 3;

    /// <summary>Peak, true peak, RMS, DC offset per channel, plus loudness and clipping for the range.</summary>
    public static AudioStats Measure(AudioBuffer audio, FrameRange range,
        Action<double>? progress = null, CancellationToken cancellation = default)
    {
        var n = audio.ChannelCount;
        var peak = new double[n];
        var truePeak = new double[n];
        var rms = new double[n];
        var dc = new double[n];

        // The per-channel passes are independent, so spread them across cores.
        Parallel.For(0, n, c =>
        {
            var buffer = audio.Channels[c];
            double sum = 0.0, sumSquares = 0.0, limit = 0.0;
            for (var i = range.Start; i < range.End; i++)
            {
                double sample = buffer[i];
                sum += sample;
                sumSquares += sample * sample;
                limit = Math.Max(limit, Math.Abs(sample));
            }

            // Clamping to one keeps an empty range from dividing by zero; RMS and DC then read as
            // zero, and peak as negative infinity.
            var count = Math.Max(1, range.Length);
            peak[c] = ToDb(limit);
            rms[c] = ToDb(Math.Sqrt(sumSquares / count));
            dc[c] = sum / count;
            truePeak[c] = ToDb(TruePeakDetector.Measure(buffer, range.Start, range.Length));
        });
        // Cancellation is checked only between stages, so the per-channel pass always runs to the
        // end.
        cancellation.ThrowIfCancellationRequested();
        progress?.Invoke(0.3);

        // Loudness runs on a slice so the meters see only the selection, starting their filters
        // from rest at its first frame.
        var slice = audio.Slice(range.Start, range.Length);
        var integrated = LoudnessMeter.IntegratedLoudness(slice, fraction => progress?.Invoke(0.3 + 0.3 * fraction));
        cancellation.ThrowIfCancellationRequested();
        var (momentary, shortTerm) = LoudnessBlocks(slice);
        progress?.Invoke(0.9);

        // Phase correlation: Pearson correlation of L and R over the range. +1 mono in
        // phase, 0 uncorrelated, -1 anti-phase. Meaningful only for a stereo pair.
        double? correlation = null;
        if (n == 2 && range.Length > 0)
        {
            double sumLR = 0.0, sumLL = 0.0, sumRR = 0.0;
            var left = audio.Channels[0];
            var right = audio.Channels[1];
            for (var i = range.Start; i < range.End; i++)
            {
                // Products are taken in double so long ranges keep their precision across the
                // sums.
                sumLR += (double)left[i] * right[i];
                sumLL += (double)left[i] * left[i];
                sumRR += (double)right[i] * right[i];
            }
            // If either channel is pure silence the ratio is undefined, so the correlation stays
            // null.
            if (sumLL > 0 && sumRR > 0)
                correlation = sumLR / Math.Sqrt(sumLL * sumRR);
        }

        var clipping = FindClipping(audio, range).Sum(r => Enumerable.Range(r.Start, r.Length)
            .Count(i => audio.Channels.Any(ch => Math.Abs(ch[i]) >= ClipLevel)));
        progress?.Invoke(1.0);

        return new AudioStats(peak, truePeak, rms, dc, integrated,
            LoudnessRange(shortTerm), momentary.Count > 0 ? momentary.Max() : null,
            shortTerm.Count > 0 ? shortTerm.Max() : null, correlation, clipping);
    }

    /// <summary>
    /// Runs of samples at or above 0.9995 — or outright over full scale — of at least three
    /// samples. Spans are frame-relative and merged across channels: a hit anywhere shows up
    /// as one red block, which is what a visual warning should look like. One-sample peaks are
    /// the source's own business and are deliberately not reported; the Stats panel counts the
    /// samples that fall in these runs.
    /// </summary>
    public static List<FrameRange> FindClipping(AudioBuffer audio, FrameRange range)
    {
        var runs = new List<FrameRange>();
        foreach (var channel in audio.Channels)
        {
            var start = -1;
            // The loop runs one index past the end so a run still open at the range end gets
            // closed and recorded.
            for (var i = range.Start; i <= range.End; i++)
            {
                var hot = i < range.End && Math.Abs(channel[i]) >= ClipLevel;
                if (hot && start < 0) start = i;
                else if (!hot && start >= 0)
                {
                    var length = i - start;
                    var overFull = false;
                    // A run shorter than ClipRun still counts when any sample in it exceeds 1.0001
                    // in magnitude.
                    for (var j = start; j < i && !overFull; j++) overFull = Math.Abs(channel[j]) > 1.0001f;
                    if (length >= ClipRun || overFull) runs.Add(new FrameRange(start, length));
                    start = -1;
                }
            }
        }

        // Merge what's within a millisecond of each other — one block per clipping event.
        var merge = audio.SampleRate / 1000;
        var spans = new List<FrameRange>();
        foreach (var run in runs.OrderBy(r => r.Start))
        {
            // Runs are sorted by start, so only the latest span can absorb the next one; at 48 kHz
            // the merge gap is 48 frames.
            if (spans.Count > 0 && run.Start <= spans[^1].End + merge)
            {
                var last = spans[^1];
                spans[^1] = new FrameRange(last.Start, Math.Max(last.End, run.End) - last.Start);
            }
            else
                spans.Add(run);
        }
        return spans;
    }

    /// <summary>
    /// Momentary (0.4 s) and short-term (3 s) loudness, every 0.1 s, in LUFS. Blocks at or
    /// below -70 LUFS are presence, not loudness, and are dropped.
    /// </summary>
    public static (List<double> momentary, List<double> shortTerm) LoudnessBlocks(AudioBuffer audio)
    {
        var rate = audio.SampleRate;
        var step = Math.Max(1, (int)Math.Round(0.1 * rate));
        // Whole steps only: a trailing partial step of under 100 ms is never measured.
        var steps = audio.Frames / step;

        // The summed mean power of each 100 ms step, every channel pre-weighted — the
        // momentary and short-term blocks are sliding means over runs of these steps.
        var power = new double[steps];
        for (var c = 0; c < audio.ChannelCount; c++)
        {
            // Each channel gets a fresh filter so its state never carries over from another
            // channel.
            var weighting = new LoudnessMeter.KWeighting(rate);
            var buffer = audio.Channels[c];
            for (var s = 0; s < steps; s++)
            {
                double accumulated = 0.0;
                for (var i = s * step; i < (s + 1) * step; i++)
                {
                    var w = weighting.Process(buffer[i]);
                    accumulated += w * w;
                }
                // Channel powers are added, not averaged, so a stereo pair reads louder than
                // either channel alone.
                power[s] += accumulated / step;
            }
        }

        List<double> Blocks(int length)
        {
            var blocks = new List<double>();
            double running = 0.0;
            for (var s = 0; s < steps; s++)
            {
                running += power[s];
                // Running sum over the last `length` steps: 4 steps give the 0.4 s momentary
                // block, 30 steps the 3 s short-term one.
                if (s >= length) running -= power[s - length];
                if (s >= length - 1)
                {
                    var lufs = ToLufs(running / length);
                    if (lufs > -70.0) blocks.Add(lufs);
                }
            }
            return blocks;
        }

        return (Blocks(4), Blocks(30));
    }

    /// <summary>
    /// EBU Tech 3342 loudness range: gate short-term blocks at -70 LUFS, then -20 LU below their
    /// mean, and take the 10->95% spread of what's left.
    /// </summary>
    public static double? LoudnessRange(List<double> shortTerm)
    {
        if (shortTerm.Count < 2) return null;
        // The mean is taken in the power domain, not as an average of LUFS values.
        var mean = ToLufs(shortTerm.Average(FromLufs));
        var gated = shortTerm.Where(l => l > mean - 20.0).Order().ToList();
        // With fewer than two blocks left after gating there is no spread to report.
        if (gated.Count < 2) return null;
        return Percentile(gated, 0.95) - Percentile(gated, 0.10);
    }

    /// <summary>
    /// The range's average power spectrum in dB, folded across channels — the Stats panel's
    /// spectrum readout. Averaging frame spectra spreads a single sustained tone across a few
    /// bins, since each frame catches the window differently.
    /// </summary>
    public static double[] AverageSpectrum(AudioBuffer audio, FrameRange range, int size = 8192, int maxFrames = 600)
    {
        var bins = size / 2 + 1;
        var power = new double[bins];
        if (range.Length <= 0) return Enumerable.Repeat(-200.0, bins).ToArray();

        var hop = size / 2;
        // Frames overlap by half; a range shorter than one frame still gives a single zero-padded
        // frame.
        var frames = Math.Max(1, (range.Length - size) / hop + 1);
        // Long ranges are sampled every stride-th frame, so no more than roughly maxFrames frames
        // get transformed.
        var stride = Math.Max(1, frames / maxFrames);

        var window = Hann(size);
        var windowGain = window.Sum();
        var starts = Enumerable.Range(0, (frames + stride - 1) / stride)
            .Select(k => range.Start + k * stride * hop)
            .ToList();

        var gate = new object();
        // Each worker owns its FFT, scratch arrays and accumulator; only the final merge into the
        // shared array is locked.
        Parallel.ForEach(starts,
            () => (fft: new Fft(size), re: new double[size], im: new double[size], power: new double[bins]),
            (start, _, local) =>
            {
                var (fft, re, im, acc) = local;
                foreach (var channel in audio.Channels)
                {
                    for (var i = 0; i < size; i++)
                    {
                        var at = start + i;
                        re[i] = at < range.End ? channel[at] * window[i] : 0.0;
                        im[i] = 0.0;
                    }
                    fft.Transform(re, im, inverse: false);
                    for (var b = 0; b < bins; b++)
                        acc[b] += re[b] * re[b] + im[b] * im[b];
                }
                return local;
            },
            local => { lock (gate) for (var b = 0; b < bins; b++) power[b] += local.power[b]; });

        // The Hann window's coherent gain is what a unit-amplitude sine reads through the
        // FFT, so 0 dB corresponds to a full-scale bin.
        var scale = 1.0 / ((windowGain / 2.0) * (windowGain / 2.0) * starts.Count * audio.ChannelCount);
        // Power is floored at 1e-20, so a silent bin reads -200 dB rather than negative infinity.
        return power.Select(p => 10.0 * Math.Log10(Math.Max(p * scale, 1e-20))).ToArray();
    }

    /// <summary>
    /// Detects steady 50 Hz or 60 Hz hum, and says which.
    /// </summary>
    public static double? DetectHum(AudioBuffer audio, FrameRange range)
    {
        // Fine enough bins to separate 50 from 60, and enough harmonics to tell mains from
        // a stray tone — hum is the same note repeated every 50 or 60 hertz.
        var spectrum = AverageSpectrum(audio, range, size: 32768, maxFrames: 120);
        // At 48 kHz this is about 1.46 Hz per bin.
        var binHz = audio.SampleRate / 32768.0;

        double Strength(double hz)
        {
            double total = 0.0;
            for (var harmonic = 1; harmonic <= 4; harmonic++)
            {
                var bin = (int)Math.Round(hz * harmonic / binHz);
                // Stops before a harmonic whose noise window would run past the last bin.
                if (bin + 12 >= spectrum.Length) break;
                if (bin < 12) continue;
                // Takes the peak over three bins, since averaging smears a tone across its
                // neighbours.
                var peak = Enumerable.Range(bin - 1, 3).Max(b => spectrum[b]);
                // The floor is taken from two six-bin bands, 7 to 12 bins away on each side, clear
                // of the peak itself.
                var noiseFloor = (Enumerable.Range(bin - 12, 6).Average(b => spectrum[b])
                            + Enumerable.Range(bin + 7, 6).Average(b => spectrum[b])) / 2.0;
                total += Math.Max(0.0, peak - noiseFloor);
            }
            return total;
        }

        var fifty = Strength(50.0);
        var sixty = Strength(60.0);
        // The four harmonics must together rise at least 12 dB above their floors; a tie goes to
        // 50 Hz.
        return Math.Max(fifty, sixty) < 12.0 ? null : (fifty >= sixty ? 50 : 60);
    }

    /// <summary>The periodic Hann window.</summary>
    public static double[] Hann(int size)
    {
        var window = new double[size];
        for (var i = 0; i < size; i++)
            window[i] = 0.5 - 0.5 * Math.Cos(2.0 * Math.PI * i / size);
        return window;
    }

    public static double ToDb(double amplitude) => amplitude <= 0.0 ? double.NegativeInfinity : 20.0 * Math.Log10(amplitude);

    /// <summary>
    /// The -0.691 offset makes a K-weighted 997 Hz sine at full scale read -3.01 LUFS.
    /// </summary>
    private static double ToLufs(double power) => power <= 0.0 ? double.NegativeInfinity : -0.691 + 10.0 * Math.Log10(power);
    private static double FromLufs(double lufs) => Math.Pow(10.0, (lufs + 0.691) / 10.0);

    // Linear interpolation between the two nearest ranks of a sorted list.
    private static double Percentile(List<double> sorted, double fraction)
    {
        var position = fraction * (sorted.Count - 1);
        var lower = (int)Math.Floor(position);
        // Clamped so the 100th percentile doesn't index past the end.
        var upper = Math.Min(sorted.Count - 1, lower + 1);
        return sorted[lower] + (sorted[upper] - sorted[lower]) * (position - lower);
    }
}

/// <summary>
/// Streaming loudness for the live meter: the editor calls this from the playback
/// thread as audio is written to the device, so the reading is of what the listener
/// hears — a transport-time edit is reflected in the meter the moment it's applied.
/// </summary>
public sealed class LiveMeter
{
    private readonly int _channels;
    private readonly int _step;
    private readonly LoudnessMeter.KWeighting[] _weighting;
    private readonly TruePeakDetector[] _truePeak;
    private readonly float[] _peak;
    private readonly double[] _maxTruePeak;

    // 100 ms steps of summed mean power; short-term is three seconds of them, momentary
    // four steps. Integrated gates every 400 ms block 10 LU below the ungated mean.
    private readonly double[] _stepPower = new double[30];
    /// <summary>
    /// Keeps every momentary block above -70 LUFS for the whole session, so memory grows with
    /// playback time.
    /// </summary>
    private readonly List<double> _blocks = [];

    private double _accumulated;
    private int _inStep;
    private long _steps;
    private readonly object _gate = new();

    public LiveMeter(int channels, int sampleRate)
    {
        _channels = channels;
        // Steps are 100 ms; at 44.1 kHz that is 4410 frames.
        _step = Math.Max(1, sampleRate / 10);
        _weighting = Enumerable.Range(0, channels).Select(_ => new LoudnessMeter.KWeighting(sampleRate)).ToArray();
        _truePeak = Enumerable.Range(0, channels).Select(_ => new TruePeakDetector()).ToArray();
        _peak = new float[channels];
        _maxTruePeak = new double[channels];
    }

    /// <summary>Feeds interleaved float frames from the playback thread.</summary>
    public void Feed(float[] buffer, int offset, int count)
    {
        lock (_gate)
        {
            // A trailing partial frame in count is ignored.
            var frames = count / _channels;
            for (var frame = 0; frame < frames; frame++)
            {
                for (var c = 0; c < _channels; c++)
                {
                    var sample = buffer[offset + frame * _channels + c];
                    var magnitude = Math.Abs(sample);
                    if (magnitude > _peak[c]) _peak[c] = magnitude;
                    _maxTruePeak[c] = Math.Max(_maxTruePeak[c], _truePeak[c].Next(sample));

                    var w = _weighting[c].Process(sample);
                    // All channels add into one accumulator, matching the summed channel power of
                    // the offline meter.
                    _accumulated += w * w;
                }

                if (++_inStep < _step) continue;
                _stepPower[_steps % _stepPower.Length] = _accumulated / _step;
                _steps++;
                _accumulated = 0.0;
                _inStep = 0;

                // No momentary block exists until four steps, 400 ms, have completed.
                if (_steps < 4) continue;
                var block = Mean(4);
                // Blocks are stored as power, so the gating averages below are done in the power
                // domain.
                if (ToLufs(block) > -70.0) _blocks.Add(block);
            }
        }
    }

    /// <summary>A reading, consuming the peak: what's shown is the loudest since the last read.</summary>
    public MeterReading Read()
    {
        lock (_gate)
        {
            var peak = _peak.Select(p => (double)p).ToArray();
            // Clearing makes the sample peak a since-last-read figure, while the true peak keeps
            // its maximum for the session.
            Array.Clear(_peak);

            // Integrated loudness is re-derived on each read from the block history.
            double? integrated = null;
            if (_blocks.Count > 0)
            {
                var ungated = ToLufs(_blocks.Average());
                var above = _blocks.Where(b => ToLufs(b) > ungated - 10.0).ToList();
                integrated = above.Count > 0 ? ToLufs(above.Average()) : null;
            }

            // True peak is the maximum across channels and is never reset; it is linear, not dB.
            var truePeak = _maxTruePeak.Max();

            return new MeterReading(peak, truePeak,
                _steps >= 4 ? ToLufs(Mean(4)) : null,
                _steps >= 30 ? ToLufs(Mean(30)) : null,
                integrated);
        }
    }

    private double Mean(int count)
    {
        double total = 0.0;
        for (var i = 1; i <= count; i++)
            total += _stepPower[(_steps - i) % _stepPower.Length];
        return total / count;
    }

    private static double ToLufs(double power) => power <= 0.0 ? double.NegativeInfinity : -0.691 + 10.0 * Math.Log10(power);
}
