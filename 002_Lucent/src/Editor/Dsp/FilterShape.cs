namespace Lucent.Editor.Dsp;

/// <summary>
/// What shape a single biquad section takes.
/// </summary>
public enum FilterShape
{
    /// <summary>
    /// Peak is zero, so an unset shape is a peak.
    /// </summary>
    Peak,
    LowShelf, HighShelf, HighPass, LowPass, Notch,
}
