/*
 * Checks how library songs are ordered. It builds eleven in-memory songs under a temporary Music
 * root, assigns headings for folder, artist and album grouping, and sorts copies of that list,
 * either with the grouped comparer or with the flat LibraryItemComparer, under several sort modes
 * and columns. One settings object is changed step by step, so each expectation depends on the
 * grouping, sort, column and direction left by the steps above it. LibraryGroups.Assign is run
 * again after every grouping change, because the headings the checks read come from it. Mismatches
 * are counted by the local Equal helper and reported through the caller's log delegate.
 */
using Lucent.Playlist;
using Lucent.Settings;

namespace Lucent.Library;

/// <summary>Checks the order the library sorts its songs in, under each grouping, sort and column.</summary>
/// <remarks>
/// <para>
/// Each mismatch is logged; <see cref="Run"/> returns how many there were, or 1 when the check throws.
/// </para>
/// </remarks>
public static class LibraryGroupsSelfTest
{
    public static int Run(Action<string> log)
    {
        // An exception ends the whole check, and any mismatches already counted are lost: the
        // result is then 1, not the running total.
        try
        {
            return Check(log);
        }
        catch (Exception exception)
        {
            log($"Library headings: {exception.GetType().Name}: {exception.Message}");
            return 1;
        }
    }

    private static int Check(Action<string> log)
    {
        var failures = 0;
        // Used only as the base for the path strings built in Song.
        var root = Path.Combine(Path.GetTempPath(), "Music");
        // A fixed base date makes every added time a known offset. For example, Loose's newest
        // song is at +4 days, Late Night Tales at +2 days, Fabric 50 at +1 day, and the newest
        // Isles song at +5 hours, which gives the newest-first folder order expected below.
        var early = new DateTime(2026, 10, 1);

        var songs = new List<LibraryItem>
        {
            Song("Bicep/Isles", "Saku", "Bicep", "Isles", "", disc: 1, track: 4, added: early.AddHours(3)),
            Song("Bicep/Isles", "Atlas", "Bicep", "Isles", "", disc: 1, track: 1, added: early.AddHours(1)),
            // The album's second disc.
            Song("Bicep/Isles", "Hawk", "Bicep", "Isles", "", disc: 2, track: 1, added: early.AddHours(5)),
            // Tags its artist in capitals.
            Song("Bicep/Isles", "Apricots", "BICEP", "Isles", "", disc: 1, track: 3, added: early.AddHours(2)),
            Song("Comps/Fabric 50", "One", "Four Tet", "Fabric 50", "", track: 2, added: early.AddDays(1)),
            Song("Comps/Fabric 50", "Two", "Caribou", "Fabric 50", "", track: 1, added: early.AddDays(1)),
            Song("Comps/Fabric 50", "Three", "Floating Points", "Fabric 50", "", track: 3, added: early.AddDays(1)),
            // Tagged with an album artist of its own.
            Song("Comps/Late Night Tales", "Four", "Khruangbin", "Late Night Tales", "Bonobo", track: 1, added: early.AddDays(2)),
            Song("Loose", "Single", "Bicep", "", "", added: early.AddDays(3)),
            Song("Loose", "Mystery", "", "", "", added: early.AddDays(4)),
            Song("Loose", "Demo", "", "", "", added: early.AddDays(-1)),
        };

        var settings = new AppSettings { LibrarySort = LibrarySort.Newest };
        settings.LibraryGrouping = LibraryGrouping.Folders;
        // Assign runs before any Sorted call, so every song carries a folder heading first.
        LibraryGroups.Assign(songs, settings.LibraryGrouping);

        var sorted = Sorted(songs, settings);
        Equal("folder in track order",
            sorted.Where(song => song.Folder == "Bicep / Isles").Select(song => song.Title),
            ["Atlas", "Apricots", "Saku", "Hawk"]);
        Equal("folders newest first",
            sorted.Select(song => song.Heading).Distinct(),
            ["Loose", "Comps / Late Night Tales", "Comps / Fabric 50", "Bicep / Isles"]);
        Equal("loose songs newest first",
            sorted.Where(song => song.Folder == "Loose").Select(song => song.Title), ["Mystery", "Single", "Demo"]);

        settings.LibrarySort = LibrarySort.Oldest;
        sorted = Sorted(songs, settings);
        // Oldest first orders folders by their oldest song: Demo at -1 day, Atlas at +1 hour, the
        // Fabric 50 songs at +1 day, then Four at +2 days.
        Equal("folders oldest first",
            sorted.Select(song => song.Heading).Distinct(),
            ["Loose", "Bicep / Isles", "Comps / Fabric 50", "Comps / Late Night Tales"]);
        Equal("loose songs oldest first",
            sorted.Where(song => song.Folder == "Loose").Select(song => song.Title), ["Demo", "Single", "Mystery"]);
        Equal("album in track order oldest first",
            sorted.Where(song => song.Folder == "Bicep / Isles").Select(song => song.Title),
            ["Atlas", "Apricots", "Saku", "Hawk"]);

        // An album and loose songs in one folder: the album stays together.
        var mixed = new List<LibraryItem>
        {
            Song("Mixed", "Old loose", "", "", "", added: early),
            Song("Mixed", "Side B", "Bicep", "Lost", "", track: 2, added: early.AddDays(2)),
            Song("Mixed", "Side A", "Bicep", "Lost", "", track: 1, added: early.AddDays(1)),
            Song("Mixed", "New loose", "", "", "", added: early.AddDays(3)),
        };
        settings.LibrarySort = LibrarySort.Newest;
        // The mixed list gets its own Assign, because its headings are separate from those of the
        // main list.
        LibraryGroups.Assign(mixed, settings.LibraryGrouping);
        // The Lost album's newest song is at +2 days, so the album sits between New loose (+3
        // days) and Old loose (day 0), with its songs kept in track order rather than by date.
        Equal("album kept together among loose songs",
            Sorted(mixed, settings).Select(song => song.Title), ["New loose", "Side A", "Side B", "Old loose"]);

        settings.LibrarySort = LibrarySort.Title;
        Equal("folder by title",
            Sorted(songs, settings).Where(song => song.Folder == "Loose").Select(song => song.Title),
            ["Demo", "Mystery", "Single"]);
        settings.LibrarySort = LibrarySort.Artist;
        // Single is the only loose song with an artist, so it comes first; the two untagged songs
        // follow in title order.
        Equal("folder by artist, no artist last",
            Sorted(songs, settings).Where(song => song.Folder == "Loose").Select(song => song.Title),
            ["Single", "Demo", "Mystery"]);

        // ---- By artist -----------------------------------------------------
        settings.LibrarySort = LibrarySort.Newest;
        settings.LibraryGrouping = LibraryGrouping.Artists;
        LibraryGroups.Assign(songs, settings.LibraryGrouping);
        sorted = Sorted(songs, settings);
        // Apricots is tagged BICEP, yet the next check expects it under the Bicep heading, so
        // artist headings must match regardless of case. Unknown artist is expected last even
        // though Mystery is the newest song.
        Equal("artists newest first, unknown last",
            sorted.Select(song => song.Heading).Distinct(), ["Bicep", "Bonobo", "Various artists", "Unknown artist"]);
        Equal("artist's songs without an album, then albums in track order",
            sorted.Where(song => song.Heading == "Bicep").Select(song => song.Title),
            ["Single", "Atlas", "Apricots", "Saku", "Hawk"]);
        Equal("compilation in track order",
            sorted.Where(song => song.Heading == "Various artists").Select(song => song.Title),
            ["Two", "One", "Three"]);
        // An album's year rides on the subheading below the heading, not on the heading.
        Equal("album subheading",
            songs.Where(song => song.Title == "Atlas").Select(song => song.SubheadingLabel), ["Isles (2021)"]);

        // ---- By album ------------------------------------------------------
        settings.LibraryGrouping = LibraryGrouping.Albums;
        // Album grouping needs its own Assign; the artist headings from above would otherwise
        // remain.
        LibraryGroups.Assign(songs, settings.LibraryGrouping);
        // By name; songs with no album share one heading, which goes last.
        settings.LibrarySort = LibrarySort.Title;
        sorted = Sorted(songs, settings);
        Equal("albums by name, no album last",
            sorted.Select(song => song.Heading).Distinct(),
            ["Fabric 50  ·  Various artists", "Isles  ·  Bicep", "Late Night Tales  ·  Bonobo", "No album"]);

        // ---- Flat comparison, less the heading ----------------------------
        settings.GroupLibraryByFolder = false;
        // With folder grouping off, Flat uses only LibraryItemComparer, and no headings take part.
        settings.LibrarySort = LibrarySort.Artist;
        var flat = Flat(songs, settings);
        // The case-insensitive filter also picks up Apricots. The album runs in disc, then track
        // order (disc 1 tracks 1, 3, 4, then disc 2), and Single has no album and comes last.
        Equal("by artist in album order",
            flat.Where(song => song.Artist.Equals("Bicep", StringComparison.OrdinalIgnoreCase)).Select(song => song.Title),
            ["Atlas", "Apricots", "Saku", "Hawk", "Single"]);
        settings.LibrarySort = LibrarySort.Newest;
        // The three Fabric 50 songs share one added time, so One in fourth place depends on how
        // the comparer breaks that tie.
        Equal("newest first", Flat(songs, settings).Take(4).Select(song => song.Title), ["Mystery", "Single", "Four", "One"]);
        settings.LibrarySort = LibrarySort.Oldest;
        Equal("oldest first", Flat(songs, settings).Take(3).Select(song => song.Title), ["Demo", "Atlas", "Apricots"]);
        settings.LibrarySort = LibrarySort.Title;
        Equal("by title", Flat(songs, settings).Take(4).Select(song => song.Title), ["Apricots", "Atlas", "Demo", "Four"]);
        settings.LibrarySort = LibrarySort.FileName;
        Equal("by file name", Flat(songs, settings).Take(2).Select(song => song.Title), ["Apricots", "Atlas"]);

        // ---- Columns -------------------------------------------------------
        // Date added, first in the direction the column starts in, then flipped.
        settings.LibrarySortColumn = LibraryColumn.Added;
        // The expected result, newest first, requires DescendingFirst to return true for the Added
        // column.
        settings.LibrarySortDescending = LibraryColumns.DescendingFirst(LibraryColumn.Added);
        Equal("date added newest first", Flat(songs, settings).Take(2).Select(song => song.Title), ["Mystery", "Single"]);
        settings.LibrarySortDescending = false;
        Equal("date added oldest first", Flat(songs, settings).Take(2).Select(song => song.Title), ["Demo", "Atlas"]);

        // Year both ways, with the songs tagged none last either way.
        settings.LibrarySortColumn = LibraryColumn.Year;
        // Only the Isles songs carry a year (2021); every other song's year is 0. The first four
        // are the Isles songs in disc and track order, and the last one sorted is Mystery.
        Equal("year, missing last", Flat(songs, settings).Take(4).Select(song => song.Title).Concat(new[] { Flat(songs, settings)[^1].Title }),
            ["Atlas", "Apricots", "Saku", "Hawk", "Mystery"]);
        settings.LibrarySortDescending = true;
        // Descending still puts Atlas first, which shows that untagged years are not flipped to
        // the front.
        Equal("year flipped, missing still last", Flat(songs, settings).Take(1).Select(song => song.Title), ["Atlas"]);

        // Grouped by folder again, sorted on the date added column.
        settings.GroupLibraryByFolder = true;
        // Grouping and column are both set here, so folder headings are combined with a column
        // sort.
        settings.LibraryGrouping = LibraryGrouping.Folders;
        LibraryGroups.Assign(songs, settings.LibraryGrouping);
        settings.LibrarySortColumn = LibraryColumn.Added;
        settings.LibrarySortDescending = true;
        Equal("folder by date added",
            Sorted(songs, settings).Where(song => song.Folder == "Loose").Select(song => song.Title),
            ["Mystery", "Single", "Demo"]);

        log(failures == 0 ? "Library headings: OK" : $"Library headings: {failures} problem(s)");
        return failures;

        // actual is read into a list once, so a lazy query is enumerated only a single time, for
        // both the comparison and the message.
        void Equal(string what, IEnumerable<string> actual, string[] expected)
        {
            var songs = actual.ToList();
            if (!songs.SequenceEqual(expected))
            {
                log($"Library headings: {what}: expected {string.Join(", ", expected)}, got {string.Join(", ", songs)}");
                // This increments the captured failures count from Check, which is the value Check
                // returns.
                failures++;
            }
        }

        LibraryItem Song(string folder, string title, string artist, string album, string albumArtist,
            uint disc = 0, uint track = 0, DateTime added = default)
        {
            var path = Path.Combine(root, folder);
            var file = Path.Combine(path, $"{title}.flac");
            // The folder label replaces each slash with " / ", so it matches heading text such as
            // "Bicep / Isles" that the checks filter on.
            var item = new LibraryItem(file, folder.Replace("/", " / "), path, added, null, null);
            item.ApplyTags(Track.Sample(file, title, artist, album,
                new TrackTagValues { AlbumArtist = albumArtist, Disc = disc, TrackNumber = track, Year = album == "Isles" ? (uint)2021 : 0 }));
            return item;
        }
    }

    private static List<LibraryItem> Flat(List<LibraryItem> songs, AppSettings settings)
    {
        // Sorting a copy leaves the caller's list in its original order for the next check.
        var sorted = songs.ToList();
        // List.Sort is not stable, so every expected order relies on the comparer itself
        // separating equal songs.
        sorted.Sort(LibraryItemComparer.For(settings).Compare);
        return sorted;
    }

    private static List<LibraryItem> Sorted(List<LibraryItem> songs, AppSettings settings)
    {
        var sorted = songs.ToList();
        // The grouped comparer receives the whole list as well as the settings, alongside the
        // per-item comparison.
        sorted.Sort(LibraryGroups.Comparer(songs, settings).Compare);
        return sorted;
    }
}
