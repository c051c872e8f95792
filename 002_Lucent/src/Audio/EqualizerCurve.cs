namespace Lucent.Audio;

/// <summary>
/// One point of an equalizer curve: how loud the music should be at a frequency,
/// relative to 0 dB.
/// </summary>
public readonly record struct EqualizerPoint(double Hertz, double GainDb);

/// <summary>
/// A smooth curve built out of points, and the way the equalizer samples it at its bands.
/// </summary>
/// <remarks>
/// The curve is a monotone cubic Hermite curve over octaves: its slope at each inner point
/// is the average of the chords either side of it, zero where the curve turns around, and
/// then limited (Fritsch-Carlson) so that it does not overshoot between its points.
/// </remarks>
public sealed class EqualizerCurve
{
    private readonly double[] _octaves;
    private readonly double[] _gains;
    private readonly double[] _slopes;

    /// <param name="points">At least a point, at distinct, positive frequencies.</param>
    public EqualizerCurve(IEnumerable<EqualizerPoint> points)
    {
        // Points at zero or negative frequencies are dropped, since their octave would be
        // undefined; equal frequencies would give a zero span and a division by zero.
        var sorted = points.Where(point => point.Hertz > 0).OrderBy(point => point.Hertz).ToArray();
        Points = sorted;

        _octaves = sorted.Select(point => Math.Log2(point.Hertz)).ToArray();
        _gains = sorted.Select(point => point.GainDb).ToArray();
        _slopes = MonotoneSlopes(_octaves, _gains);
    }

    /// <summary>The points, from lowest frequency to highest.</summary>
    public IReadOnlyList<EqualizerPoint> Points { get; }

    /// <summary>
    /// How loud the curve is at this frequency, in dB, held flat beyond its end
    /// points at the gain of the nearest of them.
    /// </summary>
    public double GainAt(double hertz)
    {
        int count = _octaves.Length;
        if (count == 0) return 0;

        double octave = Math.Log2(hertz);
        // A single point gives a flat curve at its gain.
        if (count == 1 || octave <= _octaves[0]) return _gains[0];
        if (octave >= _octaves[count - 1]) return _gains[count - 1];

        int index = Array.BinarySearch(_octaves, octave);
        // An exact hit on a point returns its gain without interpolating.
        if (index >= 0) return _gains[index];

        // After this, index is the point just below the frequency, and index + 1 the one just
        // above it.
        index = ~index - 1;

        double span = _octaves[index + 1] - _octaves[index];
        double t = (octave - _octaves[index]) / span;

        double t2 = t * t, t3 = t2 * t;
        // Standard cubic Hermite basis; the slopes are per octave, so they are scaled by the span
        // in octaves.
        return (2 * t3 - 3 * t2 + 1) * _gains[index]
             + (t3 - 2 * t2 + t) * span * _slopes[index]
             + (-2 * t3 + 3 * t2) * _gains[index + 1]
             + (t3 - t2) * span * _slopes[index + 1];
    }

    /// <summary>
    /// The curve, sampled at each band's centre: the gain the equalizer asks of that
    /// filter. Rounded to the nearest half decibel, within ±12 dB.
    /// </summary>
    public double[] Sample(EqualizerBands bands)
    {
        return bands.Centres.Select(hertz =>
                Math.Clamp(Math.Round(GainAt(hertz) * 2) / 2, -Equalizer.MaxGainDb, Equalizer.MaxGainDb))
            .ToArray();
    }

    /// <summary>
    /// The curve through a set of sliders: each slider is a point at its band's centre and
    /// the height the listener set; missing sliders count as 0 dB.
    /// </summary>
    public static EqualizerCurve FromBands(EqualizerBands bands, IReadOnlyList<double> gainsDb) =>
        new(bands.Centres.Select((hertz, band) => new EqualizerPoint(hertz, band < gainsDb.Count ? gainsDb[band] : 0)));

    /// <summary>
    /// Tangents for a monotone cubic Hermite curve through the points.
    /// </summary>
    private static double[] MonotoneSlopes(double[] x, double[] y)
    {
        int n = x.Length;
        var slope = new double[n];
        if (n < 2) return slope;

        var chord = new double[n - 1];
        for (int i = 0; i < n - 1; i++) chord[i] = (y[i + 1] - y[i]) / (x[i + 1] - x[i]);

        for (int i = 1; i < n - 1; i++)
            // Zero where the curve turns around, so it never overshoots its points.
            slope[i] = chord[i - 1] * chord[i] <= 0 ? 0 : (chord[i - 1] + chord[i]) / 2;

        for (int i = 0; i < n - 1; i++)
        {
            // A flat segment forces both end slopes to zero, which keeps that segment flat.
            if (chord[i] == 0) { slope[i] = slope[i + 1] = 0; continue; }

            double a = slope[i] / chord[i], b = slope[i + 1] / chord[i];
            double length = a * a + b * b;
            // Fritsch-Carlson: when the scaled slopes fall outside the circle of radius 3, they
            // are pulled back onto it so the segment stays monotone; slopes of 4 and 4 times the
            // chord become about 2.12 each.
            if (length > 9)
            {
                double t = 3 / Math.Sqrt(length);
                slope[i] = t * a * chord[i];
                slope[i + 1] = t * b * chord[i];
            }
        }

        return slope;
    }
}
