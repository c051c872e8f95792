using Lucent.Layout;

namespace Lucent.Layout;

/// <summary>
/// The full-screen layout: arranges the player and the windows around it to fill the screen in one
/// of a few layouts.
/// </summary>
public static partial class FullScreenLayout
{
    private const double SideShare = 0.3;
    private const double MainShare = 0.5;

    /// <summary>
    /// The layouts cycled through, in order.
    /// </summary>
    public static readonly IReadOnlyList<TileStyle> TidyStyles =
        [TileStyle.Centred, TileStyle.CentredMirrored, TileStyle.Classic, TileStyle.Mirrored];

    /// <summary>What a layout option is called when the user chooses it.</summary>
    public static string NameOf(TileStyle style) => style switch
    {
        TileStyle.Centred => "Visuals in the middle",
        TileStyle.CentredMirrored => "Visuals in the middle, player on the right",
        TileStyle.Classic => "Player on the left",
        TileStyle.Mirrored => "Player on the right",
        _ => "As they are",
    };

    /// <summary>
    /// Tries every layout, starting with the one after the current, and keeps those that leave the
    /// fewest windows out. Of those it takes the first that moves a window, or else the first.
    /// </summary>
    public static (TileStyle style, TileResult result) Tidy(
        TileRect area,
        IReadOnlyList<TileWindow> windows,
        IReadOnlyDictionary<string, TileRect> now,
        TileStyle current)
    {
        // IndexOf gives -1 when the current style is not in the cycle (AsTheyAre, say), so start
        // becomes 0 and Centred is tried first. Otherwise the search begins one after the current
        // style and wraps round through all four.
        var start = TidyStyles.ToList().IndexOf(current) + 1;
        var tried = Enumerable.Range(0, TidyStyles.Count)
            .Select(step => TidyStyles[(start + step) % TidyStyles.Count])
            .Select(style => (style, Arrange(area, windows, style)))
            .ToList();
        // TidyStyles always holds four entries, so Min always has something to work on.
        var fewestOut = tried.Min(entry => entry.Item2.LeftOut.Count);
        var withSpace = tried.Where(entry => entry.Item2.LeftOut.Count == fewestOut).ToList();
        // Only layouts tied on the fewest windows left out are considered. Among them, one that
        // changes nothing on screen loses to one that does, so tidying visibly steps on.
        var next = withSpace.FindIndex(entry => Moves(entry.Item2, now));
        // FindIndex gives -1 when no tied layout moves a window, and Math.Max turns that into the
        // first tied one, in cycle order.
        return withSpace[Math.Max(0, next)];
    }

    /// <summary>
    /// As <see cref="Tidy"/>, but each layout is arranged around where the windows are now.
    /// </summary>
    public static (TileStyle style, TileResult result) TidyAround(
        TileRect screen,
        IReadOnlyList<TileWindow> windows,
        IReadOnlyDictionary<string, TileRect> now,
        TileStyle current)
    {
        // The same cycle as Tidy, with the same -1 to 0 start for a style outside the list.
        var start = TidyStyles.ToList().IndexOf(current) + 1;
        var tried = Enumerable.Range(0, TidyStyles.Count)
            .Select(step => TidyStyles[(start + step) % TidyStyles.Count])
            .Select(style => (style, ArrangeAround(screen, windows, now, style)))
            .ToList();
        var fewestOut = tried.Min(entry => entry.Item2.LeftOut.Count);
        var withSpace = tried.Where(entry => entry.Item2.LeftOut.Count == fewestOut).ToList();
        var next = withSpace.FindIndex(entry => Moves(entry.Item2, now));
        return withSpace[Math.Max(0, next)];
    }

    /// <summary>
    /// Arranges the windows in the given style as one block no bigger than it needs to be, with
    /// the player where it is now and the rest around it. Where that block would run off the
    /// screen or over a locked window it moves to the nearest place that has room; where there is
    /// none, or there is no player, the windows fill the screen as <see cref="Arrange(TileRect, IReadOnlyList{TileWindow}, TileStyle)"/> does.
    /// </summary>
    public static TileResult ArrangeAround(
        TileRect screen,
        IReadOnlyList<TileWindow> windows,
        IReadOnlyDictionary<string, TileRect> now,
        TileStyle style)
    {
        var player = windows.FirstOrDefault(window => window.Kind == TileKind.Player);
        if (player == null || !now.TryGetValue(player.Key, out var playerNow)) return Arrange(screen, windows, style);
        var locked = windows.Where(window => window.LockedAt.HasValue && window.Kind != TileKind.Player)
            .Select(window => window.LockedAt.Value).ToList();
        // The block is laid out at the screen's corner without the locked windows, then moved so
        // the player lands where it is.
        var (width, height, placed) = CompactSize(screen,
            windows.Where(window => !window.LockedAt.HasValue || window.Kind == TileKind.Player)
                .Select(window => window.Kind == TileKind.Player ? window with { LockedAt = null } : window).ToList());
        var block = Arrange(new TileRect(screen.Left, screen.Top, Math.Min(width, screen.Width), height), placed, style);
        if (!block.Places.TryGetValue(player.Key, out var playerAt)) return Arrange(screen, windows, style);
        var dx = playerNow.Left - playerAt.Left;
        var dy = playerNow.Top - playerAt.Top;
        // A locked player may not move, so only a block that leaves it in place will do.
        var shifted = Shifted(block, dx, dy, screen, locked, true)
            ?? (player.LockedAt.HasValue ? null : Shifted(block, dx, dy, screen, locked, false));
        if (shifted == null) return Arrange(screen, windows, style);
        shifted.LeftOut.AddRange(block.LeftOut);
        return shifted;
    }

    private static (double Width, double Height, List<TileWindow> Placed) CompactSize(
        TileRect screen, List<TileWindow> windows)
    {
        var player = windows.First(window => window.Kind == TileKind.Player);
        var equalizer = windows.FirstOrDefault(window => window.Kind == TileKind.Equalizer);
        var queue = windows.FirstOrDefault(window => window.Kind == TileKind.Queue);
        var others = windows.Where(window => window.Kind is TileKind.Library or TileKind.Artwork).ToList();
        var main = windows.Where(window => window.Kind is TileKind.Visuals or TileKind.Video or TileKind.Analyzer or TileKind.Radio or TileKind.Editor)
            .OrderBy(window => window.Kind).ToList();
        var column = Math.Max(player.Width, equalizer?.Width ?? 0);
        // The queue takes at least its minimum height, or four fifths of the column. For example,
        // a player 300x200 and an equalizer 400x100 give a column of 400. With a queue MinHeight
        // of 250, height = 200 + 100 + max(250, 320) = 620.
        var height = player.Height + (equalizer?.Height ?? 0) + (queue == null ? 0 : Math.Max(queue.MinHeight, column * 0.8));
        // Windows beside the column need some height to sit in, so the block is kept at least 0.9
        // of the column tall.
        if (others.Count > 0 || main.Count > 0) height = Math.Max(height, column * 0.9);
        height = Math.Min(screen.Height, height);
        var mainWidth = main.Count == 0 ? 0d
            : Math.Clamp(height * 1.2, NeededWidth(main), Math.Max(NeededWidth(main), column * 2));
        var sideWidth = 0d;
        if (others.Count > 0)
        {
            var needed = NeededWidth(others);
            // The side takes SideShare of the total out of a 0.7 remainder, capped at three
            // quarters of the column but never under its own minimum. For example, with column 400
            // and main 744 that is 0.3 * 1144 / 0.7 ≈ 490, capped to 300.
            sideWidth = Math.Max(needed, Math.Min(column * 0.75, SideShare * (column + mainWidth) / 0.7));
        }
        var placed = windows.Select(window => window.Kind switch
        {
            TileKind.Library or TileKind.Artwork => window with { Width = sideWidth, Height = window.Kind == TileKind.Artwork ? sideWidth : window.Height },
            _ when main.Count > 0 && window == main[0] => window with { Width = mainWidth },
            TileKind.Queue => window with { Height = Math.Max(window.MinHeight, column * 0.8) },
            _ => window,
        }).ToList();
        return (column + sideWidth + mainWidth, height, placed);
    }

    // Moves the whole arrangement by dx, dy and back onto the screen - or, where it would cover a
    // locked window, to the nearest spot beside one that covers none. Null when there is no such spot.
    private static TileResult Shifted(TileResult result, double dx, double dy, TileRect screen,
        List<TileRect> locked, bool keepPlayer)
    {
        var places = result.Places.Values.ToList();
        var bounds = new TileRect(
            places.Min(place => place.Left) + dx, places.Min(place => place.Top) + dy,
            places.Max(place => place.Right) + dx - (places.Min(place => place.Left) + dx),
            places.Max(place => place.Bottom) + dy - (places.Min(place => place.Top) + dy));
        var free = OnScreen(bounds, screen);
        // When the player must stay, any push back onto the screen means the shift cannot be kept.
        if (keepPlayer && free != bounds) return null;
        var blocks = new List<TileRect> { free };
        if (!keepPlayer)
            foreach (var at in locked)
            {
                // Four candidate spots per locked window: to its right, left, below and above,
                // each pulled back onto the screen.
                blocks.Add(OnScreen(free with { Left = at.Right }, screen));
                blocks.Add(OnScreen(free with { Left = at.Left - free.Width }, screen));
                blocks.Add(OnScreen(free with { Top = at.Bottom }, screen));
                blocks.Add(OnScreen(free with { Top = at.Top - free.Height }, screen));
            }
        var candidates = blocks
            .Where(block => !locked.Any(at => at.Overlaps(block)))
            .OrderBy(block => Math.Abs(block.Left - bounds.Left) + Math.Abs(block.Top - bounds.Top))
            .ToList();
        if (candidates.Count == 0) return null;
        var best = candidates[0];

        // The move is measured from the unshifted corner, so dx and dy are already inside it.
        var moveX = best.Left - places.Min(place => place.Left);
        var moveY = best.Top - places.Min(place => place.Top);
        var shifted = new TileResult();
        foreach (var (key, place) in result.Places)
            shifted.Places[key] = place with { Left = place.Left + moveX, Top = place.Top + moveY };
        return shifted;
    }

    // The nearest spot on the screen for a rectangle: its size kept, pushed back in if it runs off.
    private static TileRect OnScreen(TileRect rect, TileRect screen) => rect with
    {
        Left = Math.Max(screen.Left, Math.Min(rect.Left, screen.Right - rect.Width)),
        Top = Math.Max(screen.Top, Math.Min(rect.Top, screen.Bottom - rect.Height)),
    };

    /// <summary>
    /// What the window controls say about windows they could not leave where they are, from the names
    /// of the ones that stayed put - null when there are none. From three names up a comma goes
    /// before the "and".
    /// </summary>
    public static string LockedNote(IReadOnlyList<string> locked) => locked.Count switch
    {
        0 => null,
        1 => $"{locked[0]} is locked, so it stayed put",
        _ => $"{string.Join(", ", locked.Take(locked.Count - 1))}"
             + $"{(locked.Count > 2 ? "," : "")} and {locked[^1]} are locked, so they stayed put",
    };

    /// <summary>Whether arranging windows this way would leave any of them where they are not now.</summary>
    private static bool Moves(TileResult result, IReadOnlyDictionary<string, TileRect> now) =>
        result.Places.Any(entry => !now.TryGetValue(entry.Key, out var rect)
            || Math.Abs(rect.Left - entry.Value.Left) > 1 || Math.Abs(rect.Top - entry.Value.Top) > 1
            || Math.Abs(rect.Width - entry.Value.Width) > 1 || Math.Abs(rect.Height - entry.Value.Height) > 1);


    /// <summary>
    /// Arranges the windows into the given rectangle. A window that asked where it goes is left
    /// where it is, and the rest are packed around it; of the ways tried, the one that leaves the
    /// fewest windows out is kept.
    /// </summary>
    public static TileResult Arrange(TileRect area, IReadOnlyList<TileWindow> windows, TileStyle style = TileStyle.AsTheyAre)
    {
        TileResult best = null;
        // The order of these pairs is the order of preference, because a later pass replaces the
        // kept one only when it strictly leaves fewer out.
        foreach (var (keepSide, fillUnder) in new[] { (true, true), (false, true), (true, false), (false, false) })
        {
            var result = Arrange(area, windows, keepSide, fillUnder, style);
            if (best == null || result.LeftOut.Count < best.LeftOut.Count) best = result;
            // Nothing left out cannot be bettered, so the remaining passes are skipped.
            if (best.LeftOut.Count == 0) break;
        }
        return best;
    }

    private static TileResult Arrange(TileRect area, IReadOnlyList<TileWindow> windows,
        bool keepSide, bool fillUnder, TileStyle style)
    {
        var result = new TileResult();
        var shifted = style != TileStyle.AsTheyAre;
        // Each locked window trims the area in turn. A later one is cut from what the earlier ones
        // left, so the order of windows can change the result.
        foreach (var window in windows.Where(window => window.LockedAt.HasValue && window.Kind != TileKind.Player))
            area = Beside(area, window.LockedAt.Value);
        var free = windows.Where(window => !window.LockedAt.HasValue).ToList();
        var player = windows.FirstOrDefault(window => window.Kind == TileKind.Player);
        var equalizer = free.FirstOrDefault(window => window.Kind == TileKind.Equalizer);
        // The column is never wider than the area left after the locked windows.
        var column = Math.Min(player?.Width ?? equalizer?.Width ?? 0, area.Width);
        var height = player?.Height ?? 0;

        // A player that asked where it goes keeps that place, pulled back inside the area, and is
        // then neither centred nor mirrored.
        var top = area.Top;
        double? asked = null;
        if (player?.LockedAt is { } ask)
        {
            // Math.Max keeps each clamp's upper bound from falling below its lower one when the
            // player is bigger than the area. Math.Clamp throws in that case.
            asked = Math.Clamp(ask.Left, area.Left, Math.Max(area.Left, area.Right - column));
            top = Math.Clamp(ask.Top, area.Top, Math.Max(area.Top, area.Bottom - height));
        }
        var centred = !asked.HasValue && style is TileStyle.Centred or TileStyle.CentredMirrored;
        var mirrored = !asked.HasValue && style is TileStyle.CentredMirrored or TileStyle.Mirrored;
        // The equalizer sits under the player when there is height for it, and joins the others when not.
        var equalizerAtTop = equalizer != null && top + height + equalizer.Height > area.Bottom + 0.5;
        var reserve = equalizer == null || equalizerAtTop ? 0 : equalizer.Height;
        var under = top + height + reserve;
        var usable = area.Bottom - under;

        // Under the player: the queue. Beside it: the library and the artwork, and the rest.
        var sideQueues = free.Where(window => window.Kind == TileKind.Queue).ToList();
        var side = free.Where(window => window.Kind is TileKind.Library or TileKind.Artwork).OrderBy(window => window.Kind).ToList();
        var others = free.Where(window => window.Kind is TileKind.Visuals or TileKind.Video or TileKind.Analyzer or TileKind.Radio or TileKind.Editor)
            .OrderBy(window => window.Kind).ToList();
        // Inserting at 1 keeps the first of the others first, since the first window packed into a
        // region takes its full width.
        if (equalizerAtTop) others.Insert(others.Count > 0 ? 1 : 0, equalizer);

        // A queue that does not fit under the player joins the others.
        if (sideQueues.Count > 0)
        {
            if (usable < sideQueues[0].MinHeight || column < sideQueues[0].MinWidth)
            {
                // The queue goes in at the same place for the same reason.
                others.InsertRange(others.Count > 0 ? 1 : 0, sideQueues);
                sideQueues.Clear();
            }
        }

        // With nothing under the player, a window that fits there is brought in.
        if (fillUnder && sideQueues.Count == 0 && others.Count > 0)
        {
            // With an asked place or a centred layout, borrowing first keeps at least one side
            // window on the side. A centred layout that gets nothing that way tries again without
            // that limit.
            var borrowed = Borrow(side, others, column, usable, asked.HasValue || centred);
            if (borrowed.Count == 0 && centred) borrowed = Borrow(side, others, column, usable, false);
            foreach (var window in borrowed)
            {
                side.Remove(window);
                others.Remove(window);
                sideQueues.Add(window);
            }
        }

        double left;
        TileRect sideRegion, othersRegion;
        if (asked is { } askedLeft)
        {
            left = askedLeft;
            var leftHalf = new TileRect(area.Left, area.Top, left - area.Left, area.Height);
            var rightHalf = new TileRect(left + column, area.Top, area.Right - left - column, area.Height);
            // The side takes the left half, unless the right half is the narrower one and too
            // narrow for the others.
            (sideRegion, othersRegion) = rightHalf.Width >= leftHalf.Width || rightHalf.Width >= NeededWidth(others)
                ? (leftHalf, rightHalf) : (rightHalf, leftHalf);
            if (!keepSide || sideRegion.Width < NeededWidth(side)) MoveSide(side, sideQueues, others, usable, column);
        }
        else
        {
            // No place asked for: the side gets a strip of its own beside the player when there is
            // room for it, and is otherwise moved in with the others.
            var beside = 0d;
            if (side.Count > 0)
            {
                var besideColumn = area.Width - column;
                // The room beside the column is counted after the others that could still fit next
                // to the side, so a side strip cannot crowd them all out.
                var room = besideColumn - NeededWidth(others.Where(window => window.MinWidth <= besideColumn - NeededWidth(side)).ToList());
                // With no others, the side takes everything beside the column.
                if (others.Count == 0) beside = Math.Max(0, area.Width - column);
                else if (keepSide && room >= NeededWidth(side))
                    beside = Math.Min(Math.Clamp(side[0].Width, NeededWidth(side), Math.Max(NeededWidth(side), area.Width * SideShare)), room);

                if (beside < NeededWidth(side))
                {
                    beside = 0;
                    MoveSide(side, sideQueues, others, usable, column);
                }
                else if (centred && others.Count > 0 && NeededWidth(side) <= column + 0.5 && room >= column)
                {
                    // A centred layout gives the side the column's width, so the others sit in the
                    // middle between two equal strips.
                    beside = column;
                }
            }
            if (centred && beside > 0 && others.Count > 0)
            {
                left = area.Left;
                othersRegion = new TileRect(area.Left + column, area.Top, area.Width - column - beside, area.Height);
                sideRegion = new TileRect(area.Right - beside, area.Top, beside, area.Height);
            }
            else
            {
                left = area.Left + beside;
                sideRegion = new TileRect(area.Left, area.Top, beside, area.Height);
                othersRegion = new TileRect(left + column, area.Top, area.Right - left - column, area.Height);
            }
        }
        // A locked player is not placed; it stays where the user put it.
        if (player != null && !player.LockedAt.HasValue) result.Places[player.Key] = new TileRect(left, top, player.Width, player.Height);
        if (equalizer != null && !equalizerAtTop) result.Places[equalizer.Key] = new TileRect(left, top + height, column, reserve);

        // What is under the player takes the whole width when nothing else shares the screen.
        var underWidth = others.Count == 0 && side.Count == 0 && !asked.HasValue ? area.Right - left : column;
        Pack(new TileRect(left, under, underWidth, usable), sideQueues, result, shifted);
        Pack(sideRegion, side, result, shifted);
        Pack(othersRegion, others, result, shifted);

        if (mirrored)
        {
            // A mirrored layout is the whole arrangement turned around the middle of the area.
            foreach (var (key, place) in result.Places.ToList())
                result.Places[key] = place with { Left = area.Left + area.Right - place.Right };
        }

        return result;
    }

    // The widest minimum width among the windows, or nothing when there are none.
    private static double NeededWidth(IReadOnlyList<TileWindow> windows) =>
        windows.Count == 0 ? 0 : windows.Max(window => window.MinWidth);

    // Empties the side: the library moves under the player when it fits in the width of the column
    // and the height still left there, and every other window joins the others.
    private static void MoveSide(List<TileWindow> side, List<TileWindow> under,
        List<TileWindow> main, double underHeight, double columnWidth)
    {
        foreach (var window in side)
        {
            var room = underHeight - under.Sum(other => other.MinHeight);
            if (window.Kind == TileKind.Library && room >= window.MinHeight && columnWidth >= window.MinWidth) under.Add(window);
            else main.Add(window);
        }
        side.Clear();
    }

    // The windows that would fit under the player's column: the whole side when it fits there and
    // no side window has to stay, otherwise one - the artwork first, then one of the others, then
    // the library.
    private static List<TileWindow> Borrow(List<TileWindow> side, List<TileWindow> main,
        double columnWidth, double underHeight, bool keepOneSide)
    {
        bool Fits(TileWindow window) => window.MinWidth <= columnWidth + 0.5
            && window.MinHeight <= underHeight + 0.5
            && (!keepOneSide || side.Count > 1 || !side.Contains(window));
        if (!keepOneSide && side.Count > 0 && side.All(window => window.MinWidth <= columnWidth + 0.5)
            && side.Sum(window => window.MinHeight) <= underHeight + 0.5)
            return side.ToList();
        var chosen = side.FirstOrDefault(window => window.Kind == TileKind.Artwork && Fits(window))
                     ?? main.Skip(1).FirstOrDefault(window => window.Kind is TileKind.Queue or TileKind.Video or TileKind.Analyzer or TileKind.Radio or TileKind.Editor && Fits(window))
                     ?? side.FirstOrDefault(window => window.Kind == TileKind.Library && Fits(window));
        return chosen == null ? [] : [chosen];
    }

    // Packs the windows into `region` in rows, then again with width and height swapped everywhere
    // and the result turned back. The turned packing is kept when it leaves fewer windows out, or as
    // many when the region is more than half as wide again as it is tall.
    private static void Pack(TileRect region, List<TileWindow> windows, TileResult result, bool even)
    {
        var packed = new TileResult();
        PackRows(region, windows, packed, even);
        var turned = new TileResult();
        // The turned packing lays the windows out in columns instead of rows.
        PackRows(Turned(region), windows.Select(Turned).ToList(), turned, even);
        if (turned.LeftOut.Count < packed.LeftOut.Count
            || (turned.LeftOut.Count == packed.LeftOut.Count && region.Width > region.Height * 1.5))
        {
            foreach (var (key, place) in turned.Places) result.Places[key] = Turned(place);
            result.LeftOut.AddRange(turned.LeftOut);
            return;
        }
        foreach (var (key, place) in packed.Places) result.Places[key] = place;
        result.LeftOut.AddRange(packed.LeftOut);
    }

    private static TileRect Turned(TileRect rect) =>
        new(rect.Top, rect.Left, rect.Height, rect.Width);

    private static TileWindow Turned(TileWindow window) => window with
    {
        MinWidth = window.MinHeight, MinHeight = window.MinWidth,
        Width = window.Height, Height = window.Width,
        LockedAt = window.LockedAt is { } at ? Turned(at) : null,
    };

    private static void PackRows(TileRect region, List<TileWindow> windows, TileResult result, bool even)
    {
        var fits = new List<TileWindow>();
        foreach (var window in windows)
        {
            // The 0.5 throughout allows for rounding in widths and heights.
            if (window.MinWidth <= region.Width + 0.5) fits.Add(window);
            else result.LeftOut.Add(window.Key);
        }
        if (fits.Count == 0) return;
        var top = fits[0];
        // The other windows all go below the first one, so if it cannot fit in the height, none of
        // them can.
        if (top.MinHeight > region.Height + 0.5)
        {
            result.LeftOut.AddRange(fits.Select(window => window.Key));
            return;
        }
        var rows = new List<List<TileWindow>>();
        foreach (var window in fits.Skip(1))
        {
            // Rows are filled greedily in order, and a new row starts when the next minimum width
            // would overflow.
            if (rows.Count == 0 || rows[^1].Sum(other => other.MinWidth) + window.MinWidth > region.Width + 0.5) rows.Add([]);
            rows[^1].Add(window);
        }
        // Rows are dropped from the bottom until the first window and the rows' tallest minimums
        // fit in the height.
        while (rows.Count > 0 && top.MinHeight + rows.Sum(row => row.Max(window => window.MinHeight)) > region.Height + 0.5)
        {
            result.LeftOut.AddRange(rows[^1].Select(window => window.Key));
            rows.RemoveAt(rows.Count - 1);
        }
        var widths = rows.Select(row => Widths(row, region.Width, even)).ToList();
        // Each row needs at least its tallest minimum height and would like the height its windows
        // want at their widths; the rows grow from the one towards the other as far as the room
        // left beside the first window allows.
        var smallest = rows.Select(row => row.Max(window => window.MinHeight)).ToList();
        var wanted = rows.Select((row, index) => Math.Max(smallest[index], row
            .Select((window, column) => Wanted(window, widths[index][column])).Max())).ToList();
        // The first window keeps at least its minimum height, and at least half the region when
        // the rows' minimums allow it. For example, a height of 600 with row minimums of 200 gives
        // 600 - max(min, 300) = 300 for the rows.
        var spare = region.Height - Math.Max(top.MinHeight, Math.Min(region.Height * 0.5,
            region.Height - smallest.Sum()));
        var minimum = smallest.Sum();
        var total = wanted.Sum();
        // Stretch lies between 0 and 1. When no row wants more than its minimum, it is 1 and
        // changes nothing.
        var stretch = total - minimum <= 0 ? 1 : Math.Clamp((spare - minimum) / (total - minimum), 0, 1);
        var heights = rows.Select((_, index) => smallest[index] + (wanted[index] - smallest[index]) * stretch).ToList();
        // The first window takes the full width and whatever height the rows leave; the rows follow
        // below it, the last window in each taking the rest of the width.
        var given = region.Height - heights.Sum();
        result.Places[top.Key] = top.FixedSize
            ? new TileRect(region.Left, region.Top, top.Width, top.Height)
            : new TileRect(region.Left, region.Top, region.Width, given);
        double y = region.Top + given;
        for (var index = 0; index < rows.Count; index++)
        {
            double x = region.Left;
            for (var column = 0; column < rows[index].Count; column++)
            {
                var window = rows[index][column];
                var width = window.FixedSize ? window.Width
                    : (column == rows[index].Count - 1 ? region.Right - x : widths[index][column]);
                result.Places[window.Key] = new TileRect(x, y, width, window.FixedSize ? window.Height : heights[index]);
                x += width;
            }
            y += heights[index];
        }
    }

    // How wide each window in a row is, in the order they come. Evenly: an equal share of the room,
    // and a window that cannot be that narrow takes its minimum width while the rest share what is
    // left. Otherwise: each its minimum width, plus the spare room in proportion to its own width.
    // A window the user has resized is left the width they chose.
    private static List<double> Widths(List<TileWindow> row, double width, bool even)
    {
        if (even)
        {
            var movable = row.Where(window => !window.FixedSize).ToList();
            var room = width - row.Where(window => window.FixedSize).Sum(window => window.Width);
            var shares = new Dictionary<TileWindow, double>();
            // Each pass either settles every remaining window or removes at least one, so the loop
            // ends.
            while (movable.Count > 0)
            {
                var share = room / movable.Count;
                // A window whose minimum exceeds the equal share takes its minimum, and the share
                // is worked out again for the rest.
                var squeezed = movable.Where(window => window.MinWidth > share).ToList();
                if (squeezed.Count == 0)
                {
                    movable.ForEach(window => shares[window] = share);
                    break;
                }
                foreach (var window in squeezed)
                {
                    shares[window] = window.MinWidth;
                    room -= window.MinWidth;
                    movable.Remove(window);
                }
            }
            return row.Select(window => window.FixedSize ? window.Width : shares[window]).ToList();
        }
        var spare = Math.Max(0, width - row.Sum(window => window.FixedSize ? window.Width : window.MinWidth));
        // Math.Max(…, 1) keeps a zero width from counting as nothing, so the division has a
        // nonzero total whenever any window is not fixed.
        var total = row.Where(window => !window.FixedSize).Sum(window => Math.Max(window.Width, 1));
        return row.Select(window => window.FixedSize ? window.Width
            : window.MinWidth + spare * Math.Max(window.Width, 1) / total).ToList();
    }

    // The height a window wants at the width its row gives it: artwork keeps its shape, the rest
    // their height.
    private static double Wanted(TileWindow window, double width) =>
        window.Kind == TileKind.Artwork && window.Width > 0 ? width * window.Height / window.Width : window.Height;

    // The largest strip of the area to one side of a locked rectangle over it; the area itself when
    // the two do not overlap or no strip is left.
    private static TileRect Beside(TileRect area, TileRect locked)
    {
        if (!locked.Overlaps(area)) return area;
        var best = new[]
        {
            new TileRect(area.Left, area.Top, locked.Left - area.Left, area.Height),
            new TileRect(locked.Right, area.Top, area.Right - locked.Right, area.Height),
            new TileRect(area.Left, area.Top, area.Width, locked.Top - area.Top),
            new TileRect(area.Left, locked.Bottom, area.Width, area.Bottom - locked.Bottom),
        }.MaxBy(choice => choice.Width > 0 && choice.Height > 0 ? choice.Area : -1);
        return best.Width > 0 && best.Height > 0 ? best : area;
    }
}
