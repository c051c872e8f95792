using System.ComponentModel;

namespace Lucent.Library;

/// <summary>
/// Widths of the library's columns that the listener has dragged or fitted, kept between
/// <see cref="Min"/> and <see cref="Max"/>, and the live width each column's cells follow.
/// </summary>
public static class ColumnWidths
{
    /// <summary>The narrowest a dragged column may be.</summary>
    public const double Min = 48.0;

    /// <summary>The widest a dragged column may be.</summary>
    public const double Max = 480.0;

    /// <summary>The room always left over for the title.</summary>
    public const double TitleRoom = 140.0;

    /// <summary>
    /// Added to the widest text when fitting: text 70.2 wide gives ceiling(87.2) = 88.
    /// </summary>
    private const double CellPadding = 17.0;

    /// <summary>
    /// One live size per column name, shared by every cell, so a refresh moves them all together.
    /// </summary>
    private static readonly Dictionary<string, ColumnSize> Sizes = new();

    /// <summary>The dragged width of each column, by the column's name.</summary>
    public static IReadOnlyDictionary<string, double> Custom { get; set; } = new Dictionary<string, double>();

    public static double Of(string name, double standard)
    {
        double width;
        // A stored width that is NaN or infinite falls back to the standard; others are clamped,
        // so 9000 becomes 480.
        return Custom.TryGetValue(name, out width) && double.IsFinite(width) ? Math.Clamp(width, Min, Max) : standard;
    }

    /// <summary>
    /// The live width of column <paramref name="name"/>, shared by every cell that shows it.
    /// </summary>
    public static ColumnSize Size(string name, double standard)
    {
        // The first call fixes the standard width for that name; later calls with another standard
        // get the first one.
        if (!Sizes.TryGetValue(name, out var size))
            Sizes[name] = size = new ColumnSize(standard, Of(name, standard));
        return size;
    }

    /// <summary>
    /// Sets every live width to the column's dragged width, or back to its standard one when
    /// it has none.
    /// </summary>
    public static void Refresh()
    {
        // Only sizes already handed out are updated; a name never asked for gets its width on its
        // first call.
        foreach (var (name, size) in Sizes)
            size.Width = Of(name, size.Standard);
    }

    /// <summary>
    /// The widths after the line at <paramref name="line"/> is dragged by <paramref name="delta"/>.
    /// Dragged right, the column before the line widens and the columns from the line on give
    /// up the room, each down to <see cref="Min"/>. Dragged left, the column at the line widens,
    /// taking room from the columns before it and then from the title, which keeps
    /// <see cref="TitleRoom"/>. No column grows past <see cref="Max"/>.
    /// </summary>
    /// <param name="start">Each column's width, in view order.</param>
    /// <param name="line">The index of the line dragged, the title's at 0.</param>
    /// <param name="delta">How far the line is dragged.</param>
    /// <param name="room">The width of the whole table.</param>
    /// <returns>The new widths, or <paramref name="start"/>'s own when nothing can be dragged.</returns>
    public static double[] Drag(IReadOnlyList<double> start, int line, double delta, double room)
    {
        var widths = start.ToArray();
        var length = widths.Length;
        // Returns a copy even when nothing changes, so callers may change the result without
        // touching start.
        if (length == 0 || line < 0 || line >= length || !double.IsFinite(delta) || delta == 0) return widths;

        if (delta > 0)
        {
            var after = Enumerable.Range(line, length - line).ToList();
            // From the title's line there is no column before it to cap, so only the spare room
            // after the line limits the drag.
            var most = Math.Min(line == 0 ? double.PositiveInfinity : Max - start[line - 1], Spare(start, after));
            // Rounded to whole pixels and never negative, so 10.4 moves 10 and a full limit stops
            // the drag.
            var shift = Shift(delta, most);
            if (line > 0) widths[line - 1] += shift;
            // Takes from the nearest column on first; the shift never exceeds the spare room, so
            // the amount is always used up.
            Take(widths, after, shift);
        }
        else
        {
            // Reversed so the column nearest the line gives its room first.
            var before = Enumerable.Range(0, line).Reverse().ToList();
            // Free room past the columns and the title's reserve: 600 - 162 - 140 = 298 for widths
            // 102 and 60.
            var rest = Math.Max(0, room - start.Sum() - TitleRoom);
            // The column at the line may grow by what the columns before it can give plus that
            // free room, never past Max.
            var most = Math.Min(Max - start[line], Spare(start, before) + rest);
            var shift = Shift(-delta, most);
            widths[line] += shift;
            Take(widths, before, shift);
        }

        return widths;
    }

    /// <summary>
    /// The columns a double-click on the line at <paramref name="line"/> fits: the two either
    /// side of it, or the first for the title's line.
    /// </summary>
    public static IReadOnlyList<int> FittedBy(int line)
        => line > 0 ? [line - 1, line] : [0];

    /// <summary>
    /// The width that fits column <paramref name="index"/> to its widest text and padding, no
    /// narrower than <see cref="Min"/> and no wider than the room the other columns and the
    /// title leave it.
    /// </summary>
    /// <param name="widths">Each column's width, in view order.</param>
    /// <param name="index">The column's index within <paramref name="widths"/>.</param>
    /// <param name="widestText">The width of the column's widest text.</param>
    /// <param name="room">The width of the whole table.</param>
    public static double Fit(IReadOnlyList<double> widths, int index, double widestText, double room)
        => Math.Clamp(Math.Ceiling(widestText + CellPadding), Min, Math.Max(Min, Widest(widths, index, room)));

    /// <summary>
    /// The limit is floored so a rounded shift never goes past it.
    /// </summary>
    private static double Shift(double distance, double most)
        => Math.Max(0.0, Math.Min(Math.Round(distance), Math.Floor(most)));

    private static double Spare(IReadOnlyList<double> widths, IEnumerable<int> columns)
        => columns.Sum(index => Math.Max(0.0, widths[index] - Min));

    private static void Take(double[] widths, IEnumerable<int> columns, double amount)
    {
        foreach (var index in columns)
        {
            var taken = Math.Min(amount, Math.Max(0.0, widths[index] - Min));
            widths[index] -= taken;
            amount -= taken;
        }
    }

    private static double Widest(IReadOnlyList<double> widths, int index, double room)
    {
        var others = widths.Sum() - widths[index];
        // Never narrower than the column already is, so a fit cannot shrink it just because the
        // table is full.
        return Math.Max(widths[index], Math.Min(Max, room - TitleRoom - others));
    }
}

/// <summary>
/// The width of one library column, as it is now. Raises
/// <see cref="INotifyPropertyChanged.PropertyChanged"/> when it changes, so every cell of the
/// column follows it.
/// </summary>
public sealed class ColumnSize : INotifyPropertyChanged
{
    private double _width;

    internal ColumnSize(double standard, double width)
    {
        Standard = standard;
        _width = width;
    }

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>Its width when it hasn't been dragged.</summary>
    public double Standard { get; }

    /// <summary>Its width as it is now.</summary>
    public double Width
    {
        get => _width;
        internal set
        {
            // Raises the event only on a real change, so a refresh that changes nothing sends no
            // updates.
            if (_width != value)
            {
                _width = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Width)));
            }
        }
    }
}

/// <summary>
/// Checks for <see cref="ColumnWidths"/>, logging one problem per line.
/// </summary>
public static class ColumnWidthsSelfTest
{
    public static int Run(Action<string> log)
    {
        var failures = 0;

        // Each check copies these widths, so they stay 102 and 60 throughout.
        var widths = new double[] { 102, 60 };
        const double Room = 600;

        Check("title's line dragged left widens the first column",
            ColumnWidths.Drag(widths, 0, -30, Room),
            [132, 60], log, ref failures);

        Check("title's line dragged right narrows the first column",
            ColumnWidths.Drag(widths, 0, 30, Room),
            [72, 60], log, ref failures);

        Check("title's line pushes on to the next column, each to its least",
            ColumnWidths.Drag(widths, 0, 200, Room),
            [48, 48], log, ref failures);

        Check("a line between columns moves room from one to the other",
            ColumnWidths.Drag(widths, 1, 10.4, Room),
            [112, 50], log, ref failures);

        Check("the column right of the line keeps its least width",
            ColumnWidths.Drag(widths, 1, 40, Room),
            [114, 48], log, ref failures);

        Check("dragged left, the line pushes the columns before it, then the title",
            ColumnWidths.Drag(widths, 1, -70, Room),
            [48, 130], log, ref failures);

        Check("the title keeps its room",
            ColumnWidths.Drag(widths, 1, -500, 400),
            [48, 212], log, ref failures);

        Check("a column grows no wider than the most",
            ColumnWidths.Drag(new double[] { 475, 60 }, 1, 10, 900),
            [480, 55], log, ref failures);

        Check("the line before the length isn't dragged",
            ColumnWidths.Drag(widths, 2, 50, Room),
            [102, 60], log, ref failures);

        Check("a line that isn't there changes nothing",
            ColumnWidths.Drag(widths, 5, 50, Room),
            [102, 60], log, ref failures);

        Check("fit to the widest text and its padding",
            [ColumnWidths.Fit(widths, 0, 70.2, Room)],
            [88], log, ref failures);

        Check("fit no narrower than the least",
            [ColumnWidths.Fit(widths, 1, 3, Room)],
            [48], log, ref failures);

        Check("a double-click on the title's line fits the first column",
            ColumnWidths.FittedBy(0).Select(index => (double)index), [0], log, ref failures);

        Check("a double-click on a line fits the columns either side",
            ColumnWidths.FittedBy(1).Select(index => (double)index), [0, 1], log, ref failures);

        // The checks replace the shared dragged widths; the finally block puts them back and
        // refreshes, so a failed check leaves the live widths as they were.
        var custom = ColumnWidths.Custom;
        try
        {
            var live = ColumnWidths.Size(nameof(LibraryColumn.Genre),
                LibraryColumns.StandardWidth(LibraryColumn.Genre));
            ColumnWidths.Custom = new Dictionary<string, double>
            {
                [nameof(LibraryColumn.Genre)] = 150,
                [nameof(LibraryColumn.Year)] = 9000,
            };

            Check("dragged widths, within the limits",
                [
                    LibraryColumns.Width(LibraryColumn.Genre),
                    LibraryColumns.Width(LibraryColumn.Year),
                    LibraryColumns.Width(LibraryColumn.Key),
                    PlaylistColumns.Width(PlaylistColumn.Genre),
                ],
                [150.0, 480.0, 56.0, 150.0], log, ref failures);

            ColumnWidths.Refresh();
            Check("every row's cells follow the column's new width",
                [
                    live.Width,
                    LibraryColumns.Size(LibraryColumn.Genre).Width,
                    PlaylistColumns.Size(PlaylistColumn.Genre).Width,
                ],
                [150.0, 150.0, 150.0], log, ref failures);
        }
        finally
        {
            ColumnWidths.Custom = custom;
            ColumnWidths.Refresh();
        }

        log(failures == 0 ? "Column widths: OK" : $"Column widths: {failures} problem(s)");
        return failures;
    }

    private static void Check(string what, IEnumerable<double> actual, double[] expected, Action<string> log, ref int failures)
    {
        var got = actual.ToList();
        if (!got.SequenceEqual(expected))
        {
            log($"Column widths: {what}: expected {string.Join(", ", expected)}, got {string.Join(", ", got)}");
            failures++;
        }
    }
}
