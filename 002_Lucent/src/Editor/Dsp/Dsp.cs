using System.Buffers.Binary;
using System.Numerics;

namespace Lucent.Editor.Dsp;

/// <summary>
/// A filter bank applied to planar float audio. It keeps its biquad state between calls so streams
/// and live playback stay continuous, and it can be reconfigured while processing runs.
/// </summary>
public sealed class ParametricEq : IStreamProcessor
{
    /// <summary>
    /// Fixed for the instance's lifetime; Update can change bands but never the rate the
    /// coefficients are computed for.
    /// </summary>
    readonly int _sampleRate;             // the running sample rate biquads are redesigned for
    /// <summary>
    /// Indexed [channel][band]. Every chain has the same length as _bands, which is why Process
    /// only accepts a pending list of equal count.
    /// </summary>
    readonly Biquad[][] _filters;         // one chain per input channel
    /// <summary>
    /// Shared by all channels and read per buffer, so a band is switched on or off for every
    /// channel at once.
    /// </summary>
    readonly bool[] _active;              // whether each band is in use
    List<EqBand> _bands;                  // the bands the chains currently realize
    /// <summary>
    /// Written by Update from any thread and claimed by Process with an exchange, so each request
    /// is applied once; a second Update before the next buffer replaces the first.
    /// </summary>
    List<EqBand>? _pending;               // a requested redesign not yet picked up by a thread

    public ParametricEq(IReadOnlyList<EqBand> bands, int channels, int sampleRate)
    {
        _sampleRate = sampleRate;
        // Copied so that later changes to the caller's list cannot reach the chains.
        _bands = EqBand.CloneAll(bands);
        _filters = new Biquad[channels][];

        for (int c = 0; c < channels; c++)
            _filters[c] = _bands.Select(band => new Biquad(band.Shape, band.Frequency, band.Q, band.GainDb, sampleRate)).ToArray();

        _active = new bool[_bands.Count];
        for (int i = 0; i < _bands.Count; i++)
            _active[i] = _bands[i].IsActive;
    }

    public int Latency => 0;

    /// <summary>
    /// Ask for a new curve. The filters pick it up at the start of the next buffer. Every band is
    /// redesigned in place and keeps its state; a band that was inactive starts from cleared state.
    /// </summary>
    public void Update(IReadOnlyList<EqBand> bands) => Volatile.Write(ref _pending, EqBand.CloneAll(bands));

    public void Process(float[][] planes, int offset, int count)
    {
        // Taking the request and clearing the slot in one step means an Update that arrives during
        // this buffer stays queued for the next one.
        var pending = Interlocked.Exchange(ref _pending, null);
        // A request with a different band count is dropped, not applied partly, because the chains
        // cannot grow or shrink.
        if (pending is not null && pending.Count == _bands.Count)
        {
            _bands = pending;
            for (int i = 0; i < pending.Count; i++)
            {
                var band = pending[i];
                bool wasActive = _active[i];
                _active[i] = band.IsActive;

                foreach (var chain in _filters)
                {
                    // Redesigning in place keeps the filter memory, so an active band moves to its
                    // new curve without a discontinuity.
                    chain[i].Design(band.Shape, band.Frequency, band.Q, band.GainDb, _sampleRate);
                    if (!wasActive)
                        chain[i].Reset();  // waking a band fresh avoids a pop from stale state
                }
            }
        }

        // Channels beyond either count pass through untouched; a buffer with fewer planes leaves
        // the extra chains idle and their state unchanged.
        for (int c = 0; c < Math.Min(planes.Length, _filters.Length); c++)
        {
            var span = planes[c].AsSpan(offset, count);
            var chain = _filters[c];
            // Bands run in series in list order, and an inactive band is skipped, so its state
            // stays frozen until it is reset when it wakes.
            for (int i = 0; i < chain.Length; i++)
                if (_active[i]) chain[i].Process(span);
        }
    }

    public void Reset()
    {
        foreach (var chain in _filters)
            foreach (var biquad in chain)
                biquad.Reset();
    }

    /// <summary>
    /// The combined magnitude response of a set of bands, in dB, for drawing the curve.
    /// </summary>
    public static double ResponseDb(IEnumerable<EqBand> bands, double frequency, int sampleRate)
    {
        // Adding dB values is the same as multiplying the linear gains of cascaded filters, which
        // matches how Process applies the bands in series.
        double total = 0;
        foreach (var band in bands)
        {
            if (!band.IsActive) continue;
            total += new Biquad(band.Shape, band.Frequency, band.Q, band.GainDb, sampleRate).ResponseDb(frequency, sampleRate);
        }
        return total;
    }
}

/// <summary>
/// Changes pitch while keeping tempo. The signal is stretched in time with phase-vocoder analysis
/// and synthesis, then resampled back to its original duration, which moves pitch by the stretch
/// ratio. The result keeps the original length so the phrase still starts and ends at the same
/// beat positions.
///
/// Window-wide phase locking moves the clump of energy belonging to each tone together rather than
/// every component independently, and resampling uses a sinc kernel instead of linear interpolation.
/// </summary>
public static class PitchShifter
{
    public static AudioBuffer Shift(AudioBuffer input, double semitones,
        Action<double>? progress = null, CancellationToken cancellation = default)
    {
        // A near-zero shift or empty input returns the same buffer instance rather than a copy.
        if (Math.Abs(semitones) < 0.000001 || input.Frames == 0)
            return input;

        // Twelve semitones double the ratio; for example +7 gives about 1.498 and -12 gives 0.5.
        double ratio = Math.Pow(2.0, semitones / 12.0);
        // The vocoder takes the first three quarters of progress and resampling takes the last
        // quarter.
        var stretched = Stretch(input, ratio, fraction => progress?.Invoke(fraction * 0.75), cancellation, out double origin);

        // The sinc kernel resamples the stretched signal back to the original duration.
        var kernel = new SincKernel(ratio);
        var planes = new float[input.ChannelCount][];
        for (int c = 0; c < input.ChannelCount; c++)
        {
            cancellation.ThrowIfCancellationRequested();
            var source = stretched[c];
            var result = new float[input.Frames];

            // Output sample m reads stretched position origin + m * ratio. Blocks write disjoint
            // ranges, so the loop parallelizes without changing the result.
            Parallel.For(0, (input.Frames + 4095) / 4096, block =>
            {
                int end = Math.Min(input.Frames, block * 4096 + 4096);
                for (int m = block * 4096; m < end; m++)
                    result[m] = kernel.Sample(source, 0, source.Length, origin + m * ratio);
            });

            planes[c] = result;
            progress?.Invoke(0.75 + 0.25 * (c + 1) / input.ChannelCount);
        }

        return new AudioBuffer(planes, input.SampleRate);
    }

    /// <summary>
    /// Change tempo without changing pitch. The ratio is duration over original duration, so 1.25
    /// makes the phrase a quarter longer.
    /// </summary>
    public static AudioBuffer TimeStretch(AudioBuffer input, double ratio,
        Action<double>? progress = null, CancellationToken cancellation = default)
    {
        // A ratio within a millionth of 1 returns the input instance unchanged.
        if (Math.Abs(ratio - 1.0) < 0.000001 || input.Frames == 0)
            return input;

        // A no-op callback stands in for a missing one because Stretch calls progress without a
        // null check.
        var stretched = Stretch(input, ratio, progress ?? (_ => { }), cancellation, out double origin);

        // Overlap-add reconstructs the signal after the padding and with a half-window tail, so read
        // from where the input's first frame landed.
        int start = (int)Math.Round(origin);
        // For example 48000 frames at ratio 1.25 yields 60000 output frames.
        int frames = (int)Math.Round(input.Frames * ratio);
        return new AudioBuffer(stretched.Select(channel =>
        {
            var copy = new float[frames];
            // If the stretched signal is shorter than the requested length, the remaining frames
            // stay zero.
            Array.Copy(channel, start, copy, 0, Math.Min(frames, channel.Length - start));
            return copy;
        }).ToArray(), input.SampleRate);
    }

    /// <summary>
    /// The phase vocoder shared by pitch and tempo. Analysis and synthesis happen at different hop
    /// sizes; their ratio is the stretch ratio.
    /// </summary>
    static float[][] Stretch(AudioBuffer input, double ratio, Action<double> progress,
        CancellationToken cancellation, out double origin)
    {
        // A larger window resolves low frequencies better, which matters at higher sample rates
        // where the same hop covers less pitch ambiguity.
        int size = input.SampleRate > 64000 ? 8192 : 4096;
        // A real signal of N samples has N/2 + 1 distinct bins, DC through Nyquist.
        int bins = size / 2 + 1;
        // A full window of zeros on each side lets the first and last samples fall in the middle
        // of a frame and receive full overlap.
        int padding = size;
        // Each synthesis frame sits where its analysis frame's start lands, so a window's centre,
        // not its start, keeps its place: input frame 0 lands at origin in the stretched signal.
        origin = (padding - size / 2.0) * ratio + size / 2.0;
        double hop = size / 4.0;
        // The synthesis hop never exceeds a quarter window, so output frames always overlap at
        // least fourfold. For example, size 4096 at ratio 2 gives an analysis hop of 512 and a
        // synthesis hop of 1024; at ratio 0.5 it gives 1024 and 512.
        double analysisHop = ratio >= 1 ? hop / ratio : hop;
        double synthesisHop = analysisHop * ratio;

        var fft = new Fft(size);
        var window = new double[size];
        for (int i = 0; i < size; i++)
            window[i] = 0.5 - 0.5 * Math.Cos(2.0 * Math.PI * i / size);

        // Frames are computed in parallel but rotated in order, so the batch is sized to be wide
        // enough to feed the machine without ballooning memory.
        bool stereo = input.ChannelCount > 1;
        var left = input.Channels[0];
        var right = stereo ? input.Channels[1] : left;

        // Enough analysis frames to cover the input plus both paddings.
        int frameCount = (int)Math.Ceiling((input.Frames + 2.0 * padding - size) / analysisHop) + 1;
        // The output buffer holds the last synthesis frame in full, so the overlap-add never
        // writes past its end.
        int duration = (int)Math.Round((frameCount - 1) * synthesisHop) + size;
        var outL = new float[duration];
        var outR = stereo ? new float[duration] : outL;
        var norm = new float[duration];

        // Thirty-two reusable frame buffers, one per batch slot, so memory does not grow with
        // input length.
        var frames = Enumerable.Range(0, 32).Select(_ => new FrameData(size, bins)).ToArray();
        var target = new double[bins];
        var accumulated = new double[bins];
        var peaks = new List<int>();
        // Positions of the previous frame, so each hop is measured from the rounded positions
        // actually used rather than from the nominal hop.
        long lastIn = 0, lastOut = 0;

        for (int batchStart = 0; batchStart < frameCount; batchStart += 32)
        {
            cancellation.ThrowIfCancellationRequested();
            progress((double)batchStart / frameCount);
            int batchLength = Math.Min(32, frameCount - batchStart);

            Parallel.For(0, batchLength, slot =>
            {
                var f = frames[slot];
                int index = batchStart + slot;
                // Positions are rounded per frame from the fractional hop, so rounding error never
                // accumulates across frames.
                f.AnalysisAt = (long)Math.Round(index * analysisHop);
                f.SynthesisAt = (long)Math.Round(index * synthesisHop);

                for (int i = 0; i < size; i++)
                {
                    // Analysis positions count from the start of the leading padding, so positions
                    // outside the input read as zero.
                    long position = f.AnalysisAt + i - padding;
                    bool inside = position >= 0 && position < left.Length;
                    f.Re[i] = inside ? left[position] * window[i] : 0;
                    // With mono input the imaginary part stays zero and the right spectrum comes
                    // out empty.
                    f.Im[i] = inside && stereo ? right[position] * window[i] : 0;
                }

                fft.Transform(f.Re, f.Im, inverse: false);

                // Two real channels share one complex transform; separate them into left and right
                // spectra, so rotation preserves the stereo positions of tones rather than smearing
                // them to center.
                for (int i = 0; i < bins; i++)
                {
                    // Bin 0 is its own mirror; every other bin pairs with size - i, which uses the
                    // conjugate symmetry of each real channel's spectrum.
                    int o = i == 0 ? 0 : size - i;
                    f.LeftRe[i] = 0.5 * (f.Re[i] + f.Re[o]);
                    f.LeftIm[i] = 0.5 * (f.Im[i] - f.Im[o]);
                    f.RightRe[i] = 0.5 * (f.Im[i] + f.Im[o]);
                    f.RightIm[i] = -0.5 * (f.Re[i] - f.Re[o]);
                    // Magnitude and phase come from the mid (left plus right) spectrum, so both
                    // channels receive the same rotation and keep their relative phase.
                    double mr = f.LeftRe[i] + (stereo ? f.RightRe[i] : 0);
                    double mi = f.LeftIm[i] + (stereo ? f.RightIm[i] : 0);
                    f.Magnitude[i] = Math.Sqrt(mr * mr + mi * mi);
                    f.Phase[i] = Math.Atan2(mi, mr);
                }
            });

            // Spectral peaks are found on the mid signal, which is what carries time-localized
            // energy; each neighborhood then shares one phase advance. This is what keeps a coherent
            // event coherent: every component of a sung vowel, drum hit, or plucked note advances
            // together, so interference between them survives resynthesis. Per-bin advancement, the
            // classic vocoder shortcut, shatters exactly that interference and is the metallic
            // artifact. When no peak is found, every bin is advanced individually so the background
            // does not freeze.
            for (int slot = 0; slot < batchLength; slot++)
            {
                var f = frames[slot];
                var phase = f.Phase;

                // The first frame keeps its analysis phase unchanged, which sets the reference for
                // everything after it.
                if (batchStart + slot == 0)
                {
                    Array.Copy(phase, accumulated, bins);
                }
                else
                {
                    long hopIn = f.AnalysisAt - lastIn;
                    long hopOut = f.SynthesisAt - lastOut;

                    FindPeaks(f.Magnitude, peaks);
                    if (peaks.Count == 0)
                    {
                        for (int i = 0; i < bins; i++)
                            accumulated[i] = AdvancePhase(i, size, phase[i], target[i], accumulated[i], hopIn, hopOut);
                    }
                    else
                    {
                        int region = 0;
                        for (int p = 0; p < peaks.Count; p++)
                        {
                            int peak = peaks[p];
                            // Each peak owns bins from the end of the previous region up to the
                            // lowest bin before the next peak; the last peak owns everything to
                            // the top bin.
                            int next = p + 1 < peaks.Count ? LowestBetween(f.Magnitude, peak, peaks[p + 1]) : bins;
                            double advanced = AdvancePhase(peak, size, phase[peak], target[peak], accumulated[peak], hopIn, hopOut);

                            // Trough bins take the peak's advancement plus their own analysis offset,
                            // preserving the relative phase that produces constructive and destructive
                            // interference.
                            for (int i = region; i < next; i++)
                                accumulated[i] = i == peak ? advanced : advanced + phase[i] - phase[peak];
                            region = next;
                        }
                    }
                }

                for (int i = 0; i < bins; i++)
                {
                    // Wrapping keeps the accumulated phase in range so precision does not drift
                    // over long inputs.
                    accumulated[i] = Wrap(accumulated[i]);
                    f.Rotation[i] = accumulated[i] - phase[i];
                    // The raw analysis phase of this frame becomes the reference for the next
                    // frame's deviation.
                    target[i] = phase[i];
                }

                // Frames in the batch are handled in order because each one depends on the phase
                // state left by the one before.
                lastIn = f.AnalysisAt;
                lastOut = f.SynthesisAt;
            }

            // Rotation runs concurrently into per-slot scratch; accumulation stays sequential so the
            // float additions happen in a fixed order and the result is identical run to run.
            Parallel.For(0, batchLength, slot =>
            {
                var f = frames[slot];
                for (int i = 0; i < bins; i++)
                {
                    // DC and Nyquist bins must stay real, so they are never rotated and have no
                    // separate mirror bin.
                    bool edge = i == 0 || i == bins - 1;
                    double c = edge ? 1.0 : Math.Cos(f.Rotation[i]);
                    double s = edge ? 0.0 : Math.Sin(f.Rotation[i]);
                    double lr = f.LeftRe[i] * c - f.LeftIm[i] * s;
                    double li = f.LeftRe[i] * s + f.LeftIm[i] * c;
                    double rr = f.RightRe[i] * c - f.RightIm[i] * s;
                    double ri = f.RightRe[i] * s + f.RightIm[i] * c;

                    // Packs the rotated left spectrum into the real output and the right spectrum
                    // into the imaginary output, which undoes the separation done during analysis.
                    f.Re[i] = lr - ri;
                    f.Im[i] = li + rr;
                    if (!edge)
                    {
                        int o = size - i;
                        f.Re[o] = lr + ri;
                        f.Im[o] = -li + rr;
                    }
                }

                fft.Transform(f.Re, f.Im, inverse: true);
            });

            for (int slot = 0; slot < batchLength; slot++)
            {
                var f = frames[slot];
                // Clips the last frame if rounding has placed it near the end of the buffer.
                int count = (int)Math.Min(size, duration - f.SynthesisAt);
                for (int i = 0; i < count; i++)
                {
                    long d = f.SynthesisAt + i;
                    double w = window[i];
                    // The inverse transform here is not scaled, so it is divided by size; the
                    // window is applied a second time for synthesis.
                    outL[d] += (float)(f.Re[i] / size * w);
                    if (stereo) outR[d] += (float)(f.Im[i] / size * w);
                    // Accumulates the squared window so the overlap-add can be normalized to unity
                    // gain at any hop.
                    norm[d] += (float)(w * w);
                }
            }
        }

        for (int i = 0; i < duration; i++)
        {
            // The 0.5 floor keeps the sparsely overlapped edges from being amplified by dividing
            // by a tiny sum.
            float n = Math.Max(norm[i], 0.5f);
            outL[i] /= n;
            if (stereo) outR[i] /= n;
        }

        progress(1.0);
        return stereo ? [outL, outR] : [outL];

        // Advances one bin's phase across a hop. The analysis hop is divided out before accumulation
        // so the stored value stays an absolute phase regardless of how hops are chosen.
        static double AdvancePhase(int bin, int size, double phase, double previousPhase, double previousSynth, long hopIn, long hopOut)
        {
            double expectedIn = 2.0 * Math.PI * bin / size;
            // The difference between the phase advance that was measured and the one expected for
            // the bin centre, wrapped to ±π.
            double deviation = Wrap(phase - previousPhase - expectedIn * hopIn);
            // The bin's true frequency in radians per sample, which is then carried over the
            // synthesis hop.
            double frequency = expectedIn + deviation / hopIn;
            return previousSynth + frequency * hopOut;
        }

        // Fills `peaks` with interior local maxima above a small floor relative to the loudest bin,
        // so noise-floor ripple does not fragment a lobe into spurious neighborhoods. Two bins on
        // each side are required to sit beneath the peak, which rejects shoulders left by the Hann
        // taper.
        static void FindPeaks(double[] magnitude, List<int> peaks)
        {
            peaks.Clear();
            double max = magnitude.Max();
            if (max <= 0) return;
            // Anything 100 dB below the loudest bin is ignored.
            double floor = max * 1e-5;
            for (int i = 2; i < magnitude.Length - 2; i++)
            {
                double m = magnitude[i];
                // Equality is allowed only on the right side, so a flat top of two equal bins
                // counts as one peak instead of none or two.
                if (m > floor && m > magnitude[i - 1] && m >= magnitude[i + 1]
                              && m > magnitude[i - 2] && m >= magnitude[i + 2])
                    peaks.Add(i);
            }
        }

        // The weakest bin between two peaks, where the later peak's region begins.
        static int LowestBetween(double[] magnitude, int from, int to)
        {
            // Falls back to the bin right after the first peak when the peaks are adjacent or
            // nothing lower lies between them.
            int best = from + 1;
            for (int i = from + 1; i < to; i++)
                if (magnitude[i] < magnitude[best]) best = i;
            return best;
        }

        static double Wrap(double angle)
        {
            // Maps the angle to [-π, π].
            return angle - 2.0 * Math.PI * Math.Round(angle / (2.0 * Math.PI));
        }
    }

    sealed class FrameData(int size, int bins)
    {
        public long AnalysisAt { get; set; }
        public long SynthesisAt { get; set; }
        public double[] Re { get; } = new double[size];
        public double[] Im { get; } = new double[size];
        public double[] LeftRe { get; } = new double[bins];
        public double[] LeftIm { get; } = new double[bins];
        public double[] RightRe { get; } = new double[bins];
        public double[] RightIm { get; } = new double[bins];
        public double[] Magnitude { get; } = new double[bins];
        public double[] Phase { get; } = new double[bins];
        public double[] Rotation { get; } = new double[bins];
    }
}

/// <summary>
/// Finds and repairs clicks, pops, and scratches by reconstruction rather than smoothing, so the
/// underlying signal is estimated instead of averaged over. Detection predicts each sample two
/// ways, from the past and from the future, and flags what disagrees with both. Repair fits a
/// linear predictor to healthy audio on either side of the damage and solves for the samples that
/// the predictor finds most consistent with their surroundings.
/// </summary>
public static class ClickRepair
{
    const int Order = 24;
    const int Block = 4096;

    /// <summary>
    /// Repair a mono buffer in place. Returns the number of regions repaired.
    /// </summary>
    public static int Repair(float[] samples, int sampleRate, double sensitivity,
        Action<double>? progress = null, CancellationToken cancellation = default)
    {
        // Sensitivity is clamped to 1..10, giving a threshold from 13 down to 4 robust deviations.
        double threshold = 14.0 - Math.Clamp(sensitivity, 1, 10);
        // About 3 ms of audio, with a floor of 8 samples; for example 144 samples at 48 kHz.
        int maxGap = Math.Max(8, sampleRate * 3 / 1000);
        var flagged = new bool[samples.Length];

        int blocks = (samples.Length + Block - 1) / Block;
        int done = 0;

        // Blocks are independent and each one writes only its own range of flagged, so no locking
        // is needed.
        Parallel.For(0, blocks, new ParallelOptions { CancellationToken = cancellation }, b =>
        {
            int start = b * Block;
            int length = Math.Min(samples.Length, start + Block) - start;
            // A block too short to fit the predictor, which is usually the final one, is left
            // unscanned.
            if (length <= Order * 4) return;

            var x = new double[length];
            for (int i = 0; i < length; i++) x[i] = samples[start + i];

            // The predictor is fitted to the block itself, so a click inside the block influences
            // its own model slightly.
            var a = Coefficients(x, Order);
            var score = new double[length];
            for (int n = Order; n < length - Order; n++)
            {
                double forward = Predict(x, a, n);
                double backward = 0;
                for (int lag = 1; lag <= Order; lag++)
                    backward += a[lag] * x[n + lag];

                // A sample is only suspicious when neither direction of prediction can account for
                // it, which is what separates a real impulse from a genuine transient and from the
                // sharp rise of a drum.
                score[n] = Math.Min(Math.Abs(x[n] - forward), Math.Abs(x[n] - backward));
            }

            // Threshold against a block-local robust noise estimate so quiet passages, which carry
            // more weight per decibel, still surface their defects.
            var sorted = score.Skip(Order).Take(length - Order * 2).Order().ToArray();
            // The median absolute score scaled by 1.4826 estimates a standard deviation; the small
            // constant keeps pure silence from flagging everything.
            double mad = sorted[sorted.Length / 2] * 1.4826 + 1e-7;
            for (int n = Order; n < length - Order; n++)
                if (score[n] > threshold * mad) flagged[start + n] = true;

            progress?.Invoke(0.5 * Interlocked.Increment(ref done) / blocks);
        });

        // Group flags into regions, letting small gaps merge so a clicked transient is repaired as
        // one span rather than two abutting ones.
        var regions = new List<(int Start, int End)>();
        for (int i = 0; i < samples.Length; i++)
        {
            if (!flagged[i]) continue;
            // The region starts two samples before the first flag.
            int start = Math.Max(0, i - 2), end = i + 1;
            while (end < samples.Length && end - start < maxGap)
            {
                // Looks up to six samples ahead for the next flag; a larger gap closes the region,
                // and growth stops at maxGap.
                int next = Array.IndexOf(flagged, true, end, Math.Min(6, samples.Length - end));
                if (next < 0) break;
                end = next + 1;
            }

            // Widen slightly so the edges of the defect, which are usually flagged faintly, are
            // replaced too.
            end = Math.Min(samples.Length, end + 2);
            regions.Add((start, end));
            // Skips ahead so no flag is counted twice; the loop increment also skips the sample at
            // end.
            i = end;
        }

        // Repairs are applied one at a time because each one replaces samples a neighbor needs as
        // context. Only a defect with enough audio on both sides to fit a model is repaired.
        int context = Order * 16;
        for (int r = 0; r < regions.Count; r++)
        {
            cancellation.ThrowIfCancellationRequested();
            var (start, end) = regions[r];
            // A region close to either end of the buffer is left unrepaired.
            if (start < context || end + context > samples.Length) continue;

            Fill(samples, start, end, context);
            if (r % 64 == 0) progress?.Invoke(0.5 + 0.5 * r / regions.Count);
        }

        progress?.Invoke(1.0);
        // Counts only the regions that passed the same context test as the repair loop.
        return regions.Count(g => g.Start >= context && g.End + context <= samples.Length);
    }

    /// <summary>
    /// Replace the span with the samples that minimize the prediction error of a model fit to the
    /// healthy audio on either side.
    /// </summary>
    static void Fill(float[] samples, int start, int end, int context)
    {
        int length = end - start;
        // Concatenates the context before and after the damage, so the model is fitted on healthy
        // audio only. The join between the two halves contributes a small amount to the
        // autocorrelation.
        var around = new double[2 * context];
        for (int i = 0; i < context; i++)
        {
            around[i] = samples[start - context + i];
            around[context + i] = samples[end + i];
        }

        var a = Coefficients(around, Order);
        var m = new double[Order + 1];
        m[0] = 1;
        // The prediction-error filter 1 - Σ a·z^-lag, whose output is the residual that is
        // minimized.
        for (int lag = 1; lag <= Order; lag++) m[lag] = -a[lag];

        // One set of normal equations serves every reconstructed sample, with the healthy context
        // folded into the right-hand side once. Each prediction-error equation that touches an
        // unknown sample contributes to the system.
        int equations = length + Order;
        var h = new double[length, length];
        var rhs = new double[length];
        var row = new double[length];

        for (int n = 0; n < equations; n++)
        {
            int at = start + n;
            Array.Clear(row);
            double sum = 0;

            for (int lag = 0; lag <= Order; lag++)
            {
                int src = at - lag;
                if (src >= start && src < end)
                    row[src - start] += m[lag];
                else
                    sum += m[lag] * samples[src];
            }

            for (int unknown = 0; unknown < length; unknown++)
            {
                if (row[unknown] == 0) continue;
                rhs[unknown] -= row[unknown] * sum;
                for (int other = 0; other < length; other++)
                    h[unknown, other] += row[unknown] * row[other];
            }
        }

        var solution = SolveSymmetric(h, rhs);
        // When the system cannot be factored, the damaged samples are left as they were.
        if (solution is null) return;

        for (int i = 0; i < length; i++)
        {
            samples[start + i] = (float)solution[i];
        }
    }

    // Cholesky solve for the small symmetric positive-definite systems above. Returns null when the
    // system is not positive definite.
    static double[]? SolveSymmetric(double[,] m, double[] rhs)
    {
        int n = rhs.Length;
        var l = new double[n, n];
        for (int i = 0; i < n; i++)
            for (int j = 0; j <= i; j++)
            {
                double sum = m[i, j];
                for (int k = 0; k < j; k++) sum -= l[i, k] * l[j, k];
                if (i == j)
                {
                    // A non-positive pivot means the matrix is not positive definite, so the whole
                    // solve is abandoned.
                    if (sum <= 0) return null;
                    l[i, i] = Math.Sqrt(sum);
                }
                else
                {
                    l[i, j] = sum / l[j, j];
                }
            }

        var y = new double[n];
        for (int i = 0; i < n; i++)
        {
            double sum = rhs[i];
            // Forward substitution solves L·y = rhs.
            for (int k = 0; k < i; k++) sum -= l[i, k] * y[k];
            y[i] = sum / l[i, i];
        }

        var x = new double[n];
        for (int i = n - 1; i >= 0; i--)
        {
            double sum = y[i];
            // Back substitution solves Lᵀ·x = y.
            for (int k = i + 1; k < n; k++) sum -= l[k, i] * x[k];
            x[i] = sum / l[i, i];
        }

        return x;
    }

    static double Predict(double[] x, double[] a, int n)
    {
        double y = 0;
        // a[0] is unused; coefficients start at lag 1.
        for (int lag = 1; lag < a.Length; lag++) y += a[lag] * x[n - lag];
        return y;
    }

    /// <summary>
    /// The linear prediction coefficients of the given order, from the autocorrelation of the
    /// signal solved with the Levinson-Durbin recursion.
    /// </summary>
    public static double[] Coefficients(double[] x, int order)
    {
        // The lag-zero term is raised slightly so the recursion stays stable on silence.
        var acf = new double[order + 1];
        for (int lag = 0; lag <= order; lag++)
        {
            double sum = 0;
            for (int i = lag; i < x.Length; i++) sum += x[i] * x[i - lag];
            acf[lag] = sum;
        }
        // Raising lag zero by 0.01% plus a tiny constant keeps the first division away from zero
        // on silent input.
        acf[0] = acf[0] * 1.0001 + 1e-12;

        var a = new double[order + 1];
        var before = new double[order + 1];
        double error = acf[0];
        for (int k = 1; k <= order; k++)
        {
            double acc = acf[k];
            for (int i = 1; i < k; i++) acc -= before[i] * acf[k - i];
            double reflection = acc / error;

            a[k] = reflection;
            // Updates the lower coefficients from the previous order's values, which is why both
            // arrays are kept.
            for (int i = 1; i < k; i++) a[i] = before[i] - reflection * before[k - i];
            error *= 1.0 - reflection * reflection;
            Array.Copy(a, before, order + 1);

            // Stops early when the residual energy runs out; higher coefficients stay zero.
            if (error <= 0) break;
        }

        return a;
    }
}
