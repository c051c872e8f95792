using Lucent.Settings;

namespace Lucent.Radio;

/// <summary>A country the radio guide can search, and how many stations it has.</summary>
public sealed record RadioCountry(string Code, string Name, int Stations);

/// <summary>Why a station couldn't be played, and the address it was played from.</summary>
public sealed class RadioProblem(string message, Exception? inner = null) : Exception(message, inner)
{
    public bool Unreadable { get; init; }

    public string? Address { get; init; }
}

/// <summary>
/// What the radio guide's sections hold and how they're ordered, filtered and labelled:
/// which sections can be offered without a connection (favorites and recents are only
/// what has been played here), how a section is sorted, and how a sort reads aloud.
/// </summary>
/// <remarks>
/// The section's name is what <see cref="GenreOf"/> looks up, so it stays English; what
/// the player hears instead is <see cref="SortLabel"/>. <see cref="Featured"/>,
/// <see cref="Favorites"/>, <see cref="Recent"/>, <see cref="AllStations"/> and
/// <see cref="LiveAndVideo"/> are not genres.
/// </remarks>
public static class RadioGuide
{
    /// <summary>The bitrate floors the quality setting offers, in kbps; 0 is any quality.</summary>
    public static readonly IReadOnlyList<int> Qualities = [0, 128, 192, 256, 320];

    public const string Featured = "Featured";

    public const string Favorites = "Favorites";

    /// <summary>What has been played here, newest first, filtered here instead of
    /// being asked for again.</summary>
    public const string Recent = "Recently played";

    /// <summary>Every station, ahead of any genre.</summary>
    public const string AllStations = "All stations";

    /// <summary>Stations with a live DJ or a video version, gathered from the featured
    /// stations, the favorites and what has been played.</summary>
    public const string LiveAndVideo = "Live DJs and video";

    /// <summary>Most stations Recent keeps.</summary>
    public const int RecentLimit = 30;

    /// <summary>
    /// Example: wanting 240 in a 400-wide list gives 120 (400 less the name's 280), in a 600-wide
    /// list gives the full 240, in a 200-wide list gives 0, and in an unmeasured list (0) gives
    /// 240.
    /// </summary>
    public static double DetailsWidthFor(double wanted, double listWidth)
    {
        // The name keeps its room: a list too narrow for the wanted width gives the
        // details only what is left after the name's room. The list's width isn't known
        // until it is measured: width unknown is the wanted width.
        if (listWidth <= 0) return Math.Max(0, wanted);
        return Math.Clamp(wanted, 0, Math.Max(0, listWidth - NameRoom));
    }

    /// <summary>The details column's wanted width, what it gets when the list is wide
    /// enough that the name's room takes nothing from it.</summary>
    public const double DetailsWidth = 240;

    /// <summary>
    /// The width held back for the station's name before the details column gets any of the list.
    /// </summary>
    const double NameRoom = 280;

    /// <summary>Marks a station given by its address rather than by the directory.</summary>
    const string AddressPrefix = "address:";

    /// <summary>
    /// These sections are built only from the featured list and the settings' saved stations, so
    /// they never ask the directory.
    /// </summary>
    public static bool IsLocal(string section) =>
        section is Featured or Favorites or Recent or LiveAndVideo;

    /// <summary>A station with a live DJ: one the live shows know and don't say plays
    /// songs, or one tagged as DJ sets or live DJ.</summary>
    public static bool IsLiveDj(RadioStation station) =>
        LiveShows.Knows(station) && !LiveShows.SaysSongs(station) ||
        station.Tags.Any(tag => tag.Equals("dj sets", StringComparison.OrdinalIgnoreCase) ||
                                tag.Equals("live dj", StringComparison.OrdinalIgnoreCase));

    /// <summary>The genre behind a section's name, or null when the section isn't one.</summary>
    public static Genre? GenreOf(string section) => Genres.All.FirstOrDefault(genre => genre.Name == section);

    /// <summary>How a section is ordered, in the words the guide says it with.</summary>
    public static string SortLabel(RadioSort sort) => sort switch
    {
        RadioSort.Votes => "TOP VOTED",
        RadioSort.Trending => "TRENDING",
        RadioSort.Name => "A TO Z",
        RadioSort.Bitrate => "BEST QUALITY",
        _ => "POPULAR"
    };

    /// <summary>What the order counts, spoken when the sort changes.</summary>
    public static string SortDescription(RadioSort sort) => sort switch
    {
        RadioSort.Votes => "Most voted for by Radio Browser's listeners",
        RadioSort.Trending => "Gaining the most listeners today",
        RadioSort.Name => "By name",
        RadioSort.Bitrate => "Highest bitrate first",
        _ => "Most played lately"
    };

    /// <summary>What the quality setting says a bitrate floor is.</summary>
    public static string QualityLabel(int kbps) => kbps > 0 ? $"{kbps} kbps and up" : "Any quality";

    /// <summary>
    /// OrderBy and OrderByDescending are stable, so stations that tie keep the order they came in.
    /// The result is lazy until it is enumerated.
    /// </summary>
    public static IEnumerable<RadioStation> Sort(IEnumerable<RadioStation> stations, RadioSort sort) => sort switch
    {
        RadioSort.Votes => stations.OrderByDescending(station => station.Votes),
        RadioSort.Trending => stations.OrderByDescending(station => station.Trend),
        RadioSort.Name => stations.OrderBy(station => station.Name, StringComparer.CurrentCultureIgnoreCase),
        RadioSort.Bitrate => stations.OrderByDescending(station => station.Bitrate),
        _ => stations.OrderByDescending(station => station.Clicks)
    };

    /// <summary>Whether a station is about a search's words: each word has to be in its
    /// name, one of its tags, its country or its network. This is what the local
    /// sections are filtered with.</summary>
    public static bool Matches(RadioStation station, string search) =>
        search.Split(' ', StringSplitOptions.RemoveEmptyEntries).All(word =>
            station.Name.Contains(word, StringComparison.CurrentCultureIgnoreCase) ||
            station.Tags.Any(tag => tag.Contains(word, StringComparison.CurrentCultureIgnoreCase)) ||
            station.Country.Contains(word, StringComparison.CurrentCultureIgnoreCase) ||
            (station.Network?.Contains(word, StringComparison.CurrentCultureIgnoreCase) ?? false));

    /// <summary>Whether a station is within the settings' filters: a bitrate floor (0
    /// passes everything; a station without a bitrate never fails it), a country, and
    /// video only.</summary>
    public static bool PassesFilters(RadioStation station, AppSettings settings) =>
        (settings.RadioMinBitrate <= 0 || station.Bitrate == 0 || station.Bitrate >= settings.RadioMinBitrate) &&
        (string.IsNullOrEmpty(settings.RadioCountry) ||
            string.Equals(station.CountryCode, settings.RadioCountry,
                StringComparison.OrdinalIgnoreCase)) &&
        (!settings.RadioVideoOnly || HasVideo(settings, station));

    /// <summary>Whether a station has a video version: it says so itself, or it is
    /// remembered as one in Recent or Favorites.</summary>
    public static bool HasVideo(AppSettings settings, RadioStation station) =>
        station.HasVideo ||
        settings.RadioRecent.Any(saved => saved.Id == station.Id && saved.Video) ||
        settings.RadioFavorites.Any(saved => saved.Id == station.Id && saved.Video);

    /// <summary>Remembers a station as one with a video version, in Recent and
    /// Favorites alike, and returns it marked.</summary>
    public static RadioStation MarkVideo(AppSettings settings, RadioStation station)
    {
        // Records are copied with "with", so the station passed in stays as it was. Only the
        // returned copy and the saved copies carry the mark.
        var marked = station with { Video = true };
        // Saved copies are replaced in place and keep their own other fields, so only Video
        // changes and their positions in each list don't.
        for (int i = 0; i < settings.RadioRecent.Count; i++)
            if (settings.RadioRecent[i].Id == station.Id) settings.RadioRecent[i] = settings.RadioRecent[i] with { Video = true };
        for (int i = 0; i < settings.RadioFavorites.Count; i++)
            if (settings.RadioFavorites[i].Id == station.Id) settings.RadioFavorites[i] = settings.RadioFavorites[i] with { Video = true };
        return marked;
    }

    /// <summary>The stations a local section holds, search and filters applied: what the
    /// list shows and what plays. Featured grouped by network in the networks' order,
    /// Favorites sorted (by name unless another sort was asked for), the rest in the
    /// order they are kept.</summary>
    public static IReadOnlyList<RadioStation> Local(string section, AppSettings settings,
        IReadOnlyList<RadioStation> featured, string search, RadioSort sort)
    {
        // Search and filters apply before sorting and grouping, so hidden stations never shape the
        // order. Favorites and Recent go through FeaturedStations.Latest; LiveAndVideo's stations
        // are used as given.
        var stations =
            (section switch
            {
                Featured => featured,
                Favorites => settings.RadioFavorites.Select(FeaturedStations.Latest).ToList(),
                // Each station once, the featured one first.
                LiveAndVideo => featured.Concat(settings.RadioFavorites).Concat(settings.RadioRecent)
                    .Where(station => IsLiveDj(station) || HasVideo(settings, station))
                    .DistinctBy(station => station.Id).ToList(),
                _ => settings.RadioRecent.Select(FeaturedStations.Latest).ToList()
            })
            .Where(station => Matches(station, search) && PassesFilters(station, settings));

        // Stations without a network share the empty-string group. Because OrderBy is stable,
        // networks that aren't featured, all ranked last, keep the order they first appear in.
        return section switch
        {
            // Favorites are sorted by name unless another sort was asked for.
            Favorites => Sort(stations, sort == default ? RadioSort.Name : sort).ToList(),
            // Grouped by network in the networks' order; within a group, the featured
            // order unless sorted by name.
            Featured => stations.GroupBy(station => station.Network ?? string.Empty)
                .OrderBy(group => NetworkOrder(group.Key))
                .SelectMany(group => sort != RadioSort.Name ? group : Sort(group, sort)).ToList(),
            _ => stations.ToList()
        };
    }

    /// <summary>A station set's groups, one per row, as a section is shown: one row per
    /// network for Featured, otherwise the whole set as one row named after the section.
    /// Nothing when there are no stations, so the guide says it holds nothing.</summary>
    public static IReadOnlyList<(string Name, IReadOnlyList<RadioStation> Stations)> Group(
        IReadOnlyList<RadioStation> stations, string section) =>
        section == Featured
            ? stations.GroupBy(station => station.Network ?? string.Empty)
                .Select(group => (group.Key, (IReadOnlyList<RadioStation>)group.ToList())).ToList()
            : stations.Count > 0 ? [(section, stations)] : [];

    /// <summary>
    /// Matched by Id only, so a favorite saved under another name or address copy still counts.
    /// </summary>
    public static bool IsFavorite(AppSettings settings, RadioStation station) =>
        settings.RadioFavorites.Any(favorite => favorite.Id == station.Id);

    /// <summary>Adds or removes a favorite; one added goes at the end of the list.</summary>
    public static void SetFavorite(AppSettings settings, RadioStation station, bool favorite)
    {
        // Removing first means a station is never a favorite twice, and favoriting one again moves
        // it to the end.
        settings.RadioFavorites.RemoveAll(saved => saved.Id == station.Id);
        if (favorite) settings.RadioFavorites.Add(station);
    }

    /// <summary>Puts a station at the front of Recent (what a play is remembered as) and
    /// holds Recent to its limit. A station that is a favorite too is updated there in
    /// place; the favorites list isn't otherwise touched.</summary>
    public static void Remember(AppSettings settings, RadioStation station)
    {
        // Removing before inserting keeps each station in Recent once, so playing one again only
        // moves it to the front.
        settings.RadioRecent.RemoveAll(saved => saved.Id == station.Id);
        settings.RadioRecent.Insert(0, station);
        // With 31 stations after the insert, the one at index 30 (the oldest) is dropped.
        if (settings.RadioRecent.Count > RecentLimit) settings.RadioRecent.RemoveRange(RecentLimit, settings.RadioRecent.Count - RecentLimit);

        int favorite = settings.RadioFavorites.FindIndex(saved => saved.Id == station.Id);
        // The whole favorite is replaced by the played copy, so a name or other change made at
        // play time reaches Favorites without moving it.
        if (favorite >= 0) settings.RadioFavorites[favorite] = station;
    }

    /// <summary>Stream names that name no station: an exact match only, so a real name
    /// containing one of these words still counts.</summary>
    static readonly HashSet<string> PlaceholderNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Unspecified name", "Unspecified", "no name", "Stream", "-", "Icecast", "SHOUTcast Server"
    };

    /// <summary>A station played straight from a stream address, named as given or,
    /// without a name, after the address's host.</summary>
    public static RadioStation FromAddress(string address, string? name = null)
    {
        // Trimmed before building the Id, so the same address with stray spaces gives the same Id
        // and is matched as one station in the saved lists.
        address = address.Trim();
        name = name?.Trim();
        return new RadioStation { Id = AddressPrefix + address, Name = string.IsNullOrEmpty(name) ? DefaultName(address) : name, StreamUrl = address };
    }

    /// <summary>The address's host, or the address itself when it can't be read as one.</summary>
    static string DefaultName(string address) =>
        Uri.TryCreate(address.Trim(), UriKind.Absolute, out var uri) ? uri.Host : address.Trim();

    /// <summary>Whether an address is one that can be played: an absolute http or https
    /// address once whitespace around it is trimmed.</summary>
    public static bool IsStreamAddress(string address) =>
        Uri.TryCreate(address.Trim(), UriKind.Absolute, out var uri) &&
        (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    /// <summary>Whether a station was played from an address.</summary>
    public static bool IsFromAddress(RadioStation station) => station.Id.StartsWith(AddressPrefix, StringComparison.Ordinal);

    /// <summary>Names a station tuned by address after what its own stream sends. Only
    /// when the station still has its address's default name and the stream name is
    /// something (not nothing and not one of the usual placeholders).</summary>
    public static RadioStation NamedByStream(RadioStation station, string? streamName)
    {
        // A station whose name no longer equals its host name has been named already, by the
        // stream or by a rename, and keeps that name.
        var named = streamName?.Trim();
        if (!IsFromAddress(station) || station.Name != DefaultName(station.StreamUrl) ||
            string.IsNullOrEmpty(named) || PlaceholderNames.Contains(named))
            return station;
        return station with { Name = named };
    }

    /// <summary>Renames a station in Recent and Favorites alike and returns it as
    /// renamed.</summary>
    public static RadioStation Rename(AppSettings settings, RadioStation station, string name)
    {
        // Only the name is copied into saved entries; their other fields stay as saved.
        var renamed = station with { Name = name.Trim() };
        foreach (var list in new[] { settings.RadioFavorites, settings.RadioRecent })
            for (int i = 0; i < list.Count; i++)
                if (list[i].Id == station.Id) list[i] = list[i] with { Name = renamed.Name };
        return renamed;
    }

    /// <summary>The first stream address a playlist names, with the name the playlist
    /// gives it when it gives one: either format (".m3u8" and ".pls"). A plain address
    /// line wins as soon as it is read; the ".pls" entries are tried last, in order.
    /// Comments, blank lines and lines that are neither are skipped.</summary>
    public static (string Address, string? Name)? FirstStreamIn(string playlist)
    {
        // The ".pls" titles by entry number, the ".pls" entries by number, and the name
        // the last "#EXTINF" line gave.
        string? songName = null;
        // Titles are keyed by the text after "Title", e.g. "1" for "Title1=...", and looked up
        // with a File entry's number case-insensitively.
        var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var numbered = new List<(string Number, string Value)>();
        foreach (var raw in playlist.Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith("#EXTINF:", StringComparison.OrdinalIgnoreCase))
            {
                // The name after the comma, where there is one.
                int cut = line.IndexOf(',');
                // "#EXTINF:-1,Jazz FM" gives "Jazz FM". A line without a comma clears the name, so
                // an older name isn't carried onto a later address.
                songName = cut >= 0 ? line[(cut + 1)..].Trim() : null;
                continue;
            }

            if (line.StartsWith("File", StringComparison.OrdinalIgnoreCase))
            {
                // The number between "File" and the equals sign, the address after it.
                int cut = line.IndexOf('=');
                if (cut > 4) { numbered.Add((line[4..cut], line[(cut + 1)..].Trim())); continue; }
            }
            else if (line.StartsWith("Title", StringComparison.OrdinalIgnoreCase))
            {
                int cut = line.IndexOf('=');
                // Same shape as File: "Title1=Jazz" stores "Jazz" under "1". A later title with
                // the same number replaces the earlier one.
                if (cut > 5) { names[line[5..cut]] = line[(cut + 1)..].Trim(); continue; }
            }

            // The name is whatever "#EXTINF" came last before this line, not only one directly
            // above it.
            if (line.Length > 0 && !line.StartsWith('#') && IsStreamAddress(line))
                return (line, string.IsNullOrEmpty(songName) ? null : songName);
        }

        // The first ".pls" entry that is an address, with its entry's title if it has one.
        foreach (var (number, value) in numbered)
            if (IsStreamAddress(value))
                return (value, names.TryGetValue(number, out var named) && named.Length > 0 ? named : null);

        // No line and no entry held an http or https address.
        return null;
    }

    /// <summary>Where a network sits in the guide: its place among the featured networks,
    /// and last when it isn't one of them.</summary>
    static int NetworkOrder(string network)
    {
        // The lookup is ordinal and case-sensitive. The empty network ranks last unless the
        // featured networks list it.
        var order = FeaturedStations.Networks.ToList().IndexOf(network);
        return order >= 0 ? order : int.MaxValue;
    }
}
