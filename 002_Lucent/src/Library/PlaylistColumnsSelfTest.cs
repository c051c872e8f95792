/*
 * Runs fixed checks and returns how many failed. The checks cover a parsed Spotify track,
 * PlaylistColumns sorting, cell text and offered columns, and SavedPlaylistOrder's comparer and
 * header-click cycle. Each failed check logs one error line through the callback and adds to a
 * shared counter. An exception anywhere ends the run, logs once and counts as one more failure.
 */
using System.Text.Json;
using Lucent.Streaming;

namespace Lucent.Library;

/// <summary>
/// Self-test of <see cref="PlaylistColumns"/> and <see cref="SavedPlaylistOrder"/>.
/// </summary>
public static class PlaylistColumnsSelfTest
{
    public static int Run(Action<string> log)
    {
        int failures = 0;
        // The got text is built even when the check passes.
        void Check(string what, bool ok, string got)
        {
            if (!ok) { log($"::error::Playlist columns: {what}: got {got}."); failures++; }
        }

        try
        {
            // Spotify gives every song the album's release_date, which is what the year is taken from.
            using var document = JsonDocument.Parse(
                """
                {"id":"t1","name":"Roygbiv","duration_ms":151000,"track_number":7,"disc_number":1,"uri":"spotify:track:t1",
                 "artists":[{"name":"Boards of Canada"}],
                 "album":{"name":"Music Has the Right to Children","release_date":"1998-04-20","artists":[{"name":"Boards of Canada"}]}}
                """);
            RemoteTrack? song = SpotifyRemote.ParseTrack(document.RootElement);
            Check("Spotify song", song is { Year: 1998, TrackNumber: 7, Disc: 1, AlbumArtist: "Boards of Canada" },
                song is null ? "nothing" : $"{song.Year}, {song.TrackNumber}, {song.Disc}, {song.AlbumArtist}");

            // addedAt is given only to some, which is what the gap exercises.
            var added = new DateTime(2026, 10, 1, 12, 0, 0, DateTimeKind.Utc);
            // Playlist order is Aged, Lullaby, Blip, Air. Blip has no year and no added date, so
            // it lands last in these column sorts: missing values sort after present ones whatever
            // the direction.
            var tracks = new RemoteTrack[]
            {
                Song("Aged", "M83", "Hurry Up", 2011, added),
                Song("Lullaby", "The Cure", "Disintegration", 1989, added.AddDays(2)),
                Song("Blip", "Beacon", "Blip", 0, null),
                Song("Air", "Bicep", "Isles", 2021, added.AddDays(1)),
            };
            string TitlesBy(PlaylistColumn column, bool descending) =>
                string.Join(", ", PlaylistColumns.Sort(tracks, column, descending).Select(song => song.Track.Title));

            // Lullaby was added two days in, Air one and Aged at the start, so descending gives
            // those three in that order before Blip.
            Check("newest first", TitlesBy(PlaylistColumn.Added, descending: true) == "Lullaby, Air, Aged, Blip", $"{TitlesBy(PlaylistColumn.Added, true)}");
            Check("oldest first", TitlesBy(PlaylistColumn.Added, descending: false) == "Aged, Air, Lullaby, Blip", $"{TitlesBy(PlaylistColumn.Added, false)}");
            // This expectation relies on RemoteListSorting.SortKey placing The Cure after Bicep
            // and before M83.
            Check("by artist", TitlesBy(PlaylistColumn.Artist, descending: false) == "Blip, Air, Lullaby, Aged", $"{TitlesBy(PlaylistColumn.Artist, false)}");
            // 1989, 2011 and 2021 ascend. Blip's zero year becomes null, not 0, so it goes last
            // instead of first.
            Check("by year", TitlesBy(PlaylistColumn.Year, descending: false) == "Lullaby, Aged, Air, Blip", $"{TitlesBy(PlaylistColumn.Year, false)}");
            // Order reversed flips the list as given rather than re-sorting: Aged, Lullaby, Blip,
            // Air becomes Air, Blip, Lullaby, Aged.
            Check("reversed", TitlesBy(PlaylistColumn.Order, descending: true) == "Air, Blip, Lullaby, Aged", $"{TitlesBy(PlaylistColumn.Order, true)}");

            // The first song by title shows its place on the playlist and its year.
            var sorted = PlaylistColumns.Sort(tracks, PlaylistColumn.Title, descending: false);
            // Aged sorts first by title. Its original index is 0, so its Order cell reads 1 and
            // its Year cell reads 2011.
            var cells = PlaylistColumns.Cells([PlaylistColumn.Order, PlaylistColumn.Year], sorted[0].Track, sorted[0].Order);
            Check("cells", cells.Count == 2 && cells[0].Text == "1" && cells[1].Text == "2011",
                string.Join(" | ", cells.Select(cell => cell.Text)));

            // The playlist offers only the columns its songs have values for.
            IReadOnlyList<PlaylistColumn> offered = PlaylistColumns.For(new RemoteList("p", "Mix", tracks));
            // Some songs have Added and Year values, but no sample song has a genre, so Genre must
            // not be offered.
            Check("offered", offered.Contains(PlaylistColumn.Added) && offered.Contains(PlaylistColumn.Year) && !offered.Contains(PlaylistColumn.Genre),
                string.Join(", ", offered));

            // Saved playlists keep their own places; their songs sort within each of them.
            var rows = new List<LibraryItem>
            {
                new("/m/Mango.mp3", "Zest", "/m", added, null, null),
                new("/m/Apple.mp3", "Zest", "/m", added.AddDays(1), null, null),
                LibraryItem.Placeholder("Empty", "Nothing here yet"),
                new("/m/Cherry.mp3", "Berries", "/m", added.AddDays(2), null, null),
                new("/m/Banana.mp3", "Berries", "/m", added.AddDays(3), null, null),
            };
            // Sorts a copy with the comparer and shows each placeholder as a dash.
            string SavedBy(LibraryColumn column, bool descending)
            {
                var list = rows.ToList();
                var comparer = SavedPlaylistOrder.Comparer(rows, column, descending);
                list.Sort(comparer.Compare);
                return string.Join(", ", list.Select(item => item.IsPlaceholder ? "-" : item.Title));
            }

            // The Zest and Berries groups and the placeholder keep their places, and only songs
            // within a group are reordered.
            Check("saved playlists by title", SavedBy(LibraryColumn.Title, false) == "Apple, Mango, -, Banana, Cherry", SavedBy(LibraryColumn.Title, false));
            // Apple (one day) comes before Mango (none), and Banana (three days) before Cherry
            // (two).
            Check("saved playlists newest first", SavedBy(LibraryColumn.Added, true) == "Apple, Mango, -, Banana, Cherry", SavedBy(LibraryColumn.Added, true));
            Check("saved playlists oldest first", SavedBy(LibraryColumn.Added, false) == "Mango, Apple, -, Cherry, Banana", SavedBy(LibraryColumn.Added, false));

            // Three clicks on one heading: its first direction, the other one, then back to the playlists' order.
            var clicks = new List<string>();
            (LibraryColumn? Sorted, bool Descending) state = (null, false);
            for (int i = 0; i < 3; i++)
            {
                // Bpm's expected cycle starts ascending. The first click returns (Bpm, false), the
                // second matches the first direction and flips it, and the third clears the sort.
                state = SavedPlaylistOrder.Next(state.Sorted, state.Descending, LibraryColumn.Bpm);
                clicks.Add(state.Sorted is null ? "order" : state.Descending ? "down" : "up");
            }
            Check("saved playlist heading clicks", string.Join(" ", clicks) == "up down order", string.Join(" ", clicks));
        }
        catch (Exception ex) { log($"::error::Playlist columns: {ex.GetType().Name}: {ex.Message}"); return failures + 1; }
        return failures;
    }

    /// <summary>
    /// Every sample song lasts three minutes and passes its title as the first two constructor
    /// arguments. A year of zero leaves the song with no year in the columns.
    /// </summary>
    internal static RemoteTrack Song(string title, string artist, string album, uint year, DateTime? added) =>
        new(title, title, artist, album, TimeSpan.FromMinutes(3), null, null, null, added) { Year = year };
}
