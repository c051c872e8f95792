using System.Collections;
using Lucent.Playlist;
using Lucent.Settings;

namespace Lucent.Library;

public sealed class LibraryItemComparer : IComparer {
	private readonly LibrarySort _sort;
	private readonly LibraryColumn? _column;
	private readonly bool _descending;

	public LibraryItemComparer(LibrarySort sort) => _sort = sort;

	public LibraryItemComparer(LibraryColumn column, bool descending) {
		_column = column;
		_descending = descending;
	}

	public static LibraryItemComparer For(AppSettings settings) => settings.LibrarySortColumn is { } column
		? new(column, settings.LibrarySortDescending)
		: new(settings.LibrarySort);

	public static string LabelFor(AppSettings settings) =>
		settings.LibrarySortColumn is { } column ? LibraryColumns.SortLabel(column, settings.LibrarySortDescending) : LibrarySorts.Label(settings.LibrarySort);

	// Only reads tags when grouping or the sort actually needs them, rather than for the whole
	// library every time it's fetched
	public static bool NeedsTags(AppSettings settings) => settings.GroupLibraryByFolder
		|| (settings.LibrarySortColumn is { } column
			? column is not (LibraryColumn.Plays or LibraryColumn.LastPlayed or LibraryColumn.Rating or LibraryColumn.Added or LibraryColumn.FileName)
			: settings.LibrarySort is LibrarySort.Title or LibrarySort.Artist);

	// Same idea for the per-track stats
	public static bool NeedsStats(AppSettings settings) => settings.LibrarySortColumn is { } column ? column is LibraryColumn.Plays or LibraryColumn.LastPlayed or LibraryColumn.Rating
		: settings.LibrarySort is LibrarySort.MostPlayed or LibrarySort.RecentlyPlayed or LibrarySort.Rating;

	/// <summary>
	/// Every path ends on an ordinal path comparison, so only the same path ties and the order
	/// stays stable.
	/// </summary>
	public int Compare(object? x, object? y) {
		var a = (LibraryItem)x!;
		var b = (LibraryItem)y!;

		if (_column is { } column) {
			int result = LibraryColumns.Compare(column, a, b, _descending);
			// Column ties fall back to the album order, then to the path.
			if (result == 0) result = AlbumOrder(a, b);
			if (result == 0) return string.Compare(a.Path, b.Path, StringComparison.OrdinalIgnoreCase);
			return result;
		}

		int order = _sort switch {
			LibrarySort.Newest => b.Added.CompareTo(a.Added),
			LibrarySort.Oldest => a.Added.CompareTo(b.Added),
			LibrarySort.Title => CompareText(a.Title, b.Title),
			LibrarySort.Artist => CompareArtists(a, b),
			LibrarySort.MostPlayed => Then(b.Plays.CompareTo(a.Plays), a, b),
			LibrarySort.RecentlyPlayed => Then((b.LastPlayed ?? DateTime.MinValue).CompareTo(a.LastPlayed ?? DateTime.MinValue), a, b),
			LibrarySort.Rating => Then(b.Rating.CompareTo(a.Rating), a, b),
			_ => CompareText(a.FileName, b.FileName)
		};
		if (order == 0) return string.Compare(a.Path, b.Path, StringComparison.OrdinalIgnoreCase);
		return order;
	}

	// Ties on the other sorts fall back to the artist, rather than by whatever order the
	// directory was read in
	private static int Then(int result, LibraryItem a, LibraryItem b) => result != 0 ? result : CompareArtists(a, b);

	// Untagged tracks go after the tagged ones: sorting by this column should get you to
	// music you actually have info on without scrolling past the whole unknown lot first
	private static int CompareArtists(LibraryItem a, LibraryItem b) {
		// False sorts before true, so an empty artist goes after a filled one.
		int order = string.IsNullOrEmpty(a.Artist).CompareTo(string.IsNullOrEmpty(b.Artist));
		if (order != 0) return order;
		order = CompareText(a.Artist, b.Artist);
		return order != 0 ? order : AlbumOrder(a, b);
	}

	// Ties are broken by artist, album, disc, track and title, in that order
	private static readonly LibraryColumn[] AlbumOrderColumns =
		{ LibraryColumn.Artist, LibraryColumn.Album, LibraryColumn.Disc, LibraryColumn.Track, LibraryColumn.Title };

	// Disc and track numbers are compared as numbers rather than text, with untracked ones last
	public static int TrackOrder(LibraryItem a, LibraryItem b) {
		int order = LibraryColumns.Compare(LibraryColumn.Album, a, b, false);
		if (order != 0) return order;

		var left = a.Track?.Tags ?? TrackTagValues.None;
		var right = b.Track?.Tags ?? TrackTagValues.None;
		// A missing disc number of 0 is treated as disc 1, so tracks without one sit with disc 1.
		order = Math.Max(left.Disc, 1u).CompareTo(Math.Max(right.Disc, 1u));
		if (order != 0) return order;
		// Track 0 means untracked; false before true puts it last, e.g. 3 before 0.
		order = (left.TrackNumber == 0u).CompareTo(right.TrackNumber == 0u);
		if (order == 0) order = left.TrackNumber.CompareTo(right.TrackNumber);
		return order != 0 ? order : CompareText(a.FileName, b.FileName);
	}

	private static int AlbumOrder(LibraryItem a, LibraryItem b) {
		foreach (var column in AlbumOrderColumns) {
			int order = LibraryColumns.Compare(column, a, b, false);
			if (order != 0) return order;
		}
		return 0;
	}

	private static int CompareText(string a, string b) => string.Compare(a, b, StringComparison.CurrentCultureIgnoreCase);
}
