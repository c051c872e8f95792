namespace Lucent.Audio;

/// <summary>
/// One filter's shape: its frequency and bandwidth, fixed, with the gain supplied separately so the
/// coefficients can be rebuilt for a new gain from two precomputed constants.
/// </summary>
public readonly struct EqualizerFilterShape
{
    public EqualizerFilterShape(EqualizerFilterKind kind, double hertz, double bandwidthOctaves, int sampleRate)
    {
        Kind = kind;
        double omega = 2 * Math.PI * hertz / sampleRate;
        Cos = Math.Cos(omega);
        double sin = Math.Sin(omega);
        // For a peak, alpha comes from bandwidth in octaves with the digital-warping correction;
        // shelves use a fixed slope S=1, giving sin/sqrt(2).
        Alpha = kind == EqualizerFilterKind.Peak
            ? sin * Math.Sinh(Math.Log(2) / 2 * bandwidthOctaves * omega / sin)
            : sin / Math.Sqrt(2);
    }

    public EqualizerFilterKind Kind { get; }

    /// <summary>The cosine of the centre frequency.</summary>
    public double Cos { get; }

    /// <summary>The gain-invariant constant: sin(w)*sinh(ln2/2*B*w/sin(w)) for a peak, sin(w)/sqrt(2) for a shelf.</summary>
    public double Alpha { get; }

    /// <summary>The coefficients at this gain, in decibels.</summary>
    public BiquadCoefficients At(double gainDb)
    {
        // Amplitude is 10^(dB/40), the square root of the linear gain, as the shelf and peak
        // formulas expect; 0 dB gives 1 and identity coefficients.
        double multiplier = Math.Pow(10, gainDb / 40);
        if (Kind == EqualizerFilterKind.Peak)
        {
            // Every term is divided by the a0 term so the stored denominator starts with 1.
            double scale = 1 + Alpha / multiplier;
            double a1Shared = -2 * Cos / scale;
            return new(
                (1 + Alpha * multiplier) / scale,
                a1Shared,
                (1 - Alpha * multiplier) / scale,
                a1Shared,
                (1 - Alpha / multiplier) / scale);
        }

        double beta = 2 * Math.Sqrt(multiplier) * Alpha;
        double sum = multiplier + 1;
        double difference = multiplier - 1;
        if (Kind == EqualizerFilterKind.LowShelf)
        {
            double denominator = sum + difference * Cos + beta;
            return new(
                multiplier * (sum - difference * Cos + beta) / denominator,
                2 * multiplier * (difference - sum * Cos) / denominator,
                multiplier * (sum - difference * Cos - beta) / denominator,
                -2 * (difference + sum * Cos) / denominator,
                (sum + difference * Cos - beta) / denominator);
        }

        double scaleHigh = sum - difference * Cos + beta;
        return new(
            multiplier * (sum + difference * Cos + beta) / scaleHigh,
            -2 * multiplier * (difference + sum * Cos) / scaleHigh,
            multiplier * (sum + difference * Cos - beta) / scaleHigh,
            2 * (difference - sum * Cos) / scaleHigh,
            (sum - difference * Cos - beta) / scaleHigh);
    }
}

/// <summary>
/// Normalized biquad coefficients: numerator B0, B1, B2 and denominator 1, A1, A2.
/// </summary>
public readonly record struct BiquadCoefficients(double B0, double B1, double B2, double A1, double A2)
{
    /// <summary>The magnitude response in decibels at a normalized frequency, given cos(w) and cos(2w).</summary>
    public double ResponseDb(double cosW, double cos2W)
    {
        // |H|^2 for real coefficients, expanded so only cos(w) and cos(2w) are needed; the floors
        // keep the log finite at a zero.
        double numerator = B0 * B0 + B1 * B1 + B2 * B2 + 2 * (B0 * B1 + B1 * B2) * cosW + 2 * B0 * B2 * cos2W;
        double denominator = 1 + A1 * A1 + A2 * A2 + 2 * (A1 + A1 * A2) * cosW + 2 * A2 * cos2W;
        return 10 * Math.Log10(Math.Max(numerator, 1e-30) / Math.Max(denominator, 1e-30));
    }
}

/// <summary>
/// A fixed-shape equalizer design: the filter shapes, the filter gains the sliders drive through
/// them, and the preamp. <see cref="Create"/> computes everything off the realtime thread.
/// </summary>
public sealed class EqualizerDesign
{
    /// <summary>Per-filter gain limit, in decibels.</summary>
    public const double MaxFilterGainDb = 36;

    private readonly BiquadCoefficients[] _coefficients;

    private EqualizerDesign(
        EqualizerBands bands,
        int sampleRate,
        EqualizerFilterShape[] shapes,
        double[] filterGainsDb,
        double preampDb,
        bool isBypass)
    {
        Bands = bands;
        SampleRate = sampleRate;
        Shapes = shapes;
        FilterGainsDb = filterGainsDb;
        PreampDb = preampDb;
        IsBypass = isBypass;
        // 6 dB of preamp gives about 1.995.
        OutputGain = isBypass ? 1 : Math.Pow(10, preampDb / 20);
        _coefficients = new BiquadCoefficients[shapes.Length];
        for (int band = 0; band < shapes.Length; band++)
        {
            _coefficients[band] = shapes[band].At(filterGainsDb[band]);
        }
    }

    public EqualizerBands Bands { get; }
    public int SampleRate { get; }
    public IReadOnlyList<EqualizerFilterShape> Shapes { get; }
    public IReadOnlyList<double> FilterGainsDb { get; }
    public double PreampDb { get; }

    /// <summary>The output factor: 10^(preamp/20), or unity when bypassed.</summary>
    public double OutputGain { get; }

    /// <summary>True when disabled, or enabled with all-zero gains and no preamp; the playback path stays untouched.</summary>
    public bool IsBypass { get; }

    public static EqualizerDesign Create(
        EqualizerBands bands,
        IReadOnlyList<double> sliderGainsDb,
        double preampDb,
        bool enabled,
        int sampleRate,
        EqualizerSolver solver)
    {
        var shapes = solver.Shapes;
        bool flat = sliderGainsDb.All(gain => gain == 0);
        if (!enabled || (flat && preampDb == 0))
        {
            // A bypass design carries zero gains and zero preamp, so its response reads flat
            // whatever the sliders held.
            return new(bands, sampleRate, shapes, new double[shapes.Length], 0, isBypass: true);
        }

        // Slider gains go through the solver to become filter gains; they are not passed through
        // directly.
        double[] gainsDb = flat ? new double[shapes.Length] : solver.Solve(sliderGainsDb);
        return new(bands, sampleRate, shapes, gainsDb, preampDb, isBypass: false);
    }

    /// <summary>The combined response at a frequency in hertz, in decibels, including the preamp.</summary>
    public double ResponseDb(double hertz) => IsBypass ? 0 : BandsResponseDb(hertz) + PreampDb;

    public double BandsResponseDb(double hertz)
    {
        // Frequencies are capped just below Nyquist so the response stays defined above half the
        // sample rate.
        double omega = 2 * Math.PI * Math.Min(hertz, SampleRate * 0.4999) / SampleRate;
        double cosW = Math.Cos(omega);
        double cos2W = Math.Cos(2 * omega);
        double db = 0;
        for (int band = 0; band < Shapes.Count; band++)
        {
            // Zero-gain bands add exactly 0 dB and are skipped.
            if (FilterGainsDb[band] != 0)
            {
                db += _coefficients[band].ResponseDb(cosW, cos2W);
            }
        }
        return db;
    }
}
