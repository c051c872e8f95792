namespace Lucent.Layout;

/// <summary>An axis-aligned rectangle, device-independent units, origin top-left. Immutable.</summary>
public readonly record struct TileRect(double Left, double Top, double Width, double Height)
{
    /// <summary>
    /// Right and Bottom are not clamped, so a negative Width or Height puts Right left of Left.
    /// </summary>
    public double Right => Left + Width;
    public double Bottom => Top + Height;
    /// <summary>
    /// Negative sides count as zero, so a flipped rectangle has area 0 rather than a positive
    /// product; for example, width -3 and height 4 gives 0, not -12.
    /// </summary>
    public double Area => Math.Max(0, Width) * Math.Max(0, Height);

    /// <summary>True when the two rectangles share any area (a one-unit seam either side is
    /// tolerated — lying hard against a neighbour is not an overlap).</summary>
    public bool Overlaps(TileRect other) =>
        Left < other.Right - 1 && other.Left < Right - 1 &&
        Top < other.Bottom - 1 && other.Top < Bottom - 1;

    /// <summary>True when this sits wholly inside <paramref name="outer"/>, to within a unit.</summary>
    public bool IsInside(TileRect outer) =>
        Left >= outer.Left - 1 && Top >= outer.Top - 1 &&
        Right <= outer.Right + 1 && Bottom <= outer.Bottom + 1;
}
