using System.Globalization;

namespace Lucent.Radio;

/// <summary>
/// Name is what is shown to the listener; Tag is the directory tag searched, which can differ, as
/// with "Chillout" searching "chill".
/// </summary>
public sealed record Genre(string Name, string Tag);

// Curated to the vocabulary the radio-browser directory actually uses as tags - keeping a
// genre here that no station carries would return nothing.
public static class Genres
{
    public static string Display(string tag)
    {
        tag = tag.Trim();
        // An empty or all-whitespace tag comes back as an empty string, which also keeps tag[0]
        // below from going out of range.
        if (tag.Length == 0) return tag;

        // The set ignores case, so "IDM", "Idm" and "idm" all show as "IDM".
        if (Initialisms.Contains(tag))
            return tag.ToUpperInvariant();

        // Only a word entirely in lowercase gets its capital: the directory's own
        // capitalizations are kept. Initial capitals rather than ToTitleCase, which would
        // rewrite the embedded ones as well.
        return tag.Any(char.IsUpper) ? tag : char.ToUpper(tag[0], CultureInfo.InvariantCulture) + tag[1..];
    }

    // Tags shown in capitals.
    static readonly HashSet<string> Initialisms = new(StringComparer.OrdinalIgnoreCase)
    { "idm", "edm", "dnb", "ebm", "r&b", "uk", "usa" };

    /// <summary>
    /// A genre's Tag must be one the directory's stations carry, or browsing it returns no
    /// stations.
    /// </summary>
    public static readonly IReadOnlyList<Genre> All =
    [
        new("Ambient", "ambient"), new("Chillout", "chill"), new("Downtempo", "downtempo"),
        new("Lounge", "lounge"), new("Electronic", "electronic"), new("House", "house"),
        new("Techno", "techno"), new("Trance", "trance"), new("Drum and bass", "drum and bass"),
        new("Dubstep", "dubstep"), new("Synthwave", "synthwave"), new("Lo-fi", "lofi"),
        new("Jazz", "jazz"), new("Classical", "classical"), new("Rock", "rock"),
        new("Indie", "indie"), new("Alternative", "alternative"), new("Metal", "metal"),
        new("Pop", "pop"), new("Hip hop", "hip hop"), new("Soul and funk", "soul"),
        new("Reggae", "reggae"), new("Blues", "blues"), new("Country", "country"),
        new("Folk", "folk"), new("World", "world"), new("Oldies", "oldies"), new("80s", "80s"),
        new("90s", "90s"), new("News", "news"), new("Talk", "talk"),
    ];
}
