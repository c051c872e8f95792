namespace Lucent.Layout;

/// <summary>
/// A timed scroll of a list from one offset to another. A distance of up
/// to a couple of screens keeps the classic glide, every pixel of it seen;
/// a longer one takes a little more time for every doubling of distance,
/// up to a cap, and crosses only as much as its pace allows, leaving from
/// the start and arriving at the end while skipping the middle. Pure, with
/// no window in it.
/// </summary>
/// <param name="Travel">
/// how much of the distance the glide really passes through, the distance
/// itself where the glide is short enough to cross whole
/// </param>
public readonly record struct ScrollGlide(double From, double To, TimeSpan Duration, double Travel)
{
    /// <summary>the length of the classic glide, kept as it is for a jump of up to two screens</summary>
    public static readonly TimeSpan Short = TimeSpan.FromMilliseconds(380);

    /// <summary>the longest a scroll is ever given</summary>
    public static readonly TimeSpan Longest = TimeSpan.FromMilliseconds(850);

    /// <summary>how long the list is left be after the player has been at it</summary>
    public static readonly TimeSpan HoldAfterUserScroll = TimeSpan.FromSeconds(4);

    /// <summary>up to this, in screens of travel, the scroll is short enough to be seen whole</summary>
    private const double NearScreens = 2;

    /// <summary>how fast the longer glide may travel at its peak, in screens a second</summary>
    public const double TopSpeed = 20;

    /// <summary>how much faster a glide peaks than its average pace</summary>
    private const double PeakOverAverage = 3;

    /// <summary>how much longer a glide is for every doubling of distance past that</summary>
    private static readonly TimeSpan PerDoubling = TimeSpan.FromMilliseconds(90);

    /// <summary>
    /// the offset that puts the middle of a row in the middle of the view,
    /// held between the top of the list and the furthest it can scroll
    /// </summary>
    public static double CenteredOffset(double rowTop, double rowHeight, double viewport, double extent) =>
        Math.Clamp(rowTop + rowHeight / 2 - viewport / 2, 0, Math.Max(0, extent - viewport));

    /// <summary>
    /// the glide between two offsets for a view of such and such a size,
    /// the whole of the distance crossed where the pace allows it
    /// </summary>
    public static ScrollGlide Between(double from, double to, double viewport)
    {
        // Dividing by at least one avoids division by zero or a huge count when the viewport size
        // is zero or below one.
        var screens = Math.Abs(to - from) / Math.Max(1, viewport);
        // Past two screens the time grows by the log of the distance, capped by Longest. At eight
        // screens that is 380 + 90 × 2 = 560 ms.
        var duration = screens <= NearScreens
            ? Short
            : TimeSpan.FromTicks(Math.Min(Longest.Ticks,
                Short.Ticks + (long)(PerDoubling.Ticks * Math.Log2(screens / NearScreens))));
        var distance = Math.Abs(to - from);
        // the glide crosses no more than its average pace allows, the curve
        // peaking about PeakOverAverage times that pace
        var top = TopSpeed * Math.Max(1, viewport) * duration.TotalSeconds / PeakOverAverage;
        return new ScrollGlide(from, to, duration, Math.Min(distance, top));
    }

    /// <summary>whether the glide runs longer than one classic glide, and so speeds up and eases in the end</summary>
    public bool IsLong => Duration > Short;

    /// <summary>whether the glide passes through less than the whole distance and so jumps over the middle</summary>
    public bool SkipsMiddle => Travel < Math.Abs(To - From);

    /// <summary>where in the distance the glide stands once some time of it has gone</summary>
    public double At(TimeSpan elapsed)
    {
        // Clamping keeps the position at the start before time zero and at the end after the
        // duration.
        var along = Math.Clamp(elapsed / Duration, 0, 1);
        // Long glides use a cubic ease in and out, and the classic glide uses a cubic ease out;
        // both run from 0 to 1 as along runs from 0 to 1.
        var eased = IsLong
            ? along < 0.5 ? 4 * along * along * along : 1 - Math.Pow(2 - 2 * along, 3) / 2
            : 1 - Math.Pow(1 - along, 3);
        if (!SkipsMiddle)
        {
            return From + (To - From) * eased;
        }
        // the first half of the travel leaves from the start, the second
        // half arrives at the end
        var through = Travel * eased;
        var direction = Math.Sign(To - From);
        // At the halfway point of the travel the offset jumps from near From to near To, and the
        // untravelled middle is never shown.
        return through <= Travel / 2 ? From + direction * through : To - direction * (Travel - through);
    }

    public bool IsDone(TimeSpan elapsed) => elapsed >= Duration;
}
