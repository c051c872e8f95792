namespace Lucent.Library;

/// <summary>
/// The library grouped by what each track says it is: a heading band over the
/// songs under it, ordered with the same <see cref="LibraryItemComparer"/>
/// that orders the flat list.  Pure logic over <see cref="LibraryItem"/>s.
/// </summary>
public static class LibraryGroups
{
    public const string UnknownArtist = "Unknown artist";

    /// <summary>
    /// The artist shown for an album whose songs sit under several of them.
    /// Such albums are common — compilations, soundtracks, "Artist feat.
    /// Artist" — and dividing the album by the names instead would scatter it.
    /// </summary>
    public const string VariousArtists = "Various artists";

    /// <summary>The name of the band for a song that carries no album tag.</summary>
    public const string NoAlbum = "No album";

    /// <summary>The grouping's name as the user sees it.</summary>
    public static string Label(LibraryGrouping grouping) => grouping.ToString();

    /// <summary>The grouping's name as the view bar spells it.</summary>
    public static string ButtonLabel(LibraryGrouping grouping) => Label(grouping).ToUpperInvariant();

    /// <summary>What one region of the grouping holds — "283 songs in this album".</summary>
    public static string Noun(LibraryGrouping grouping) => grouping switch
    {
        LibraryGrouping.Artists => "artist",
        LibraryGrouping.Albums => "album",
        _ => "folder",
    };

    public static IReadOnlyList<LibraryGrouping> All { get; } = Enum.GetValues<LibraryGrouping>();

    /// <summary>
    /// Gives every item its heading band and subheading.  Grouped by folders,
    /// items keep the section and folders they were scanned in.
    /// A song with no album tag falls under <see cref="NoAlbum"/>.
    /// <para>
    /// An album is listed under its album artist tag; without one, under the
    /// artist more than half of its songs credit; failing that, under
    /// <see cref="VariousArtists"/>.
    /// </para>
    /// </summary>
    public static void Assign(IReadOnlyList<LibraryItem> items, LibraryGrouping grouping)
    {
        // Folder grouping reuses the headings from scanning and needs no album analysis.
        if (grouping == LibraryGrouping.Folders)
        {
            foreach (LibraryItem item in items)
                item.SetHeadings(item.Section, item.Folder, item.SubFolder);
            return;
        }

        Dictionary<LibraryItem, AlbumInfo> albums = [];
        // Songs with the same album and album artist fall into one group, ignoring case; untagged
        // albums are split by folder through AlbumKey.
        foreach (IGrouping<string, LibraryItem> album in items
            .Where(item => !item.IsPlaceholder && item.Album.Length > 0)
            .GroupBy(AlbumKey, StringComparer.CurrentCultureIgnoreCase))
        {
            List<LibraryItem> songs = album.ToList();
            // The year the album came out, taken from the oldest song that has
            // one — a re-release adds its own, later, year to the same name.
            uint year = songs.Select(song => song.Track?.Tags.Year ?? 0)
                .Where(y => y != 0).DefaultIfEmpty(0u).Min();
            // The first song's spelling of the album name stands for the whole group.
            AlbumInfo info = new(songs[0].Album, ArtistOf(songs), year);
            foreach (LibraryItem song in songs)
                albums[song] = info;
        }

        // Artist and album names that differ only in case share the spelling
        // seen first, so one artist or album makes one band.
        Dictionary<string, string> spellings = new(StringComparer.CurrentCultureIgnoreCase);
        // Assigning through the indexer records the first spelling, and every later name that
        // matches ignoring case returns it.
        string Spelled(string name)
            => spellings.TryGetValue(name, out string? spelling) ? spelling : spellings[name] = name;

        foreach (LibraryItem item in items)
        {
            if (item.IsPlaceholder)
                continue;
            AlbumInfo? info = albums.GetValueOrDefault(item);
            // A song outside any album falls back to its own artist, then to UnknownArtist.
            string artist = Spelled(info?.Artist ?? (item.Artist.Length > 0 ? item.Artist : UnknownArtist));
            if (grouping == LibraryGrouping.Artists)
            {
                if (info is null)
                    item.SetHeadings(artist, artist, artist);
                else
                {
                    string album = Spelled(info.Name);
                    // The year tells apart albums of one name under one artist, for example "Live
                    // (1998)".
                    string name = info.Year > 0 ? album + " (" + info.Year + ")" : album;
                    item.SetHeadings(artist, artist + " / " + album, name);
                }
            }
            else
            {
                // The artist is part of the album band, so same-named albums by different artists
                // stay apart.
                string name = info is null ? NoAlbum : Spelled(info.Name) + "  ·  " + artist;
                item.SetHeadings(name, name, name);
            }
        }
    }

    /// <summary>
    /// Whether a heading is one the grouping made up for songs it could not
    /// place — <see cref="UnknownArtist"/> or <see cref="NoAlbum"/>.  Such
    /// headings rank after the rest; see <see cref="Comparer"/>.
    /// </summary>
    public static bool IsUnknown(string heading) => heading == UnknownArtist || heading == NoAlbum;

    /// <summary>Orders the items the way they are laid out.</summary>
    public static System.Collections.IComparer Comparer(IReadOnlyList<LibraryItem> items, Lucent.Settings.AppSettings settings)
        => new GroupComparer(items, settings);

    /// <summary>
    /// Which set of songs an album is — the album and its album artist.
    /// A song with no album artist is told apart by its folder, so untagged
    /// albums of one title in different folders stay apart.
    /// </summary>
    private static string AlbumKey(LibraryItem item)
    {
        string albumArtist = item.Track?.Tags.AlbumArtist ?? "";
        // The "\0" separators cannot occur in tag text, and the doubled one keeps a folder key
        // from matching an album artist key.
        return albumArtist.Length > 0
            ? item.Album + "\0" + albumArtist
            : item.Album + "\0\0" + Path.GetDirectoryName(item.Path);
    }

    /// <summary>The artist an album is listed under: its album artist tag, or the name most of its songs credit.</summary>
    private static string ArtistOf(IReadOnlyList<LibraryItem> songs)
    {
        string? tagged = songs.Select(song => song.Track?.Tags.AlbumArtist).FirstOrDefault(name => !string.IsNullOrEmpty(name));
        if (tagged is not null)
            return tagged;
        List<LibraryItem> credited = songs.Where(song => song.Artist.Length > 0).ToList();
        if (credited.Count == 0)
            return UnknownArtist;
        // Names that differ only in case count as one credit; the artist must
        // be credited by more than half of the album's songs.
        IGrouping<string, LibraryItem> top = credited.GroupBy(song => song.Artist, StringComparer.CurrentCultureIgnoreCase).MaxBy(artist => artist.Count())!;
        // Strict majority: on a 4-song album an artist credited twice is not enough, since 2 * 2
        // is not greater than 4, and the album goes under VariousArtists. Songs with no artist
        // still count in the total.
        return top.Count() * 2 > songs.Count ? top.First().Artist : VariousArtists;
    }
    /// <summary>Ranks the groups in the order the library lays them out.</summary>
    private sealed class GroupComparer : System.Collections.IComparer
    {
        private readonly LibraryItemComparer _songs;
        private readonly bool _albumOrder;
        private readonly bool _unknownLast;
        private readonly Dictionary<string, int> _headings = new(StringComparer.Ordinal);
        private readonly Dictionary<string, int> _subheadings = new(StringComparer.Ordinal);
        private readonly Dictionary<string, int> _albums = new(StringComparer.Ordinal);

        public GroupComparer(IReadOnlyList<LibraryItem> items, Lucent.Settings.AppSettings settings)
        {
            _songs = LibraryItemComparer.For(settings);
            // "Unknown artist" and "No album" hold the songs a grouping could
            // not place; they rank after every other heading.  Grouping by
            // folders never makes them.
            _unknownLast = settings.LibraryGrouping != LibraryGrouping.Folders;
            // Album order keeps an album's songs together in track order, within the sorts where
            // songs are not ranked by name.
            _albumOrder = settings.LibrarySortColumn is null &&
                settings.LibrarySort is LibrarySort.Newest or LibrarySort.Oldest or LibrarySort.Artist;
            bool byName = settings.LibrarySortColumn is null &&
                settings.LibrarySort is LibrarySort.Title or LibrarySort.FileName;
            List<LibraryItem> songs = items.Where(item => !item.IsPlaceholder).ToList();
            if (byName)
            {
                // By name: headings and subheadings rank in alphabetical order.
                Rank(_headings, songs.Select(item => item.Heading).Distinct().Order(StringComparer.CurrentCultureIgnoreCase));
                // Subheadings rank by their display label, yet are keyed by Subheading, since
                // labels can repeat across subheadings.
                Rank(_subheadings, songs.OrderBy(item => item.SubheadingLabel, StringComparer.CurrentCultureIgnoreCase).Select(item => item.Subheading));
                return;
            }
            // Otherwise headings, subheadings and albums rank by where they
            // first appear in the songs' own sort order.
            songs.Sort(_songs.Compare);
            Rank(_headings, songs.Select(item => item.Heading));
            Rank(_subheadings, songs.Select(item => item.Subheading));
            if (_albumOrder)
                foreach (LibraryItem item in songs)
                    _albums.TryAdd(AlbumOf(item), _albums.Count);
        }

        private static string AlbumOf(LibraryItem item)
            => item.Album.Length > 0 ? item.Heading + "\0" + item.Subheading + "\0" + item.Album.ToUpperInvariant() : item.Path;

        private void Rank(Dictionary<string, int> ranks, IEnumerable<string> inOrder)
        {
            foreach (string name in inOrder)
                ranks.TryAdd(name, _unknownLast && IsUnknown(name) ? int.MaxValue : ranks.Count);
        }

        public int Compare(object? x, object? y)
        {
            // Only LibraryItem values are expected; any other type makes the cast throw.
            LibraryItem a = (LibraryItem)x!, b = (LibraryItem)y!;
            int diff = HeadingRank(a).CompareTo(HeadingRank(b));
            if (diff == 0) diff = SubheadingRank(a).CompareTo(SubheadingRank(b));
            if (diff != 0) return diff;
            if (_albumOrder)
            {
                // An album not ranked in the constructor sorts last rather than throwing.
                diff = _albums.GetValueOrDefault(AlbumOf(a), int.MaxValue).CompareTo(_albums.GetValueOrDefault(AlbumOf(b), int.MaxValue));
                if (diff == 0) diff = LibraryItemComparer.TrackOrder(a, b);
                // The path breaks remaining ties, so equal-looking songs still get a stable, total
                // order.
                return diff == 0 ? string.Compare(a.Path, b.Path, StringComparison.OrdinalIgnoreCase) : diff;
            }
            return _songs.Compare(a, b);
        }

        /// <summary>
        /// Headings not seen at construction, such as from items added later, rank last.
        /// </summary>
        private int HeadingRank(LibraryItem item) => _headings.GetValueOrDefault(item.Heading, int.MaxValue);

        // Items without a subheading rank ahead of those with one.
        private int SubheadingRank(LibraryItem item)
            => item.HasSubheading ? _subheadings.GetValueOrDefault(item.Subheading, int.MaxValue) : -1;
    }

    /// <summary>One album as the library groups by it — the name, the artist it is filed under, and its year.</summary>
    private sealed record AlbumInfo(string Name, string Artist, uint Year);
}
