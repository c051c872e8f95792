namespace Lucent.Audio;

/// <summary>
/// Works out the gain of every filter behind an equalizer curve, so that the music
/// actually follows the curve instead of just having something like it.
///
/// <para>
/// Each slider is a biquad peak (or shelf) filter, and the filters add up on a dB
/// scale. So the gains cannot be copied straight off: neighbouring filters overlap, and
/// copied gains stack up well past what each slider asked for.
/// </para>
///
/// <para>
/// This finds the gains which make the <em>combined</em> response pass through the
/// curve. It works out how much each filter moves the combined response at a set of
/// fitting points, then fits those movements together by least squares, and repeats a
/// few times as the gains change. The combined response at a fitting point has a closed
/// form (<see cref="BiquadCoefficients"/> works through it), so this needs no audio to
/// run through the filters.
/// </para>
/// </summary>
public sealed class EqualizerSolver
{
    /// <summary>The gain each filter is probed at, in dB.</summary>
    private const double ProbeGainDb = 12;

    /// <summary>
    /// Each refinement re-measures the combined response at the new gains and corrects the
    /// remaining error; the loop runs Refinements + 1 correction steps but only Refinements
    /// re-measurements.
    /// </summary>
    private const int Refinements = 6;

    /// <summary>Extra fitting points between two sliders, spaced a third of the band spacing apart.</summary>
    private const int PointsBetween = 2;

    /// <summary>
    /// How strongly those in-between points count against the sliders themselves.
    /// The sliders must stay exact; the in-between points only steer the bits the
    /// sliders leave free.
    /// </summary>
    private const double BetweenWeight = 0.1;

    /// <summary>
    /// The filters that actually do something. A filter whose centre sits too close to
    /// the Nyquist frequency is left out of the solving entirely.
    /// </summary>
    private readonly int[] _usedFilters;

    /// <summary>Fitting points, as frequency and their cosine and twin cosine.</summary>
    private readonly double[] _fitHertz;
    private readonly double[] _fitCosW;
    private readonly double[] _fitCos2W;

    /// <summary>
    /// How a change of each filter's gain is spread over the fitting points. Built once
    /// here, because none of it depends on the gains the user has chosen.
    /// </summary>
    private readonly double[,] _projection;

    /// <summary>
    /// The band centres are assumed to be at least one and in ascending order; with no usable
    /// slider below the Nyquist limit, the fitting points cannot be placed.
    /// </summary>
    public EqualizerSolver(EqualizerBands bands, int sampleRate)
    {
        Bands = bands;
        SampleRate = sampleRate;

        int count = bands.Count;
        double spacing = bands.SpacingOctaves;

        // Deliberately a little sharper than the spacing of the bands themselves.
        double q = spacing * 1.3;

        // One more slot than there are bands, for the extra low peak, which always sits at index
        // count.
        var shapes = new EqualizerFilterShape[count + 1];
        var usable = new bool[count + 1];
        for (int band = 0; band < count; band++)
        {
            double centre = bands.Centres[band];
            EqualizerFilterKind kind;
            double filterCentre;
            if (band == 0)
            {
                kind = EqualizerFilterKind.LowShelf;
                // Shelves are moved half a band spacing inward, so their transition lies between
                // the outer slider and its neighbour; with a one-octave spacing, a 31 Hz shelf is
                // set at about 44 Hz.
                filterCentre = centre * Math.Pow(2, spacing / 2);
            }
            else if (band == count - 1)
            {
                kind = EqualizerFilterKind.HighShelf;
                filterCentre = centre / Math.Pow(2, spacing / 2);
            }
            else
            {
                kind = EqualizerFilterKind.Peak;
                filterCentre = centre;
            }

            // Both the band's centre and the filter's own centre must sit safely below
            // the Nyquist frequency.
            usable[band] = centre < sampleRate * 0.46 && filterCentre < sampleRate * 0.46;

            // An unusable filter's shape is never evaluated, but it still gets a valid centre.
            shapes[band] = new EqualizerFilterShape(kind, usable[band] ? filterCentre : 1000, q, sampleRate);
        }

        // An extra peak one band spacing below the lowest slider. This band does not exist
        // on the user's equalizer; it is here purely to help steer the lowest frequencies,
        // and it is only used when its centre is at least 8 Hz.
        double extraCentre = bands.Centres[0] / Math.Pow(2, spacing);
        // For example, a lowest slider at 31 Hz with one-octave spacing puts the extra peak at
        // 15.5 Hz, which is kept; at 12 Hz it would be 6 Hz and dropped.
        usable[count] = extraCentre >= 8;

        // The same Q as the band filters.
        shapes[count] = new EqualizerFilterShape(
            EqualizerFilterKind.Peak,
            usable[count] ? extraCentre : 1000,
            q,
            sampleRate);
        Shapes = shapes;

        // Solver indexes run over this list only, so filter i in the matrices below is
        // Shapes[_usedFilters[i]].
        _usedFilters = Enumerable.Range(0, count + 1).Where(filter => usable[filter]).ToArray();

        // Fitting points: each usable slider, plus points spread between and beyond them
        // so that the curve is followed between the sliders as well as at them.
        int[] bandFilters = _usedFilters.Where(filter => filter < count).ToArray();

        var fitHertz = new List<double>();
        var weights = new List<double>();

        // Only the points beyond the outer sliders pass through here; points outside 10 Hz to the
        // usable top are dropped rather than fitted.
        void Keep(double hertz)
        {
            if (hertz >= 10 && hertz < sampleRate * 0.46)
            {
                fitHertz.Add(hertz);
                weights.Add(BetweenWeight);
            }
        }

        // Three points below the lowest usable slider, at one, two thirds and one third of a band
        // spacing down, so the extra low peak has something to fit.
        for (int step = PointsBetween + 1; step >= 1; step--)
            Keep(bands.Centres[bandFilters[0]] / Math.Pow(2, spacing * step / (PointsBetween + 1)));

        for (int index = 0; index < bandFilters.Length; index++)
        {
            double centre = bands.Centres[bandFilters[index]];

            fitHertz.Add(centre);
            weights.Add(1);

            // In-between points are only added inside the slider range; beyond the top slider they
            // go through Keep, so none land above the usable limit.
            if (index + 1 < bandFilters.Length)
            {
                for (int between = 1; between <= PointsBetween; between++)
                {
                    fitHertz.Add(centre * Math.Pow(2, spacing * between / (PointsBetween + 1)));
                    weights.Add(BetweenWeight);
                }
            }
        }

        for (int step = 1; step <= PointsBetween; step++)
            Keep(bands.Centres[bandFilters[bandFilters.Length - 1]] * Math.Pow(2, spacing * step / (PointsBetween + 1)));

        double Cosine(double hertz) => Math.Cos(2 * Math.PI * hertz / sampleRate);
        double TwinCosine(double hertz) => Math.Cos(4 * Math.PI * hertz / sampleRate);

        _fitHertz = fitHertz.ToArray();
        _fitCosW = _fitHertz.Select(Cosine).ToArray();
        _fitCos2W = _fitHertz.Select(TwinCosine).ToArray();

        // How much each filter's gain moves the response at each fitting point, per dB
        // of that gain, measured at the probe gain.
        int filters = _usedFilters.Length;
        int points = _fitHertz.Length;
        var probe = new double[points, filters];

        for (int filter = 0; filter < filters; filter++)
        {
            // Peak and shelf responses in dB are not linear in gain, so this slope is only an
            // approximation; the refinement passes in Solve correct what it misses.
            BiquadCoefficients atProbe = shapes[_usedFilters[filter]].At(ProbeGainDb);
            for (int point = 0; point < points; point++)
                probe[point, filter] = atProbe.ResponseDb(_fitCosW[point], _fitCos2W[point]) / ProbeGainDb;
        }

        // The weighted normal equations of the least-squares fit: how much every pair of
        // filters overlaps over the fitting points.
        var overlap = new double[filters, filters];
        for (int filter = 0; filter < filters; filter++)
        {
            for (int other = 0; other < filters; other++)
            {
                double sum = 0;
                for (int point = 0; point < points; point++)
                    sum += probe[point, filter] * weights[point] * probe[point, other];
                overlap[filter, other] = sum;
            }
        }

        // The matrix has one row per usable filter; it needs at least as many fitting points as
        // filters for the fit to have a unique answer.
        double[,] inverse = Invert(overlap);

        // How an error at each fitting point turns into a change of each filter's request.
        _projection = new double[filters, points];
        for (int filter = 0; filter < filters; filter++)
            for (int point = 0; point < points; point++)
            {
                double sum = 0;
                for (int other = 0; other < filters; other++)
                    sum += inverse[filter, other] * probe[point, other];
                // Folding the weights in here means Solve only has to multiply this by the error
                // vector.
                _projection[filter, point] = sum * weights[point];
            }
    }

    /// <summary>The band layout the solver was built for.</summary>
    public EqualizerBands Bands { get; }

    /// <summary>The sample rate the filters were built for.</summary>
    public int SampleRate { get; }

    /// <summary>
    /// The base filter behind each band, in band order, followed by the lowest-frequency
    /// filter that only helps the bass line up.
    /// </summary>
    public EqualizerFilterShape[] Shapes { get; }

    /// <summary>
    /// Gains which make the combined response pass through a curve.
    /// </summary>
    public double[] Solve(System.Collections.Generic.IReadOnlyList<double> sliderGainsDb)
    {
        int filters = _usedFilters.Length;
        int points = _fitHertz.Length;

        // The curve the combined response should pass through: whatever height the user
        // asked for at each fitting point, read off the curve through the sliders.
        EqualizerCurve shape = EqualizerCurve.FromBands(Bands, sliderGainsDb);
        // The curve is sampled from the raw sliders, so unusable bands still shape the curve even
        // though their filters are left at 0.
        double[] wanted = _fitHertz.Select(shape.GainAt).ToArray();

        var request = new double[filters];
        var coefficients = new BiquadCoefficients[filters];

        // Start with every filter at zero, so the whole curve is still to be reached.
        var error = (double[])wanted.Clone();

        for (int pass = 0; pass <= Refinements; pass++)
        {
            for (int filter = 0; filter < filters; filter++)
            {
                double step = 0;
                for (int point = 0; point < points; point++)
                    step += _projection[filter, point] * error[point];
                // Each gain is held within ±36 dB, so a fit that cannot be met never runs away.
                request[filter] = Math.Clamp(request[filter] + step, -EqualizerDesign.MaxFilterGainDb, EqualizerDesign.MaxFilterGainDb);
            }

            // The last pass applies its correction without re-measuring, since nothing follows
            // that would use the new error.
            if (pass == Refinements) break;

            for (int filter = 0; filter < filters; filter++)
                coefficients[filter] = Shapes[_usedFilters[filter]].At(request[filter]);

            for (int point = 0; point < points; point++)
            {
                double response = 0;
                for (int filter = 0; filter < filters; filter++)
                    // A filter whose request is still 0 contributes nothing.
                    if (request[filter] != 0)
                        response += coefficients[filter].ResponseDb(_fitCosW[point], _fitCos2W[point]);

                error[point] = wanted[point] - response;
            }
        }

        // Gains for every filter, including the extra low peak and any that sit above the
        // usable frequency range, put back into the equalizer's band order.
        var gains = new double[Shapes.Length];
        for (int filter = 0; filter < filters; filter++)
        {
            double gain = request[filter];
            // Values within 0.0001 dB of zero are snapped to exactly 0, so the filter can be
            // treated as switched off.
            gains[_usedFilters[filter]] = Math.Abs(gain) < 0.0001 ? 0 : gain;
        }

        return gains;
    }

    /// <summary>
    /// Inverts a square matrix by row reduction with partial pivoting.
    /// </summary>
    private static double[,] Invert(double[,] matrix)
    {
        int n = matrix.GetLength(0);
        var working = (double[,])matrix.Clone();
        var inverse = new double[n, n];
        for (int i = 0; i < n; i++) inverse[i, i] = 1;

        for (int col = 0; col < n; col++)
        {
            // Bring up the largest remaining entry in this column, so that no tiny
            // pivot ever divides the rest of the work on floating point rounding noise.
            int best = col;
            for (int row = col + 1; row < n; row++)
                if (Math.Abs(working[row, col]) > Math.Abs(working[best, col])) best = row;

            if (best != col)
                for (int i = 0; i < n; i++)
                {
                    (working[col, i], working[best, i]) = (working[best, i], working[col, i]);
                    (inverse[col, i], inverse[best, i]) = (inverse[best, i], inverse[col, i]);
                }

            double pivot = working[col, col];
            for (int i = 0; i < n; i++)
            {
                working[col, i] /= pivot;
                inverse[col, i] /= pivot;
            }

            for (int row = 0; row < n; row++)
            {
                // Rows already zero in this column need no elimination.
                if (row == col || working[row, col] == 0) continue;

                double factor = working[row, col];
                for (int i = 0; i < n; i++)
                {
                    working[row, i] -= factor * working[col, i];
                    inverse[row, i] -= factor * inverse[col, i];
                }
            }
        }

        return inverse;
    }
}
