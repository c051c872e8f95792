/*
 * Scans a folder of tagged WAV files and checks the tracks read, album grouping with title sort,
 * and search that ignores case and accents.
 */
using Lucent.Library;
using Lucent.Playlist;
using Lucent.Settings;
using Xunit;

namespace Lucent.Tests.Library;

public class LibraryScanTests
{
    /// <summary>
    /// Writes a WAV of the given length and tags title, artist and album, with an empty album
    /// written as given.
    /// </summary>
    static void Song(string path, string title, string artist, string album, double seconds)
    {
        TestFiles.Wav(path, seconds);
        var changes = new TagChanges();
        changes.Fields[TagField.Title] = title;
        changes.Fields[TagField.Artist] = artist;
        changes.Fields[TagField.Album] = album;
        TagWriter.Commit(TagWriter.Prepare(path, changes));
    }

    [Fact]
    public void AFolderIsScannedGroupedSortedAndSearched()
    {
        string music = TestFiles.Folder("scan");
        Song(Path.Combine(music, "Bicep", "Isles", "2.wav"), "Saku", "Bicep", "Isles", 2);
        Song(Path.Combine(music, "Bicep", "Isles", "1.wav"), "Atlas", "Bicep", "Isles", 3);
        Song(Path.Combine(music, "Loose", "3.wav"), "Café", "Four Tet", "", 1);
        // A text file among the songs must not be loaded, which leaves 3 tracks.
        File.WriteAllText(Path.Combine(music, "notes.txt"), "not music");

        var tracks = MusicFiles.Load([music]);
        Assert.Equal(3, tracks.Count);
        var atlas = tracks.Single(track => track.Title == "Atlas");
        Assert.Equal(("Bicep", "Isles"), (atlas.Artist, atlas.Album));
        Assert.Equal(3, atlas.Duration.TotalSeconds, 1);

        var items = tracks.Select(track =>
        {
            var item = new LibraryItem(track.Path, "Music", Path.GetDirectoryName(track.Path)!, DateTime.Now);
            item.ApplyTags(track);
            return item;
        }).ToList();
        var settings = new AppSettings { LibraryGrouping = LibraryGrouping.Albums, LibrarySort = LibrarySort.Title };
        LibraryGroups.Assign(items, settings.LibraryGrouping);
        // Comparer gets a separate copy of the items, not the list that Sort is reordering.
        items.Sort(LibraryGroups.Comparer(items.ToList(), settings).Compare);
        // Headings join album and artist with a spaced dot, and the song with an empty album gets
        // NoAlbum and sorts after the album group, where Atlas comes before Saku.
        Assert.Equal(["Isles  ·  Bicep", "Isles  ·  Bicep", LibraryGroups.NoAlbum], items.Select(item => item.Heading));
        Assert.Equal(["Atlas", "Saku", "Café"], items.Select(item => item.Title));

        // CAFE matches Café without case or accent, and four matches its artist. Neither word is
        // in the other songs.
        var words = SearchText.Words("CAFE four");
        Assert.Equal(["Café"], items.Where(item => SearchText.Matches(item.SearchKey, words)).Select(item => item.Title));
    }
}
