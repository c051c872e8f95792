/*
 * Enums for the library: the columns a track list and a playlist can show, grouping and sort
 * orders, the order of remote playlists, and tag fields. PlaylistColumn shares many names with
 * LibraryColumn, but it is a separate type, so values must be mapped between them rather than
 * cast.
 */
namespace Lucent.Library;

public enum LibraryColumn
{
    Title, Artist, Album, AlbumArtist, Genre, Year, Track, Disc, Composer, Bpm, Key,
    Length, Bitrate, SampleRate, Format, Rating, Plays, LastPlayed, Added, FileName, Comment,
}

public enum LibraryGrouping { Folders, Artists, Albums }

public enum LibrarySort
{
    Newest, Oldest, Title, Artist, FileName, MostPlayed, RecentlyPlayed, Rating,
}

public enum PlaylistColumn
{
    Order, Title, Artist, Album, AlbumArtist, Genre, Year, Track, Disc, Added, Length,
}

public enum RemotePlaylistSort { AppOrder, Name, MostSongs }

public enum TagField
{
    Title, Artist, Album, AlbumArtist, Year, Track, TrackCount, Disc, DiscCount,
    Genre, Composer, Bpm, Key, Comment, Lyrics,
}
