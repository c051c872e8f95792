namespace Lucent.Layout;

/// <summary>
/// The tiling of the panels over a screen of a given size, as full
/// screen uses it: the ordinary arrangement with every lock taken away
/// and the player's swaps replayed on top, and the sizes of screen at
/// which every panel still fits. Pure, no window in it.
/// </summary>
public static class SingleWindowLayout
{
    /// <summary>the smallest either side of the screen is ever searched down to</summary>
    public const double SmallestSide = 200;

    /// <summary>the largest either side of the screen is tried at while the smallest size is searched for</summary>
    private const double LargestSide = 8000;

    /// <summary>how close the search gets to the smallest size, in pixels of the screen</summary>
    private const double Step = 8;

    /// <summary>
    /// the places of the panels on a screen of this size, their locks
    /// taken away and the remembered swaps applied on top
    /// </summary>
    public static TileResult Arrange(double width, double height,
        IReadOnlyList<TileWindow> panels, TileStyle style,
        IReadOnlyList<List<string>> swaps)
    {
        // Locks are taken away so that full screen tiles every panel freely.
        var free = Unlocked(panels);
        var layout = FullScreenLayout.Arrange(new TileRect(0, 0, width, height), free, style);
        // the swaps the player made, replayed over the fresh arrangement
        WindowSwap.Apply(layout, free, swaps);
        return layout;
    }

    /// <summary>
    /// the arrangement tidied from where the panels now stand on a screen
    /// of this size, their locks taken away
    /// </summary>
    public static (TileStyle Style, TileResult Layout) Tidy(double width, double height,
        IReadOnlyList<TileWindow> panels, IReadOnlyDictionary<string, TileRect> now,
        TileStyle current) =>
        FullScreenLayout.Tidy(new TileRect(0, 0, width, height), Unlocked(panels), now, current);

    /// <summary>whether every panel finds a place, none left out, on a screen of this size</summary>
    public static bool Fits(double width, double height,
        IReadOnlyList<TileWindow> panels, TileStyle style) =>
        FullScreenLayout.Arrange(new TileRect(0, 0, width, height), Unlocked(panels),
            style).LeftOut.Count == 0;

    /// <summary>
    /// the smallest width and height of the screen at which every panel
    /// fits, each searched with the other side at its largest, never
    /// below <see cref="SmallestSide"/> nor any panel's own least size
    /// </summary>
    public static (double Width, double Height) Smallest(
        IReadOnlyList<TileWindow> panels, TileStyle style)
    {
        if (panels.Count == 0)
        {
            return (SmallestSide, SmallestSide);
        }
        var free = Unlocked(panels);
        // Each side is searched with the other held at LargestSide, so it is measured alone; the
        // two together are not checked to fit.
        var width = Search(Math.Max(SmallestSide, free.Max(panel => panel.MinWidth)),
            size => Fits(size, LargestSide, free, style));
        var height = Search(Math.Max(SmallestSide, free.Max(panel => panel.MinHeight)),
            size => Fits(LargestSide, size, free, style));
        return (width, height);
    }

    /// <summary>
    /// a screen size grown from the one asked for until every panel
    /// fits: first up to the smallest that can fit, then by a ladder of
    /// growth steps capped by the most allowed, and at last the most
    /// allowed itself
    /// </summary>
    public static (double Width, double Height) Grown(double width, double height,
        IReadOnlyList<TileWindow> panels, TileStyle style,
        (double Width, double Height) most)
    {
        var free = Unlocked(panels);
        var (wideEnough, highEnough) = Smallest(free, style);
        width = Math.Max(width, wideEnough);
        height = Math.Max(height, highEnough);
        if (Fits(width, height, free, style))
        {
            return (width, height);
        }
        // Each step grows height at least as much as width, and each candidate is capped by the
        // most allowed or by the current size, whichever is larger.
        foreach (var (growWidth, growHeight) in new[]
        {
            (1.0, 1.1), (1.0, 1.25), (1.1, 1.25), (1.1, 1.5),
            (1.25, 1.5), (1.25, 2.0), (1.5, 2.0), (2.0, 2.0)
        })
        {
            var candidateWidth = Math.Min(Math.Max(width, most.Width), width * growWidth);
            var candidateHeight = Math.Min(Math.Max(height, most.Height), height * growHeight);
            if (Fits(candidateWidth, candidateHeight, free, style))
            {
                return (candidateWidth, candidateHeight);
            }
        }
        // When no step fits, the most allowed is returned even if panels are still left out, and
        // never less than the size already reached.
        return (Math.Max(width, most.Width), Math.Max(height, most.Height));
    }

    /// <summary>
    /// the box around the places the windows stand at, held on the
    /// screen; the whole screen where there are no windows
    /// </summary>
    public static TileRect Around(IReadOnlyCollection<TileRect> windows,
        TileRect screen)
    {
        if (windows.Count == 0)
        {
            return screen;
        }
        var left = windows.Min(rect => rect.Left);
        var top = windows.Min(rect => rect.Top);
        return OnScreen(new TileRect(left, top, windows.Max(rect => rect.Right) - left,
            windows.Max(rect => rect.Bottom) - top), screen);
    }

    /// <summary>the place as it rests, reduced to the screen's size and held on it</summary>
    public static TileRect OnScreen(TileRect rect, TileRect screen)
    {
        var width = Math.Min(rect.Width, screen.Width);
        var height = Math.Min(rect.Height, screen.Height);
        // Min puts the right and bottom edges on the screen first and Max then puts the left and
        // top on it, so an oversized box is already shrunk and starts at the screen's corner.
        return new TileRect(Math.Max(screen.Left, Math.Min(rect.Left, screen.Right - width)),
            Math.Max(screen.Top, Math.Min(rect.Top, screen.Bottom - height)), width, height);
    }

    /// <summary>the panels with their locks taken away</summary>
    private static List<TileWindow> Unlocked(IReadOnlyList<TileWindow> panels) =>
        panels.Select(panel => panel.LockedAt == null ? panel : panel with { LockedAt = null })
            .ToList();

    /// <summary>
    /// the smallest one side of the screen can be down to while the
    /// arrangement still fits: the floor itself where it fits, the largest
    /// tried where even that does not, and otherwise binary searched
    /// between them to within <see cref="Step"/> and rounded up
    /// </summary>
    private static double Search(double from, Func<double, bool> fits)
    {
        if (fits(from))
        {
            return from;
        }
        // When even the largest size does not fit, there is no bound to search below, so the
        // largest is returned.
        if (!fits(LargestSide))
        {
            return LargestSide;
        }
        var floor = from;
        var ceiling = LargestSide;
        while (ceiling - floor > Step)
        {
            var mid = (floor + ceiling) / 2;
            if (fits(mid))
            {
                ceiling = mid;
            }
            else
            {
                floor = mid;
            }
        }
        // Ceiling always fits while floor never does, so the answer is at most Step too large and
        // never too small.
        return Math.Ceiling(ceiling);
    }
}
