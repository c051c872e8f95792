namespace Lucent.Layout;

// One draggable stretch of divider: the line's position on its own axis, the
// span it runs along, and the panels either side of it.
//
// `Across` turns the whole notion about: `Position` is then a vertical
// coordinate, `Start` and `End` stand for the x span, and `Before` and
// `After` denote the panels above and below it.
//
// `Carried` lists panels lying between the two sides, `CarriedWidth` wide,
// that move along with the line; see `PanelDividers.Lines`.
public sealed record DividerLine(bool Across, double Position, double Start,
    double End, IReadOnlyList<string> Before, IReadOnlyList<string> After,
    IReadOnlyList<string>? Carried = null, double CarriedWidth = 0)
{
    /// <summary>
    /// An empty list when nothing is carried, so callers never have to check for null.
    /// </summary>
    public IReadOnlyList<string> Carries => Carried ?? [];

    /// <summary>
    /// This matches a saved drag against a found line by panels rather than by position, so a drag
    /// still applies after the layout shifts the line elsewhere.
    /// </summary>
    public bool Is(PanelDivider divider) =>
        divider.Across == Across &&
        divider.Before.SequenceEqual(Before) &&
        divider.After.SequenceEqual(After) &&
        divider.Carried.SequenceEqual(Carries);

    public bool Is(DividerLine other) =>
        other.Across == Across &&
        other.Before.SequenceEqual(Before) &&
        other.After.SequenceEqual(After) &&
        other.Carries.SequenceEqual(Carries);
}

// Finds the dividers between tiled panels, works out how far each may be
// dragged, moves them, and replays remembered divider offsets onto a layout.
public static class PanelDividers
{
    public const double Grip = 6;

    // Only this many remembered dividers are kept; the oldest go first.
    private const int Most = 32;

    /// <summary>
    /// Edges closer than this many units count as the same edge, which allows for rounding in
    /// computed rects.
    /// </summary>
    private const double Near = 1;

    /// <summary>
    /// This returns every draggable line in the layout: vertical ones from the rects as given, then
    /// horizontal ones found on the turned rects. Keys on each side are ordinal-sorted so that
    /// lines compare stably with saved dividers.
    /// </summary>
    public static List<DividerLine> Lines(
        IReadOnlyDictionary<string, TileRect> places,
        IReadOnlyList<TileWindow> panels)
    {
        var fixedSize = panels.Where(panel => panel.FixedSize)
                              .Select(panel => panel.Key).ToHashSet();

        // A side holding a fixed-size panel can't be resized by a drag.
        bool Moves(IEnumerable<string> keys) => !keys.Any(fixedSize.Contains);
        List<string> Sorted(IEnumerable<string> keys) =>
            keys.Order(StringComparer.Ordinal).ToList();

        var lines = new List<DividerLine>();

        // One frame gets the up-down lines; its mirror the left-right ones.
        foreach (bool across in new[] { false, true })
        {
            var rects = places.ToDictionary(entry => entry.Key,
                entry => across ? Turned(entry.Value) : entry.Value);
            var candidates = new List<(double Position, List<string> Before,
                List<string> After, double Top, double Bottom)>();
            // Candidate positions come only from right edges. A line exists where some panel's
            // right edge meets another panel's left edge.
            foreach (double position in Edges(rects.Values.Select(rect => rect.Right)))
            {
                var before = rects.Where(entry => Math.Abs(entry.Value.Right - position) < Near)
                                  .Select(entry => entry.Key).ToList();
                var after = rects.Where(entry => Math.Abs(entry.Value.Left - position) < Near
                                                 && !before.Contains(entry.Key))
                                 .Select(entry => entry.Key).ToList();
                // One edge position can hold several separate lines, such as two unrelated stacks
                // that happen to share an x. Each connected group becomes its own line.
                foreach (var (Before, After) in Joined(before, after, rects))
                {
                    // A group with panels on only one side is an outer edge, not a divider.
                    if (Before.Count == 0 || After.Count == 0) continue;
                    var group = Before.Concat(After).Select(key => rects[key]);
                    candidates.Add((position, Sorted(Before), Sorted(After),
                               group.Min(rect => rect.Top), group.Max(rect => rect.Bottom)));
                }
            }

            foreach (var (position, before, after, start, end) in candidates)
            {
                if (Moves(before) && Moves(after))
                {
                    lines.Add(new DividerLine(across, position, start, end, before, after));
                    continue;
                }

                // Where the side after the line can't move but forms a single
                // column, and the panels beyond that column can, the column is
                // carried along and the line runs from before to beyond it.
                if (!Moves(before)) continue;
                // After is never empty here, so Column can read its first key.
                double? width = Column(after, rects);
                if (width is not { } wide) continue;
                // The next line must start exactly one column width further on, with this column
                // as its before side. For example, a line at 200 and a fixed column 50 wide need a
                // line at 250.
                if (candidates.FirstOrDefault(next => Math.Abs(next.Position - position - wide) < Near &&
                                                 next.Before.SequenceEqual(after)) is not
                    { After: { } beyond } || !Moves(beyond)) continue;

                var (_, _, _, nextStart, nextEnd) = candidates.First(next =>
                    Math.Abs(next.Position - position - wide) < Near &&
                    next.Before.SequenceEqual(after));
                lines.Add(new DividerLine(across, position,
                    Math.Min(start, nextStart), Math.Max(end, nextEnd),
                    before, beyond, after, wide));
            }
        }

        return lines;
    }

    // The common width of panels sharing the same left and right edges, or
    // null where they don't line up as one column.
    private static double? Column(List<string> keys, Dictionary<string, TileRect> rects)
    {
        // The caller guarantees keys is non-empty.
        var first = rects[keys[0]];
        if (!keys.All(key => Math.Abs(rects[key].Left - first.Left) < Near &&
                             Math.Abs(rects[key].Right - first.Right) < Near))
            return null;
        return first.Width;
    }

    // How far the line may move back (a negative amount) and forward: no
    // panel either side may shrink below its minimum size, and the line
    // mustn't pass the edge of another panel overlapping its span.
    public static (double Before, double After) Room(DividerLine line,
        IReadOnlyDictionary<string, TileRect> places,
        IReadOnlyList<TileWindow> panels)
    {
        double Spare(string key)
        {
            var rect = places[key];
            var panel = panels.FirstOrDefault(entry => entry.Key == key);
            double size = line.Across ? rect.Height : rect.Width;
            double minimum = panel is null ? 0 :
                line.Across ? panel.MinHeight : panel.MinWidth;
            return Math.Max(0, size - minimum);
        }

        // Min would throw on an empty side; lines from Lines always have both sides filled.
        // Example: width 300 with minimum 100 gives spare 200, so the line may go back by up to
        // 200.
        double before = -line.Before.Min(Spare);
        double after = line.After.Min(Spare);

        // Panels outside the line but overlapping its span stop it at their near edge. Before
        // stays at or below 0 and after at or above 0.
        foreach (var (key, rect) in places)
        {
            if (line.Before.Contains(key) || line.After.Contains(key) ||
                line.Carries.Contains(key)) continue;
            var aside = line.Across ? Turned(rect) : rect;
            // An overlap of no more than Near is only a touching corner, so it doesn't limit the
            // line.
            if (Math.Min(aside.Bottom, line.End) - Math.Max(aside.Top, line.Start) <= Near) continue;
            if (aside.Right <= line.Position + Near)
                before = Math.Max(before, Math.Min(0, aside.Right - line.Position));
            else if (aside.Left >= line.Position + line.CarriedWidth - Near)
                after = Math.Min(after, Math.Max(0, aside.Left - line.Position - line.CarriedWidth));
        }
        return (before, after);
    }

    // Moves the line by the offset: carried panels shift, panels before it
    // grow and panels after it shrink.
    public static void Move(IDictionary<string, TileRect> places, DividerLine line,
        double offset)
    {
        // Carried panels only shift position, so the column keeps its width between the two sides.
        foreach (string key in line.Carries)
        {
            var rect = places[key];
            places[key] = line.Across ? rect with { Top = rect.Top + offset }
                                      : rect with { Left = rect.Left + offset };
        }
        foreach (string key in line.Before)
        {
            var rect = places[key];
            places[key] = line.Across ? rect with { Height = rect.Height + offset }
                                      : rect with { Width = rect.Width + offset };
        }
        foreach (string key in line.After)
        {
            var rect = places[key];
            places[key] = line.Across
                ? rect with { Top = rect.Top + offset, Height = rect.Height - offset }
                : rect with { Left = rect.Left + offset, Width = rect.Width - offset };
        }
    }

    public static TileResult Apply(TileResult layout,
        IReadOnlyList<TileWindow> panels, IReadOnlyList<PanelDivider> dividers)
    {
        // The result is a new TileResult, so the caller's layout is left unchanged.
        var places = new TileResult();
        foreach (var (key, rect) in layout.Places)
            places.Places[key] = rect;
        places.LeftOut.AddRange(layout.LeftOut);

        foreach (var divider in dividers)
        {
            // Lines are found again for each divider because earlier moves change the geometry. A
            // divider whose panels no longer meet is skipped.
            var line = Lines(places.Places, panels)
                .FirstOrDefault(line => line.Is(divider));
            if (line is null) continue;

            var (low, high) = Room(line, places.Places, panels);
            // Room always gives low ≤ 0 ≤ high, so Clamp can't throw. A saved offset that is now
            // too large is cut down to what currently fits.
            double offset = Math.Clamp(divider.Offset, low, high);
            // Offsets of a hundredth or less are treated as no move at all.
            if (Math.Abs(offset) > 0.01)
                Move(places.Places, line, offset);
        }
        return places;
    }

    // Remembers a drag, replacing any divider already kept for the same
    // panels, and trims the list to the most recent ones.
    public static PanelDivider Remember(List<PanelDivider> dividers, DividerLine line,
        double offset)
    {
        // Only one entry is kept per set of panels, and the new one goes to the end as the most
        // recent.
        dividers.RemoveAll(line.Is);
        var divider = new PanelDivider
        {
            Across = line.Across,
            Before = line.Before.ToList(),
            After = line.After.ToList(),
            Carried = line.Carries.ToList(),
            Offset = offset,
        };
        dividers.Add(divider);
        // With 33 entries, only the first (oldest) one is removed.
        if (dividers.Count > Most)
            dividers.RemoveRange(0, dividers.Count - Most);
        return divider;
    }

    // A standalone copy -- the dividers' own lists are copied too, so the
    // copy shares nothing with the originals.
    public static List<PanelDivider> Copy(IEnumerable<PanelDivider> dividers) => dividers.Select(
        divider => new PanelDivider
        {
            Across = divider.Across,
            Before = divider.Before.ToList(),
            After = divider.After.ToList(),
            Carried = divider.Carried.ToList(),
            Offset = divider.Offset,
        }).ToList();

    // The distinct edge positions, sorted, with positions closer than `Near`
    // merged into the first.
    private static List<double> Edges(IEnumerable<double> edges)
    {
        var xs = new List<double>();
        // Example: edges 10, 10.4 and 12 give 10 and 12, since 10.4 falls within Near of 10.
        foreach (double x in edges.Order())
            if (xs.Count == 0 || x - xs[^1] >= Near) xs.Add(x);
        return xs;
    }

    // Splits the panels meeting a line into groups that touch across it:
    // a panel before and one after whose spans overlap belong together, and
    // the groups are the connected parts of those overlaps.
    private static List<(List<string> Before, List<string> After)> Joined(
        List<string> before, List<string> after, Dictionary<string, TileRect> rects)
    {
        var keys = before.Concat(after).ToList();
        var group = keys.ToDictionary(key => key, key => key);
        // This is union-find with path compression: each lookup points keys straight at their
        // group's root.
        string Find(string key) => group[key] == key
            ? key : group[key] = Find(group[key]);

        foreach (string x in before)
            foreach (string y in after)
            {
                var (xe, ye) = (rects[x], rects[y]);
                // Spans that only touch, overlapping by Near or less, aren't joined.
                if (Math.Min(xe.Bottom, ye.Bottom) - Math.Max(xe.Top, ye.Top) > Near)
                    group[Find(x)] = Find(y);
            }

        // Group members keep the order of keys, which puts before keys first and then after keys.
        return keys.GroupBy(Find).Select(members => (
            members.Where(before.Contains).ToList(),
            members.Where(after.Contains).ToList()))
            .ToList();
    }

    // A rect mirrored across the diagonal, so that horizontal lines can be
    // found with the same code as vertical ones.
    private static TileRect Turned(TileRect rect) => new(rect.Top, rect.Left,
                                                         rect.Height, rect.Width);
}
