using System.Globalization;

namespace Lucent.Audio;

/// <summary>
/// One arrangement of equalizer bands: log-spaced centre frequencies and the labels beside their
/// sliders.
///
/// The 10-, 16- and 31-band arrangements are taken from the ISO third-octave series
/// (1000 Hz * 10^(n/10)) with hand-written labels; any other count is log-spaced between fixed
/// limits and labelled from its computed centres.
/// </summary>
public sealed class EqualizerBands
{
    /// <summary>The slider-count selection's values.</summary>
    public static readonly IReadOnlyList<int> Counts = [4, 8, 16, 24, 32];

    /// <summary>The band sets of the former band counts 3, 5, 10 and 31; null for any other count.</summary>
    public static EqualizerBands Former(int count) => count is 3 or 5 or 10 or 31 ? Create(count) : null;

    /// <summary>
    /// Former counts are not cached; Former builds a new instance each call, so its result never
    /// reference-equals a cached set.
    /// </summary>
    private static readonly Dictionary<int, EqualizerBands> ByCount = Counts.ToDictionary(count => count, Create);

    /// <summary>The selection for a band count, or the nearest offered one.</summary>
    public static EqualizerBands ForCount(int count) =>
        ByCount.TryGetValue(count, out var value)
            ? value
            : ByCount[Counts.OrderBy(candidate => Math.Abs(candidate - count)).First()];

    /// <summary>The classic 10-band arrangement.</summary>
    public static EqualizerBands Classic { get; } = Create(10);

    private EqualizerBands(int count, double[] centres, string[] labels)
    {
        Count = count;
        Centres = centres;
        Labels = labels;
        // The centres need at least two entries; a count below 2 would fail here.
        SpacingOctaves = Math.Log2(centres[1] / centres[0]);
    }

    public int Count { get; }

    /// <summary>Centre frequencies, in hertz, in ascending order.</summary>
    public IReadOnlyList<double> Centres { get; }

    /// <summary>Labels beside the sliders.</summary>
    public IReadOnlyList<string> Labels { get; }

    /// <summary>The ratio between the first two centres, in octaves.</summary>
    public double SpacingOctaves { get; }

    private static EqualizerBands Create(int count)
    {
        double[] centres;
        string[] labels = null;
        switch (count)
        {
            case 10:
                // Exponents -15, -12 up to 12 give 31.6 Hz, 63.1 Hz and so on up to 15.8 kHz.
                centres = IsoSeries(-15, 12, 3);
                labels = ["31", "63", "125", "250", "500", "1k", "2k", "4k", "8k", "16k"];
                break;
            case 31:
                centres = IsoSeries(-17, 13, 1);
                labels = ["20", "25", "31", "40", "50", "63", "80", "100", "125", "160", "200", "250", "315", "400",
                          "500", "630", "800", "1k", "1.2k", "1.6k", "2k", "2.5k", "3.1k", "4k", "5k", "6.3k", "8k",
                          "10k", "12k", "16k", "20k"];
                break;
            case 16:
                centres = IsoSeries(-17, 13, 2);
                labels = ["20", "31", "50", "80", "125", "200", "315", "500", "800", "1.2k", "2k", "3.1k", "5k",
                          "8k", "12k", "20k"];
                break;
            default:
                // Any other count is log-spaced between limits chosen per count.
                var (lowest, highest) = count switch
                {
                    3 => (100d, 10000d),
                    4 => (80d, 10000d),
                    5 => (63d, 16000d),
                    8 => (50d, 16000d),
                    _ => (20d, 20000d),
                };
                centres = LogSpaced(lowest, highest, count);
                break;
        }
        // Hand-written labels take precedence; only computed layouts are labelled from their
        // centres.
        labels ??= centres.Select(FormatFrequency).ToArray();
        return new(count, centres, labels);
    }

    /// <summary>The ISO third-octave marks between two exponents, every <paramref name="step"/>th one.</summary>
    private static double[] IsoSeries(int first, int last, int step)
    {
        var values = new List<double>();
        for (int exponent = first; exponent <= last; exponent += step)
        {
            values.Add(1000 * Math.Pow(10, exponent / 10.0));
        }
        return [.. values];
    }

    private static double[] LogSpaced(double lowest, double highest, int count)
    {
        var centres = new double[count];
        for (int index = 0; index < count; index++)
        {
            // With count 4 between 80 and 10000 Hz the ratio steps by 125^(1/3), about 5, giving
            // 80, 400, 2000 and 10000 Hz. A count of 1 would divide by zero here.
            centres[index] = lowest * Math.Pow(highest / lowest, index / (double)(count - 1));
        }
        return centres;
    }

    private static double RoundTo(double value, int significantFigures)
    {
        // Two significant figures: 437 becomes 440 and 3.16 becomes 3.2.
        double scale = Math.Pow(10, significantFigures - 1 - (int)Math.Floor(Math.Log10(value)));
        return Math.Round(value * scale) / scale;
    }

    /// <summary>A short label for a frequency: whole hertz below 1 kHz, otherwise kilohertz with a "k" suffix.</summary>
    public static string FormatFrequency(double hertz)
    {
        if (hertz < 1000)
        {
            // Below 100 Hz whole hertz are kept, so 31.6 shows as 32, while 437 rounds to 440.
            return (hertz < 100 ? Math.Round(hertz) : RoundTo(hertz, 2)).ToString("0", CultureInfo.InvariantCulture);
        }

        double kilohertz = hertz / 1000;
        // Below 10 kHz one decimal is kept, so 3162 Hz shows as 3.2k and 12589 Hz as 13k.
        return (kilohertz < 10 ? RoundTo(kilohertz, 2).ToString("0.#", CultureInfo.InvariantCulture) : Math.Round(kilohertz).ToString("0", CultureInfo.InvariantCulture)) + "k";
    }
}
