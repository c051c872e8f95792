namespace Lucent.Import;

public static class ImportSources
{
	/// <summary>
	/// Any value not listed here, including an undefined one, gets the last label.
	/// </summary>
	public static string Label(ImportSource source) => source switch
	{
		ImportSource.AppleMusic => "Apple Music",
		ImportSource.MusicBee => "MusicBee",
		ImportSource.Foobar2000 => "foobar2000",
		ImportSource.PlaylistFiles => "Playlist files",
		ImportSource.FileTags => "File tags",
		ImportSource.Plex => "Plex",
		_ => "YouTube Music",
	};
}

/// <summary>One track out of another app's library, with the play history it kept.</summary>
public sealed record ImportedTrack
{
	public string Path { get; init; }
	public string Title { get; init; }
	public string Artist { get; init; }
	public string Album { get; init; }
	public TimeSpan Duration { get; init; }
	public int Plays { get; init; }
	public int Rating { get; init; }
	public DateTime? LastPlayed { get; init; }
	public bool Loved { get; init; }

	/// <summary>The other player counted plays, a rating or a last play for it.</summary>
	public bool HasStats => Plays > 0 || Rating > 0 || LastPlayed != null;

	/// <summary>"Artist – Title", or the file's name when there are no tags, so a wizard that
	/// can't read a track's tags can still show one.</summary>
	public string Label => !string.IsNullOrWhiteSpace(Title)
		? string.IsNullOrWhiteSpace(Artist) ? Title : $"{Artist} – {Title}"
		: string.IsNullOrEmpty(Path) ? "Unknown song" : System.IO.Path.GetFileName(Path.Replace('\\', '/').TrimEnd('/'));

	/// <summary>
	/// A 0–100 rating as stars out of five: nothing is no stars, anything above it at least one,
	/// a star for each 20, rounded up.
	/// </summary>
	public static int StarsFromPercent(double percent)
		=> percent <= 0 ? 0 : Math.Clamp((int)Math.Ceiling(percent / 20 - 0.01), 1, 5);
}

public sealed record ImportedPlaylist(string Name, IReadOnlyList<ImportedTrack> Tracks);

public sealed class ImportedLibrary(ImportSource source)
{
	public ImportSource Source { get; } = source;
	public List<ImportedTrack> Tracks { get; } = [];
	public List<ImportedPlaylist> Playlists { get; } = [];
}
