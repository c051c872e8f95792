namespace Lucent.Visualizer;

/// <summary>
/// Counts the flashes a look has just produced, against the threshold for
/// photosensitive epilepsy: no more than three flashes in any one second.
/// A swing is a change in brightness of at least <see cref="Swing"/> away from
/// the last extreme, in the opposite direction to the swing before; two swings
/// make a flash, so a single step counts as only half of one.
///
/// The time per frame is given by the caller, so how fast the preview redraws
/// never changes what this counts.
/// </summary>
public sealed class FlashCheck
{
    public const double Swing = 0.1;
    public const double MostFlashesPerSecond = 3;

    /// <summary>
    /// Start at the extremes so the first sample sets both.
    /// </summary>
    private double _darkest = double.MaxValue;
    private double _brightest = double.MinValue;
    private int _direction;
    private double _extreme;
    public int Frames { get; private set; }
    public int Swings { get; private set; }
    private readonly List<int> _swingFrames = new();

    public void Add(double brightness)
    {
        Frames++;
        if (_direction == 0)
        {
            _darkest = Math.Min(_darkest, brightness);
            _brightest = Math.Max(_brightest, brightness);
            // Until the first swing, any 0.1 move away from the range seen so far sets the
            // direction.
            if (brightness - _darkest >= Swing || _brightest - brightness >= Swing)
            {
                _direction = brightness - _darkest >= Swing ? 1 : -1;
                _extreme = brightness;
                Swings++;
                _swingFrames.Add(Frames);
            }
            return;
        }
        // Continuing the same way only moves the extreme further; no swing.
        if ((brightness - _extreme) * _direction > 0)
        {
            _extreme = brightness;
            return;
        }
        if (Math.Abs(brightness - _extreme) < Swing) return;
        _direction = -_direction;
        _extreme = brightness;
        Swings++;
        _swingFrames.Add(Frames);
    }

    public double FlashesPerSecond(double frameSeconds) =>
        Frames < 2 ? 0 : Math.Max(Swings / 2.0 / ((Frames - 1) * frameSeconds), MostSwingsInOneSecond(frameSeconds) / 2.0);

    private int MostSwingsInOneSecond(double frameSeconds)
    {
        int most = 0;
        for (int start = 0, end = 0; end < _swingFrames.Count; end++)
        {
            while ((_swingFrames[end] - _swingFrames[start]) * frameSeconds >= 1) start++;
            most = Math.Max(most, end - start + 1);
        }
        return most;
    }

    public bool IsStrobing(double frameSeconds) => FlashesPerSecond(frameSeconds) > MostFlashesPerSecond;
}
