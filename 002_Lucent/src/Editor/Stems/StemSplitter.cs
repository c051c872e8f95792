using Microsoft.ML.OnnxRuntime;

using Lucent.Editor.Dsp;

namespace Lucent.Editor.Stems;

/// <summary>
/// The stems one splitting made from a track: one take each, and the names they share.
/// </summary>
public sealed class StemSet
{
    /// <summary>
    /// The two lists are matched by position, so they have to be the same length and in the same
    /// order.
    /// </summary>
    public StemSet(IReadOnlyList<string> sources, IReadOnlyList<AudioBuffer> stems)
    {
        Sources = sources;
        Stems = stems;
    }

    /// <summary>The kind of each stem, in the order they were made in.</summary>
    public IReadOnlyList<string> Sources { get; }
    public IReadOnlyList<AudioBuffer> Stems { get; }

    /// <summary>The one stem of the given kind, or nothing if there isn't one.</summary>
    public AudioBuffer? this[string source]
    {
        get
        {
            // A name listed more than once gives only its first stem.
            int index = Sources.ToList().IndexOf(source);
            return index < 0 ? null : Stems[index];
        }
    }

    /// <summary>
    /// Returns one take with the named stems added together again, skipping any name there is
    /// no stem for.
    /// </summary>
    public AudioBuffer Mix(IEnumerable<string> sources)
    {
        // Sizes the result from the first stem, so there must be at least one stem and every stem
        // is taken to have the same channels and frames as it; a name listed twice is added twice.
        AudioBuffer first = Stems[0];
        var result = AudioBuffer.Silent(first.ChannelCount, first.Frames, first.SampleRate);
        foreach (string source in sources)
        {
            AudioBuffer? stem = this[source];
            if (stem is null) continue;
            for (int c = 0; c < result.ChannelCount; c++)
            {
                float[] target = result.Channels[c];
                float[] added = stem.Channels[c];
                for (int n = 0; n < target.Length; n++) target[n] += added[n];
            }
        }
        return result;
    }
}

/// <summary>
/// Splits a track into its drums, bass, instruments and vocals, with a local neural model.
/// </summary>
/// <remarks>
/// <para>
/// The model is an ONNX export of a Demucs-style separator, which takes the wave form together
/// with its spectrogram and returns both a spectrogram and a wave form for every stem.
/// </para>
/// <para>
/// The spectrogram code below follows <c>torch.stft(n_fft=4096, hop=1024, normalized=True)</c>
/// then <c>spec_z[..., :2048, :]</c> together with <c>_ispec</c>, since the network only ever saw
/// that representation.
/// </para>
/// </remarks>
public sealed class StemSplitter : IDisposable
{
    private const int Nfft = 4096;
    private const int Hop = 1024;
    /// <summary>
    /// Only the first 2048 of the 2049 bins a 4096-point transform gives are passed to the network,
    /// so the top bin is dropped on the way in and comes back as zero.
    /// </summary>
    private const int Bins = Nfft / 2;
    private const double Overlap = 0.25;

    /// <summary>
    /// A periodic Hann window (divided by Nfft, not Nfft - 1), the one torch uses by default.
    /// </summary>
    private static readonly double[] Window = Enumerable
        .Range(0, Nfft).Select(n => 0.5 - 0.5 * Math.Cos(2 * Math.PI * n / Nfft)).ToArray();

    private readonly Fft _fft = new(Nfft);
    private readonly string _modelPath;
    private InferenceSession _session;
    private readonly int _segment;
    private readonly int _frames;

    /// <summary>
    /// What the split was run on: <c>graphics card</c> when one took the work, otherwise
    /// <c>processor</c>.
    /// </summary>
    public string Device { get; private set; }

    private const string ProcessorName = "processor";

    /// <summary>The kinds of stem the model separates, one file each.</summary>
    public IReadOnlyList<string> Sources { get; }
    public int SampleRate { get; }

    /// <summary>
    /// The largest disagreement with the processor's own evaluation, in decibels of root-mean-square
    /// level over the worst window, that still counts as the same arithmetic.
    /// </summary>
    private const double MaximumDifference = -40;

    private StemSplitter(string modelPath, InferenceSession session, string device)
    {
        _modelPath = modelPath;
        _session = session;
        Device = device;
        var metadata = session.ModelMetadata.CustomMetadataMap;
        Sources = metadata["lucent.sources"].Split(',');
        SampleRate = int.Parse(metadata["lucent.sample_rate"], System.Globalization.CultureInfo.InvariantCulture);
        _segment = int.Parse(metadata["lucent.segment_length"], System.Globalization.CultureInfo.InvariantCulture);
        // Spectrogram frames per segment, rounded up; a segment of 343980 samples, for example,
        // gives 336 frames.
        _frames = (_segment + Hop - 1) / Hop;
    }

    /// <summary>Loads the model to split with.</summary>
    /// <remarks>
    /// A graphics card is used where one is there and its stems agree with the processor's own
    /// evaluation of the same input; otherwise the model is opened for the processor, and
    /// <see cref="GraphicsCardProblem"/> says why the graphics card wasn't used.
    /// </remarks>
    public static StemSplitter Open(string modelPath, bool useGraphicsCard = true)
    {
        string? rejected = null;
        double? rejectedDifference = null;
        StemSplitter? processor = null;

        // Each provider is tried with full optimisation and then with basic; a provider that
        // cannot even be opened is given up on straight away for the next one.
        if (useGraphicsCard)
            foreach (var (name, add) in GraphicsProviders())
                foreach (var level in new[] { GraphOptimizationLevel.ORT_ENABLE_ALL, GraphOptimizationLevel.ORT_ENABLE_BASIC })
                {
                    SessionOptions? options = null;
                    StemSplitter? attempt = null;
                    try
                    {
                        options = BaseOptions(level);
                        add(options);
                        attempt = new StemSplitter(modelPath, new InferenceSession(modelPath, options), name);

                        // Taken on its word only once it agrees with the processor's own evaluation of
                        // the model on the same input: a provider can report success and still leave
                        // stems that are wrong.
                        processor ??= OpenOnProcessor(modelPath);
                        // The processor session is opened once and reused for every provider and
                        // level tried, then disposed when a graphics session is kept, or returned
                        // itself otherwise.
                        rejectedDifference = attempt.DifferenceFrom(processor);
                        // A non-finite difference comes back as positive infinity, so a graphics
                        // run producing NaN or infinity is never kept.
                        if (attempt.OnGraphicsCard && rejectedDifference <= MaximumDifference)
                        {
                            processor.Dispose();
                            attempt.GraphicsCardDifference = rejectedDifference;
                            return attempt;
                        }
                        rejected ??= attempt.GraphicsCardProblem
                            ?? $"its stems came out wrong, {rejectedDifference:+0;-0} dB off the processor's";
                    }
                    catch (Exception exception) when (exception is OnnxRuntimeException or EntryPointNotFoundException or DllNotFoundException or NotSupportedException)
                    {
                        rejected ??= $"{exception.GetType().Name}: {exception.Message}";
                        // A null attempt means the session never opened, so the basic level is
                        // skipped; a failure after opening goes on to try the basic level.
                        if (attempt is null) break;
                    }
                    finally
                    {
                        options?.Dispose();
                    }

                    // Reached for a rejected or failed attempt; a kept attempt has already
                    // returned.
                    attempt?.Dispose();
                }

        processor ??= OpenOnProcessor(modelPath);
        processor.GraphicsCardProblem = rejected;
        processor.GraphicsCardDifference = rejectedDifference;
        return processor;
    }

    private static StemSplitter OpenOnProcessor(string modelPath)
    {
        using var options = BaseOptions();
        return new(modelPath, new InferenceSession(modelPath, options), ProcessorName);
    }

    /// <summary>Whether the split runs on a graphics card rather than the processor.</summary>
    public bool OnGraphicsCard => Device != ProcessorName;

    /// <summary>Why the graphics card could not be used, or nothing if it is running the split itself.</summary>
    public string? GraphicsCardProblem { get; private set; }

    /// <summary>
    /// How the graphics card's stems differed from the processor's, in decibels of root-mean-square
    /// level over the worst window. Nothing when no check of it was made.
    /// </summary>
    public double? GraphicsCardDifference { get; private set; }

    /// <summary>Where the split is running, as something one can say to a person without using a brand's name.</summary>
    public string DeviceNote => OnGraphicsCard
        ? "Split on the graphics card."
        : "Split on the processor" + (GraphicsCardProblem is { } problem
            ? $", because the graphics card couldn't be used: {problem}."
            : ".");

    /// <summary>
    /// The graphics providers to try on this operating system, each as a way of adding itself to
    /// fresh session options.
    /// </summary>
    private static IEnumerable<(string Name, Action<SessionOptions> Add)> GraphicsProviders()
    {
        if (OperatingSystem.IsWindows())
            yield return ("graphics card", options => options.AppendExecutionProvider_DML(0));
        else if (OperatingSystem.IsMacOS())
            yield return ("graphics card", options => options.AppendExecutionProvider(
                "CoreML", new Dictionary<string, string> { ["ModelFormat"] = "MLProgram", ["MLComputeUnits"] = "CPUAndGPU" }));
    }

    private static SessionOptions BaseOptions(GraphOptimizationLevel level = GraphOptimizationLevel.ORT_ENABLE_ALL) => new()
    {
        GraphOptimizationLevel = level,
        EnableMemoryPattern = false,
        ExecutionMode = ExecutionMode.ORT_SEQUENTIAL,
    };

    /// <summary>
    /// The largest disagreement with <paramref name="other"/>'s own evaluation of this model, in
    /// decibels of root-mean-square level relative to the test signal, over the worst window of one
    /// transform's length: a stem that is wrong in one place shows up there even where the rest
    /// agrees. Any non-finite difference counts as infinitely far off.
    /// </summary>
    private double DifferenceFrom(StemSplitter other)
    {
        // The same fixed, seeded test segment goes to both sessions, so the two outputs can be
        // compared sample by sample.
        float[] segment = TestSegment(_segment);
        var from = RunSegment(segment, CancellationToken.None);
        var against = other.RunSegment(segment, CancellationToken.None);

        double energy = 0;
        foreach (float sample in segment) energy += sample * sample;
        double level = Math.Sqrt(energy / segment.Length);

        // Each window is one transform's length, 4096 samples; the last may be shorter where the
        // segment length is not a multiple of it.
        const int window = Nfft;
        double worst = 0;
        for (int start = 0; start < _segment; start += window)
        {
            int stop = Math.Min(_segment, start + window);
            double squares = 0;
            for (int s = 0; s < from.Length; s++)
                for (int c = 0; c < 2; c++)
                    for (int n = start; n < stop; n++)
                    {
                        float err = from[s][c][n] - against[s][c][n];
                        squares += float.IsFinite(err) ? err * err : double.PositiveInfinity;
                    }

            // Root-mean-square error over every stem and both channels of this window, so one bad
            // stem shows even if the others match.
            worst = Math.Max(worst, Math.Sqrt(squares / (from.Length * 2.0 * (stop - start))));
        }
        // The error floor of 1e-12 keeps the logarithm finite when the two runs agree exactly.
        return !double.IsFinite(worst) ? double.PositiveInfinity : 20 * Math.Log10(Math.Max(worst, 1e-12) / level);
    }

    private static float[] TestSegment(int length)
    {
        // A fixed seed makes the test signal the same on every run and for both sessions.
        var random = new Random(1);
        var test = new float[2 * length];
        for (int n = 0; n < length; n++)
        {
            // Timed at 44100 Hz whatever the model's rate, since only the agreement between the
            // two runs matters.
            double t = n / 44100.0;
            double sample = 0.9 * Math.Sin(2 * Math.PI * 110 * t) * (Math.Sin(Math.PI * t) > 0 ? 1 : 0)
                + 0.6 * Math.Sin(2 * Math.PI * 440 * t + 3 * Math.Sin(2 * Math.PI * 5 * t))
                + 1.5 * Math.Exp(-30 * (t % 0.5)) * Math.Sin(2 * Math.PI * 60 * t);
            test[n] = (float)(sample + 0.15 * (random.NextDouble() * 2 - 1));
            // The right channel is a quieter copy with its own noise, so the two channels differ.
            test[length + n] = (float)(0.8 * sample + 0.15 * (random.NextDouble() * 2 - 1));
        }
        return test;
    }

    /// <summary>
    /// Splits a track into one take per stem. Returns the stems in <see cref="Sources"/>' order.
    /// Non-stereo input is converted: mono is duplicated before splitting, because the network
    /// predicts two channels regardless of its input, and the two channels are then averaged
    /// back into one; of more than two channels the first two are split.
    /// </summary>
    public StemSet Split(AudioBuffer input, Action<double>? progress = null, CancellationToken cancellation = default)
    {
        // Mono is passed as the same array in both channels; it is only read here, not written.
        var stereo = input.ChannelCount switch
        {
            1 => new AudioBuffer(new[] { input.Channels[0], input.Channels[0] }, input.SampleRate),
            2 => input,
            _ => new AudioBuffer(new[] { input.Channels[0], input.Channels[1] }, input.SampleRate),
        };
        if (stereo.SampleRate != SampleRate)
            stereo = Resampler.Resample(stereo, (double)stereo.SampleRate / SampleRate, SampleRate, null, null, cancellation);

        var stems = Separate(stereo.Channels, progress, cancellation);
        var results = new AudioBuffer[stems.Length];
        for (int i = 0; i < stems.Length; i++)
        {
            var stem = new AudioBuffer(stems[i], SampleRate);
            if (input.SampleRate != SampleRate)
                stem = Resampler.Resample(stem, (double)SampleRate / input.SampleRate, input.SampleRate, input.Frames, null, cancellation);
            results[i] = MatchChannels(stem, input.ChannelCount);
        }
        return new StemSet(Sources, results);
    }

    private static AudioBuffer MatchChannels(AudioBuffer stereo, int channels)
    {
        if (channels == 2) return stereo;
        var left = stereo.Channels[0];
        var right = stereo.Channels[1];
        var mid = new float[left.Length];
        for (int n = 0; n < mid.Length; n++) mid[n] = 0.5f * (left[n] + right[n]);
        var output = new float[channels][];
        for (int c = 0; c < channels; c++)
            output[c] = channels == 1 ? mid : (c < 2 ? stereo.Channels[c] : new float[left.Length]);
        return new AudioBuffer(output, stereo.SampleRate);
    }

    private float[][][] Separate(float[][] mix, Action<double>? progress, CancellationToken cancellation)
    {
        int length = mix[0].Length;

        // Standardise the whole track once, not each segment, so that every segment is treated
        // consistently.
        double mean = 0;
        for (int n = 0; n < length; n++) mean += 0.5 * (mix[0][n] + mix[1][n]);
        mean = length > 0 ? mean / length : 0;
        double variance = 0;
        for (int n = 0; n < length; n++)
        {
            double d = 0.5 * (mix[0][n] + mix[1][n]) - mean;
            variance += d * d;
        }
        // Sample standard deviation of the mid signal; near-silent input gives back silent stems
        // instead of dividing by nearly zero.
        double std = length > 1 ? Math.Sqrt(variance / (length - 1)) : 0;
        if (std < 1e-8)
            return Sources.Select(_ => new[] { new float[length], new float[length] }).ToArray();

        // Segments advance by three quarters of their length, so neighbours overlap by a quarter.
        int hop = (int)(_segment * (1 - Overlap));
        var weight = new double[_segment];
        int margin = _segment / 2;
        // A triangular weight peaking at the segment's middle; with a segment of 8, margin is 4
        // and the weights run 0.25, 0.5, 0.75, 1, 1, 0.75, 0.5, 0.25.
        for (int n = 0; n < _segment; n++) weight[n] = (double)(n < margin ? n + 1 : _segment - n) / margin;

        var stems = Sources.Select(_ => new[] { new double[length], new double[length] }).ToArray();
        var totals = new double[length];
        // Enough offsets to reach the end; the last take can be shorter than a segment.
        int offsets = (length + hop - 1) / hop;
        var segment = new float[2 * _segment];

        for (int offset = 0; offset < offsets; offset++)
        {
            cancellation.ThrowIfCancellationRequested();
            int takeStart = offset * hop;
            int take = Math.Min(_segment, length - takeStart);
            // Centres a short take inside the segment, so it lines up with skip below.
            int segmentStart = takeStart - (_segment - take) / 2;

            Array.Clear(segment);
            for (int c = 0; c < 2; c++)
                for (int n = Math.Max(0, segmentStart); n < Math.Min(length, segmentStart + _segment); n++)
                    segment[c * _segment + (n - segmentStart)] = (float)((mix[c][n] - mean) / std);

            var source = RunSegment(segment, cancellation);

            // A take shorter than a segment sits in the middle of it, with zeros around it; only
            // that middle part is added in.
            int skip = (_segment - take) / 2;
            for (int s = 0; s < source.Length; s++)
                for (int c = 0; c < 2; c++)
                {
                    var output = source[s][c];
                    var accumulator = stems[s][c];
                    for (int n = 0; n < take; n++) accumulator[takeStart + n] += weight[n] * output[skip + n];
                }
            // Every sample gets at least one weight above zero, so dividing by totals below is
            // never by zero.
            for (int n = 0; n < take; n++) totals[takeStart + n] += weight[n];
            progress?.Invoke((offset + 1.0) / offsets);
        }

        return stems.Select(stem => stem.Select(channel =>
        {
            var restored = new float[length];
            // Undoes the standardisation, so the stems come back at the track's own level and
            // offset.
            for (int n = 0; n < length; n++) restored[n] = (float)(channel[n] / totals[n] * std + mean);
            return restored;
        }).ToArray()).ToArray();
    }

    /// <summary>
    /// Runs the model on one prepared segment, on the machine the splitter was opened for, and
    /// switches to the processor for the rest of the track, not just this segment, if the graphics
    /// card turns out not to serve it, which only shows up here rather than when the model is opened.
    /// </summary>
    private IDisposableReadOnlyCollection<OrtValue> Run(RunOptions options, OrtValue mix, OrtValue spec, CancellationToken cancellation)
    {
        var names = new[] { "mix", "spec" };
        var outputs = new[] { "spec_out", "wave_out" };
        try
        {
            return _session.Run(options, names, new[] { mix, spec }, outputs);
        }
        catch (OnnxRuntimeException exception) when (OnGraphicsCard && !cancellation.IsCancellationRequested)
        {
            // Kept so the device note can explain why the processor is in use from now on.
            GraphicsCardProblem = $"{exception.GetType().Name}: {exception.Message}";
            using var sessionOptions = BaseOptions();
            // The replacement is opened before the old session is disposed, so a failure here
            // leaves the old session in place.
            var replacement = new InferenceSession(_modelPath, sessionOptions);
            _session.Dispose();
            _session = replacement;
            Device = ProcessorName;
            return _session.Run(options, names, new[] { mix, spec }, outputs);
        }
    }

    private float[][][] RunSegment(float[] mix, CancellationToken cancellation)
    {
        // The two channels' spectrograms are independent of one another.
        var spec = new float[4 * Bins * _frames];
        // Each channel writes to its own half of spec, so the two tasks never overlap.
        System.Threading.Tasks.Parallel.For(0, 2, channel =>
        {
            Spectrogram(mix.AsSpan(channel * _segment, _segment),
                spec.AsSpan(channel * 2 * Bins * _frames, Nfft * _frames));
        });
        cancellation.ThrowIfCancellationRequested();

        using var mixTensor = OrtValue.CreateTensorValueFromMemory(mix, new long[] { 1, 2, _segment });
        using var specTensor = OrtValue.CreateTensorValueFromMemory(spec, new long[] { 1, 4, Bins, _frames });
        using var options = new RunOptions();
        // Cancelling stops a run already in progress instead of waiting for it to finish.
        using var registration = cancellation.Register(() => options.Terminate = true);
        using var result = Run(options, mixTensor, specTensor, cancellation);

        cancellation.ThrowIfCancellationRequested();
        // Copied because the spectrogram output is read from parallel tasks after this point.
        var specOut = result[0].GetTensorDataAsSpan<float>().ToArray();
        var waveOut = result[1].GetTensorDataAsSpan<float>();
        var stems = new float[Sources.Count][][];
        for (int s = 0; s < stems.Length; s++)
        {
            stems[s] = new float[2][];
            for (int c = 0; c < 2; c++)
                stems[s][c] = waveOut.Slice((s * 2 + c) * _segment, _segment).ToArray();
        }

        // The model's spectrogram output is transformed back and added to its wave output.
        System.Threading.Tasks.Parallel.For(0, stems.Length * 2, sc =>
        {
            int s = sc / 2, c = sc % 2;
            // Each stem has four planes, real and imaginary for both channels, of Bins by frames
            // each.
            var bins = new ReadOnlySpan<float>(specOut, (s * 4 + c * 2) * Bins * _frames, Nfft * _frames);
            InverseSpectrogramAdd(bins, stems[s][c]);
        });
        return stems;
    }

    /// <summary>
    /// Torch's <c>stft(center=True, normalized=True)</c> for one channel, written as bins first,
    /// frames second: the layout the network takes. The samples are reflect-padded by one and a
    /// half hops on either side before the transform's own centring.
    /// </summary>
    private void Spectrogram(ReadOnlySpan<float> samples, Span<float> output)
    {
        int length = samples.Length;
        // 1536 samples, a hop and a half, matching the padding the network was trained on.
        int pad = Hop / 2 * 3;
        var padded = new float[_frames * Hop + 2 * pad];
        for (int n = 0; n < padded.Length; n++)
            padded[n] = samples[Reflect(n - pad, length)];

        var centred = new float[padded.Length + Nfft];
        for (int n = 0; n < centred.Length; n++)
            centred[n] = padded[Reflect(n - Nfft / 2, padded.Length)];

        var re = new double[Nfft];
        var im = new double[Nfft];
        double scale = 1.0 / Math.Sqrt(Nfft);
        for (int frame = 0; frame < _frames; frame++)
        {
            // Frame plus two hops, leaving out the two frames whose windows reach mostly into the
            // padding.
            int start = (frame + 2) * Hop;
            for (int n = 0; n < Nfft; n++)
            {
                re[n] = centred[start + n] * Window[n];
                im[n] = 0;
            }
            _fft.Transform(re, im, false);
            for (int bin = 0; bin < Bins; bin++)
            {
                output[bin * _frames + frame] = (float)(re[bin] * scale);
                output[(Bins + bin) * _frames + frame] = (float)(im[bin] * scale);
            }
        }
    }

    /// <summary>
    /// Torch's <c>istft(normalized=True)</c> for one stem channel, added into
    /// <paramref name="output"/>: two empty frames at each end, each frame put back windowed and
    /// divided by the sum of squares of the windows overlapping that sample, trimmed of the
    /// transform's centring and the one and a half hops of padding.
    /// </summary>
    private void InverseSpectrogramAdd(ReadOnlySpan<float> bins, float[] output)
    {
        // Two empty frames at each end, so the window weights cover the trimmed region fully.
        int frames = _frames + 4;
        int padded = Nfft + Hop * (frames - 1);
        var signal = new double[padded];
        var weights = new double[padded];
        var re = new double[Nfft];
        var im = new double[Nfft];
        // Undoes the forward transform's 1/sqrt(Nfft) scaling together with the inverse
        // transform's 1/Nfft.
        double scale = Math.Sqrt(Nfft) / Nfft;

        for (int h = 0; h < frames; h++)
        {
            int start = h * Hop;
            for (int i = 0; i < Nfft; i++)
                weights[start + i] += Window[i] * Window[i];

            int frame = h - 2;
            if (frame >= 0 && frame < _frames)
            {
                Array.Clear(re);
                Array.Clear(im);
                for (int n = 0; n < Bins; n++)
                {
                    re[n] = bins[n * _frames + frame];
                    im[n] = bins[(Bins + n) * _frames + frame];
                }
                // Rebuilds the conjugate-symmetric upper half so the inverse is real; the top bin
                // stays zero.
                for (int k = 1; k < Bins; k++)
                {
                    re[Nfft - k] = re[k];
                    im[Nfft - k] = -im[k];
                }
                _fft.Transform(re, im, true);
                for (int n = 0; n < Nfft; n++)
                    signal[start + n] += re[n] * scale * Window[n];
            }
        }

        // 3584 samples: the transform's centring of 2048 plus the 1536 of padding.
        int trim = Nfft / 2 + Hop / 2 * 3;
        for (int n = 0; n < output.Length; n++)
        {
            int source = trim + n;
            output[n] += (float)(signal[source] / weights[source]);
        }
    }

    private static int Reflect(int i, int length)
    {
        // One sample has no period to mirror over, and span would be zero.
        if (length == 1) return 0;
        int span = 2 * (length - 1);
        // Folds any index into one mirror period, so padding wider than the signal still lands
        // inside it.
        i %= span;
        if (i < 0) i += span;
        return i >= length ? span - i : i;
    }

    public void Dispose() => _session.Dispose();
}
