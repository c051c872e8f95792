namespace Lucent.Editor;

/// <summary>
/// How the gain moves across a fade.
/// </summary>
public enum FadeShape
{
    /// <summary>
    /// SCurve comes first, so it is the default value of an unset field of this type.
    /// </summary>
    SCurve,
    Linear,
    FastStart,
    SlowStart,
    EqualPower,
}
