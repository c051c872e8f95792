/*
 * A single row of the library view, which is a file track, an empty-folder placeholder or a remote
 * playlist. It starts with names taken from its path and folder, then gets its title, artist and
 * duration when ApplyTags hands it a Track. Plays, rating and last-played time are read live from
 * TrackStats.Shared on each access. After the relevant change, callers invoke ApplyTags,
 * ColumnsChanged or StatsChanged so bound views get PropertyChanged for the values that depend on
 * it.
 */
using System.ComponentModel;
using Lucent.Playlist;
using Lucent.Streaming;

namespace Lucent.Library;

public sealed class LibraryItem : INotifyPropertyChanged {
	public LibraryItem(string path, string folder, string directory, DateTime added, string? section = null, string? sectionDirectory = null) {
		Path = path;
		Folder = folder;
		Directory = directory;
		// With no section given, the section equals the folder, so IsInSection is false for a
		// track sitting directly in its section.
		Section = section ?? folder;
		SectionDirectory = sectionDirectory ?? directory;
		Added = added;
		FileName = System.IO.Path.GetFileNameWithoutExtension(path);
		// The title stays the bare file name until ApplyTags replaces it, and the headings stay
		// section and folder until SetHeadings replaces them.
		_title = FileName;
		Heading = Section;
		Subheading = Folder;
	}

	// Something for the library's empty folder rows to say, rather than hiding them
	public static LibraryItem Placeholder(string folder, string text) => new(string.Empty, folder, string.Empty, DateTime.MinValue) { _title = text };

	public static List<LibraryItem> RemotePlaylistRows(RemoteApp app, string section, IReadOnlyList<RemotePlaylist> playlists, RemotePlaylistSort sort) {
		// The first playlist counts as liked songs only if it has neither a song count nor an
		// owner. Otherwise this yields nothing and Skip(0) keeps every playlist in the sorted
		// part.
		var liked = playlists.Take(1).Where(playlist => !playlist.Songs.HasValue && playlist.Owner is null);
		var others = playlists.Skip(liked.Count());
		others = sort switch {
			RemotePlaylistSort.Name => others.OrderBy(playlist => playlist.Name, StringComparer.CurrentCultureIgnoreCase),
			RemotePlaylistSort.MostSongs => others.OrderByDescending(playlist => playlist.Songs ?? -1),
			_ => others
		};
		// Liked songs come first, then the user's own playlists, then followed ones, each group in
		// the chosen sort. For example, [Liked, A by X, B] reads Liked, B, A.
		return liked.Concat(others.Where(playlist => playlist.Owner is null)).Concat(others.Where(playlist => playlist.Owner is not null))
			.Select(playlist => {
				// A count of 1234 reads "1,234 songs" in an en-US culture. Any playlist without a
				// count reads as liked songs.
				string songs = playlist.Songs switch { 1 => "1 song", int n => $"{n:N0} songs", null => "Your liked songs" };
				string category = playlist.Owner is null ? "Your playlists" : "Following";
				return new LibraryItem(string.Empty, $"{section} / {category}", string.Empty, DateTime.MinValue, section) {
					_title = playlist.Name,
					_remoteDetails = playlist.Owner is null ? songs : $"{songs}  ·  by {playlist.Owner}",
					RemotePlaylist = playlist,
					RemoteApp = app
				};
			}).ToList();
	}

	public event PropertyChangedEventHandler? PropertyChanged;

	/// <summary>
	/// Remote playlist rows are built with an empty path too, so they count as placeholders here
	/// and report zero stats.
	/// </summary>
	public bool IsPlaceholder => Path.Length == 0;
	public RemotePlaylist? RemotePlaylist { get; private init; }
	public RemoteApp? RemoteApp { get; private init; }

	// The placeholder row has nothing to show
	public bool ShowsCover => !IsPlaceholder;
	public string? CoverUrl => Track?.CoverUrl;

	public string Path { get; }
	public string FileName { get; }
	public string Folder { get; }
	public string Directory { get; }
	public string Section { get; }
	public string SectionDirectory { get; }

	// Whether this track is in a subfolder of its section, rather than directly inside it
	public bool IsInSection => !string.Equals(Section, Folder, StringComparison.Ordinal);

	// What to call this track's folder inside its section, without the section prefix
	public string SubFolder => IsInSection && Folder.StartsWith(Section + " / ", StringComparison.Ordinal)
		? Folder[(Section.Length + 3)..]
		: Folder;

	// How this row reads when grouped, which isn't always the folder it lives in
	public string Heading { get; private set; }
	public string Subheading { get; private set; }

	// Whether the subheading says something the heading doesn't
	public bool HasSubheading => !string.Equals(Heading, Subheading, StringComparison.Ordinal);

	// The label given along with the headings, or else the track's subfolder
	public string SubheadingLabel => _subheadingLabel ?? SubFolder;
	private string? _subheadingLabel;

	internal void SetHeadings(string heading, string subheading, string subheadingLabel) {
		Heading = heading;
		Subheading = subheading;
		_subheadingLabel = subheadingLabel;
	}
	public DateTime Added { get; }

	private string _title;
	public string Title => _title;

	private string _artist = string.Empty;
	public string Artist => _artist;
	public string Album => Track?.Album ?? string.Empty;

	private string _durationText = string.Empty;
	public string DurationText => _durationText;

	private string _remoteDetails = string.Empty;
	/// <summary>
	/// A local track reads, for example, "artist  ·  date  ·  stars  ·  3 plays", and the date
	/// alone leads when there is no artist.
	/// </summary>
	public string Details => RemotePlaylist is not null ? _remoteDetails
		: IsPlaceholder ? string.Empty
		: Track is { IsStreamed: true } ? (string.IsNullOrEmpty(_artist) ? "Spotify" : $"{_artist}  ·  Spotify")
		: string.IsNullOrEmpty(_artist) ? $"{Added:d}{StatsText}" : $"{_artist}  ·  {Added:d}{StatsText}";

	// What's known about this track beyond what's in the file
	public int Plays => IsPlaceholder ? 0 : TrackStats.Shared.PlaysOf(Path);
	public int Rating => IsPlaceholder ? 0 : TrackStats.Shared.RatingOf(Path);
	public DateTime? LastPlayed => IsPlaceholder ? null : TrackStats.Shared.LastPlayedOf(Path);

	/// <summary>
	/// Empty when the track is unrated and unplayed. A single play reads "1 play".
	/// </summary>
	private string StatsText {
		get {
			int rating = Rating;
			int plays = Plays;
			string stars = rating > 0 ? "  ·  " + TrackStats.Stars(rating) : string.Empty;
			return plays > 0 ? $"{stars}  ·  {plays:N0} {(plays == 1 ? "play" : "plays")}" : stars;
		}
	}

	public Track? Track { get; private set; }
	public bool HasTags => Track is not null;

	// What a library search matches against, computed once rather than per item per search
	private string? _searchKey;
	/// <summary>
	/// The key is cached, and ApplyTags clears it so that newly read tags become searchable.
	/// </summary>
	public string SearchKey => _searchKey ??= RemotePlaylist is { } playlist ? SearchText.Key(playlist.Name, playlist.Owner ?? string.Empty)
		: SearchText.Key(_title, _artist, Album, Track?.Tags.AlbumArtist, Track?.Tags.Genre, Track?.Tags.Composer, FileName);

	// One cell per shown column, sized and aligned as that column is
	public IReadOnlyList<LibraryCell> Cells => IsPlaceholder || RemotePlaylist is not null ? Array.Empty<LibraryCell>()
		: LibraryColumns.Shown.Select(column => new LibraryCell(
			LibraryColumns.Text(column, this), LibraryColumns.Size(column), LibraryColumns.AlignRight(column))).ToList();
	/// <summary>
	/// Stays false when no columns are shown, so rows with no cells to lay out can be told apart.
	/// </summary>
	public bool HasCells => LibraryColumns.Shown.Count > 0 && !IsPlaceholder && RemotePlaylist is null;

	/// <summary>
	/// Call after the shown columns change, since both properties read LibraryColumns.Shown on
	/// every access.
	/// </summary>
	public void ColumnsChanged() {
		Raise(nameof(Cells));
		Raise(nameof(HasCells));
	}

	/// <summary>
	/// Before tags are applied this reads the file each time, because the result isn't stored on
	/// the item.
	/// </summary>
	public Track ToTrack() => Track ?? Track.FromFile(Path);

	public void ApplyTags(Track track) {
		Track = track;
		_title = track.Title;
		_artist = track.Artist;
		_durationText = track.DurationText;
		// Dropping the key makes the next SearchKey read rebuild it from the new title, artist and
		// tags.
		_searchKey = null;
		Raise(nameof(Title));
		Raise(nameof(Artist));
		Raise(nameof(DurationText));
		Raise(nameof(Details));
		Raise(nameof(Cells));
		Raise(nameof(CoverUrl));
	}

	private bool _isCurrent;
	public bool IsCurrent {
		get => _isCurrent;
		set {
			// Raises only on a real change, so setting the same value again doesn't refresh
			// bindings.
			if (_isCurrent != value) {
				_isCurrent = value;
				Raise(nameof(IsCurrent));
			}
		}
	}

	public void StatsChanged() {
		Raise(nameof(Details));
		// Cells is refreshed only when a shown column displays play count, last-played time or
		// rating.
		if (LibraryColumns.Shown.Any(column => column is LibraryColumn.Plays or LibraryColumn.LastPlayed or LibraryColumn.Rating))
			Raise(nameof(Cells));
	}

	private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
