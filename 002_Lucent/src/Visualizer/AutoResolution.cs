namespace Lucent.Visualizer;

/// <summary>
/// Trades resolution for frame rate, automatically: seven levels from full
/// size down to about a quarter, falling when delivered frames stop keeping up
/// with the display and climbing back once they have kept up steadily for a
/// while. The level each preset settles on is remembered.
///
/// Measured over half-second windows, so one slow frame does not change anything.
/// </summary>
public sealed class AutoResolution
{
    /// <summary>The seven levels, as shares of full resolution.</summary>
    private static readonly double[] Shares = [1.0, 0.8, 0.64, 0.512, 0.41, 0.33, 0.26];
    private const double MeasureSeconds = 0.5;
    private const int SlowMeasurementsToStepDown = 2;
    /// <summary>How long has to pass with smooth frames before climbing back.</summary>
    private const double GoodSecondsToStepUp = 2;
    /// <summary>A gap this long between frames is a pause, not a slow frame.</summary>
    private const double PausedGapSeconds = 0.9;
    /// <summary>How long after a preset change frames are ignored.</summary>
    private const double SettleSeconds = 1.0;

    private readonly Dictionary<int, int> _settled = [];

    private int _step;
    private int _tooSlowStep = -1;
    private int _lastTooSlow = -1;
    /// <summary>Where a climb just came from, so a fall straight back is not answered.</summary>
    private int _cameUpFrom = -1;
    /// <summary>
    /// Seconds a step that proved too slow stays barred from climbing back to.
    /// </summary>
    private double _forgetSeconds = 30;
    private double _tooSlowUntil;
    private double _ignoreUntil;
    private int _preset = int.MinValue;
    private double _measureStart = -1;
    private double _lastFrame = -1;
    private int _frames;
    private int _slowMeasurements;
    private double _goodSeconds;

    /// <summary>The share of full resolution the renderer should draw at.</summary>
    public double PixelShare => Shares[_step];

    /// <summary>
    /// One frame rendered at <paramref name="now"/> on a display refreshing at
    /// <paramref name="refreshRate"/>. Returns whether the renderer should
    /// reallocate its targets.
    /// </summary>
    public bool Frame(double now, int refreshRate, int preset)
    {
        if (preset != _preset)
        {
            _preset = preset;
            _lastFrame = now;
            // An unseen preset starts at step 0, full size.
            var remembered = _settled.GetValueOrDefault(preset);

            // Coming back to a preset starts where it last settled, and holds
            // there for a while before trying to climb past it.
            _forgetSeconds = 30;
            // The step above the remembered one is barred for the forget time, so the settled
            // level holds.
            _tooSlowStep = remembered - 1;
            _lastTooSlow = remembered - 1;
            _cameUpFrom = -1;
            _tooSlowUntil = now + _forgetSeconds;
            _ignoreUntil = now + SettleSeconds;
            // Only an actual size change asks for new targets.
            var changed = _step != remembered;
            _step = remembered;
            Restart();
            return changed;
        }

        var gap = _lastFrame < 0 ? 0 : now - _lastFrame;
        _lastFrame = now;

        // After a change or a pause the window restarts, so the stall isn't read as a slow
        // stretch.
        if (now < _ignoreUntil || gap > PausedGapSeconds)
        {
            Restart();
            return false;
        }

        if (_measureStart < 0)
        {
            // The first frame only opens the window; frames are counted from the next one.
            _measureStart = now;
            _frames = 0;
            return false;
        }
        _frames++;

        var elapsed = now - _measureStart;
        if (elapsed < MeasureSeconds) return false;

        // Keeping up means ninety percent of the display's refresh, counted up to 60.
        var keeps = Math.Clamp(refreshRate, 24, 60) * 0.9;

        var perSecond = _frames / elapsed;
        _measureStart = now;
        _frames = 0;

        if (_tooSlowStep >= 0 && now >= _tooSlowUntil)
            _tooSlowStep = -1;

        if (perSecond < keeps)
        {
            _goodSeconds = 0;

            _slowMeasurements++;
            // One slow window alone never steps down, nor can the smallest step go lower.
            if (_slowMeasurements < SlowMeasurementsToStepDown
                || _step == Shares.Length - 1) return false;

            var down = _step + 1;

            // Straight back down past the last climb is the climb failing, so
            // the ladder goes to what it already knew can run rather than
            // probing for it one rung and one measurement at a time.
            if (_cameUpFrom > _step)
            {
                down = _cameUpFrom;
            }
            else
            {
                // Otherwise go straight to the step that should keep up, taking
                // the frame time as proportional to the pixels drawn.
                var needed = Shares[_step] * Math.Sqrt(perSecond / keeps);
                down = _step + 1;
                while (down < Shares.Length - 1 && Shares[down] > needed) down++;
            }

            // Falling from the same step again doubles how long it stays
            // barred, up to five minutes.
            if (_step == _lastTooSlow) _forgetSeconds = Math.Min(_forgetSeconds * 2, 300);
            _tooSlowStep = _step;
            _lastTooSlow = _step;
            _tooSlowUntil = now + _forgetSeconds;

            _step = down;
            _cameUpFrom = -1;
            _settled[_preset] = _step;
            Restart();
            return true;
        }

        _slowMeasurements = 0;
        _goodSeconds += elapsed;
        // Climbs one step at a time, never onto a step still barred.
        if (_step == 0 || _goodSeconds < GoodSecondsToStepUp || _step - 1 <= _tooSlowStep)
            return false;

        // Remember where the climb came from, so a failed climb falls straight back.
        _cameUpFrom = _step;
        _step--;
        _settled[_preset] = _step;
        Restart();
        return true;
    }

    private void Restart()
    {
        _measureStart = -1;
        _frames = 0;
        _slowMeasurements = 0;
        _goodSeconds = 0;
    }
}
