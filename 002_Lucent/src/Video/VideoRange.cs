namespace Lucent.Video;

/// <summary>
/// What to keep of a video -- a start and an end time.
/// </summary>
public readonly record struct VideoRange(double Start, double End)
{
    /// <summary>How long the range is.</summary>
    public double Length => End - Start;
}
