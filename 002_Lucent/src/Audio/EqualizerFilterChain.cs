namespace Lucent.Audio;

/// <summary>
/// Per-band, per-channel biquad state over planar buffers, with the shapes fixed from the moment
/// the chain is built and a glide moving each band's gain toward its target.
///
/// Coefficients are rebuilt only while a gain has not yet reached its target, and once more when it
/// gets there, so the last rebuild lands on the target itself. Bands resting at zero whose state has
/// decayed below audibility stop being run at all.
/// </summary>
internal sealed class EqualizerFilterChain
{
    private const double SettledDb = 1e-3;
    private const double SilentState = 1e-10;

    private readonly EqualizerFilterShape[] _shapes;
    private readonly int _channels;
    private readonly double[] _current;
    private readonly double[] _target;
    private readonly BiquadCoefficients[] _coefficients;
    private readonly BiquadCoefficients[] _previous; // what the outgoing samples are matched against
    private readonly bool[] _changing;
    private readonly bool[] _active;
    private readonly double[] _state1; // per band, per channel
    private readonly double[] _state2;

    public EqualizerFilterChain(EqualizerDesign design, int channels, bool startFlat = false)
    {
        Bands = design.Bands;
        _shapes = design.Shapes.ToArray();
        _channels = channels;

        int count = _shapes.Length;
        // A chain started flat begins with all gains at zero, so its bands are inactive until
        // SetTargets gives them a nonzero target.
        _current = startFlat ? new double[count] : design.FilterGainsDb.ToArray();
        _target = (double[])_current.Clone();
        _coefficients = new BiquadCoefficients[count];
        _previous = new BiquadCoefficients[count];
        _changing = new bool[count];
        _active = new bool[count];
        _state1 = new double[count * channels];
        _state2 = new double[count * channels];

        for (int band = 0; band < count; band++)
        {
            // Coefficients are built here for the starting gains; later only Glide rebuilds them.
            _coefficients[band] = _shapes[band].At(_current[band]);
            // A band at zero gain is skipped entirely, since no filter state has built up yet.
            _active[band] = _current[band] != 0;
        }
    }

    public EqualizerBands Bands { get; }

    /// <summary>True while at least one gain has not yet reached its target.</summary>
    public bool IsGliding { get; private set; }

    /// <summary>True once this chain has been replaced and is gliding to flat.</summary>
    public bool IsRetired { get; private set; }

    /// <summary>False once every band has come to rest at zero gain and its state has decayed.</summary>
    public bool IsActive
    {
        get
        {
            for (int band = 0; band < _shapes.Length; band++)
            {
                if (_active[band])
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>Moves every band toward the given gain from now on; a band leaving zero starts running again.</summary>
    public void SetTargets(IReadOnlyList<double> gainsDb)
    {
        for (int band = 0; band < _target.Length; band++)
        {
            _target[band] = gainsDb[band];
            // Reactivating keeps the existing state, which was zeroed when the band went inactive.
            if (_target[band] != 0 && !_active[band])
            {
                _active[band] = true;
            }
        }
        // If every target equals its current gain nothing glides, and no coefficients are rebuilt.
        IsGliding = !_current.AsSpan().SequenceEqual(_target);
    }

    /// <summary>Marks the chain as replaced and glides every band toward zero.</summary>
    public void Retire()
    {
        IsRetired = true;
        SetTargets(new double[_target.Length]);
    }

    /// <summary>
    /// Steps one block's worth of glide. A band close enough to its target lands on it exactly,
    /// and its coefficients are rebuilt for the new gain.
    /// </summary>
    public void Glide(double step)
    {
        if (!IsGliding)
        {
            return;
        }

        bool stillMoving = false;
        for (int band = 0; band < _current.Length; band++)
        {
            if (_current[band] != _target[band])
            {
                // Each call closes the same fraction of the remaining gap, so the movement slows
                // as the gain approaches its target.
                _current[band] += (_target[band] - _current[band]) * step;
                // Snapping within 0.001 dB stops the exponential approach from running forever.
                if (Math.Abs(_target[band] - _current[band]) < SettledDb)
                {
                    _current[band] = _target[band];
                }
                else
                {
                    stillMoving = true;
                }

                // Keeping the old coefficients lets Run ramp smoothly from them to the new ones
                // across the next block.
                _previous[band] = _coefficients[band];
                _coefficients[band] = _shapes[band].At(_current[band]);
                _changing[band] = true;
            }
        }
        IsGliding = stillMoving;
    }

    /// <summary>Filters every active band in place. <paramref name="planar"/> is channel-major at <paramref name="stride"/> frames per channel.</summary>
    public void Run(double[] planar, int stride, int length)
    {
        for (int band = 0; band < _shapes.Length; band++)
        {
            if (!_active[band])
            {
                continue;
            }

            // Only a band resting at zero with zero target may be shut off; a band gliding toward
            // zero keeps running.
            bool restingOff = _current[band] == 0 && _target[band] == 0;
            bool silent = true;

            for (int channel = 0; channel < _channels; channel++)
            {
                int index = band * _channels + channel;
                double state1 = _state1[index];
                double state2 = _state2[index];
                int row = channel * stride;

                if (_changing[band])
                {
                    RunChanging(planar, row, length, _previous[band], _coefficients[band], ref state1, ref state2);
                }
                else
                {
                    var (b0, b1, b2, a1, a2) = _coefficients[band];
                    for (int i = 0; i < length; i++)
                    {
                        double x = planar[row + i];
                        // Transposed direct form II; the two state values carry the filter from
                        // one block to the next.
                        double y = b0 * x + state1;
                        state1 = b1 * x - a1 * y + state2;
                        state2 = b2 * x - a2 * y;
                        planar[row + i] = y;
                    }
                }

                // Flushing tiny state values to zero avoids slow denormal arithmetic during
                // silence.
                if (Math.Abs(state1) < 1e-25)
                {
                    state1 = 0;
                }
                if (Math.Abs(state2) < 1e-25)
                {
                    state2 = 0;
                }
                _state1[index] = state1;
                _state2[index] = state2;
                silent &= Math.Abs(state1) < SilentState && Math.Abs(state2) < SilentState;
            }

            // The ramp is consumed by this block; later blocks use the new coefficients directly
            // until the next Glide.
            _changing[band] = false; // the outgoing samples have all been matched against _previous
            if (restingOff && silent)
            {
                _active[band] = false;
                for (int channel = 0; channel < _channels; channel++)
                {
                    _state1[band * _channels + channel] = 0;
                    _state2[band * _channels + channel] = 0;
                }
            }
        }
    }

    /// <summary>
    /// Filters one block of a channel while the coefficients ramp linearly from
    /// <paramref name="from"/> to <paramref name="to"/> across the block, ending exactly on
    /// <paramref name="to"/>.
    /// </summary>
    private static void RunChanging(
        double[] planar,
        int row,
        int length,
        BiquadCoefficients from,
        BiquadCoefficients to,
        ref double s1,
        ref double s2)
    {
        double inverseLength = 1.0 / length;
        var (b0, b1, b2, a1, a2) = from;
        // Each coefficient is stepped before use, so the first sample already moves one step and
        // the last sample uses exactly the target.
        double stepB0 = (to.B0 - b0) * inverseLength;
        double stepB1 = (to.B1 - b1) * inverseLength;
        double stepB2 = (to.B2 - b2) * inverseLength;
        double stepA1 = (to.A1 - a1) * inverseLength;
        double stepA2 = (to.A2 - a2) * inverseLength;

        for (int i = 0; i < length; i++)
        {
            b0 += stepB0;
            b1 += stepB1;
            b2 += stepB2;
            a1 += stepA1;
            a2 += stepA2;

            double x = planar[row + i];
            double y = b0 * x + s1;
            s1 = b1 * x - a1 * y + s2;
            s2 = b2 * x - a2 * y;
            planar[row + i] = y;
        }
    }
}
