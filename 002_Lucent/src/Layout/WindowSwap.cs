namespace Lucent.Layout;

/// <summary>
/// One window as the swapping sees it: where it stands, the least size
/// it can take, and whether it may take part in a swap at all.
/// </summary>
public readonly record struct SwapCandidate(TileRect Rect, double MinWidth, double MinHeight,
    bool CanSwap);

/// <summary>
/// The player swaps windows by dragging one over another and letting it
/// go: the two trade places, as long as each still fits the other's
/// place, and nothing else is tidied. Swaps are remembered so they can
/// be replayed over a fresh arrangement. Pure, no window in it.
/// </summary>
public static class WindowSwap
{
    /// <summary>
    /// how far in from each edge of a window the cursor has to be before
    /// that window becomes the target, at most a quarter of its side
    /// </summary>
    public const double Depth = 64;

    /// <summary>
    /// the index among the others of the window a dragged window would
    /// swap with when let go at this point, or -1: the first window whose
    /// place, shrunk by the depth (at most a quarter of its side) from
    /// each edge, holds the point, as long as both windows may swap and
    /// each fits the other's place
    /// </summary>
    public static int TargetAt(double x, double y, SwapCandidate dragged,
        IReadOnlyList<SwapCandidate> others, double depth)
    {
        if (!dragged.CanSwap)
        {
            return -1;
        }
        for (var i = 0; i < others.Count; i++)
        {
            var other = others[i];
            var rect = other.Rect;
            // A quarter of the side caps the margin, so a small window keeps a central zone of
            // half its size where it answers.
            var answersX = Math.Min(depth, rect.Width / 4);
            var answersY = Math.Min(depth, rect.Height / 4);
            if (x < rect.Left + answersX || x > rect.Right - answersX ||
                y < rect.Top + answersY || y > rect.Bottom - answersY)
            {
                continue;
            }
            // The first window whose zone holds the point decides; if that pair cannot swap, no
            // later window is tried.
            return other.CanSwap && Fits(dragged, rect) && Fits(other, dragged.Rect) ? i : -1;
        }
        return -1;
    }

    /// <summary>whether a window's least size fits a place, half a pixel of rounding allowed</summary>
    public static bool Fits(SwapCandidate window, TileRect place) =>
        place.Width >= window.MinWidth - 0.5 && place.Height >= window.MinHeight - 0.5;

    /// <summary>
    /// A committed swap, remembered as the pair of keys so it can be
    /// replayed when the windows are arranged again, the newest last and
    /// only the last 32 kept.
    /// </summary>
    public static void Remember(List<List<string>> swaps, string first, string second)
    {
        swaps.Add([first, second]);
        // Only the oldest swaps are dropped, so at most 32 stay, with the newest last.
        if (swaps.Count > 32)
        {
            swaps.RemoveRange(0, swaps.Count - 32);
        }
    }

    /// <summary>replays the remembered swaps, oldest first, over a fresh arrangement</summary>
    public static void Apply(TileResult layout,
        IReadOnlyList<TileWindow> windows, IReadOnlyList<List<string>> swaps)
    {
        foreach (var swap in swaps)
        {
            if (swap.Count != 2)
            {
                continue;
            }
            // Keys are matched by ordinal equality, and a key used twice picks its first window.
            var first = windows.FirstOrDefault(window => window.Key == swap[0]);
            var second = windows.FirstOrDefault(window => window.Key == swap[1]);
            // a swap whose windows are gone, fixed in size, without a place,
            // or no longer fitting each other's places is skipped
            if (first == null || second == null || first.FixedSize || second.FixedSize ||
                !layout.Places.TryGetValue(first.Key, out var firstRect) ||
                !layout.Places.TryGetValue(second.Key, out var secondRect) ||
            !Fits(new SwapCandidate(firstRect, first.MinWidth, first.MinHeight, true), secondRect) ||
            !Fits(new SwapCandidate(secondRect, second.MinWidth, second.MinHeight, true), firstRect))
            {
                continue;
            }
            // Swaps are replayed in order over the places already changed, so a later swap acts on
            // where earlier swaps put the windows.
            layout.Places[first.Key] = secondRect;
            layout.Places[second.Key] = firstRect;
        }
    }
}
