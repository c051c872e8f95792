namespace Lucent.Library;

public static class LibrarySorts {
	public static string Label(LibrarySort sort) => sort switch {
		LibrarySort.Newest => "Newest first",
		LibrarySort.Oldest => "Oldest first",
		LibrarySort.Title => "Title",
		LibrarySort.Artist => "Artist",
		LibrarySort.MostPlayed => "Most played",
		LibrarySort.RecentlyPlayed => "Recently played",
		LibrarySort.Rating => "Rating",
		_ => "File name"
	};

	// Generated from the enum, so a sort added there appears on its own
	public static IReadOnlyList<LibrarySort> All { get; } = Enum.GetValues<LibrarySort>();
}
