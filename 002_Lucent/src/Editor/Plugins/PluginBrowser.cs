using System.Text.RegularExpressions;
using Lucent.Settings;

namespace Lucent.Editor.Plugins;

/// Plugin browsing for a plain-language interface.
///
/// A plugin is sorted into one readable type. The type comes from the category it
/// declares and from recognisable names, so a saturator that only says "Fx" is still
/// found under Saturation. The browser also offers search, grouping by type or maker,
/// and favourites.
///
/// A plugin's own claims are not always reliable, hence the manual override: the
/// user's choice of type wins and is remembered in the settings.
public static class PluginBrowser
{
    /// The section holding the user's favourites.
    public const string Favorites = "Favorites";

    /// The catch-all type for what neither the categories nor the name can place.
    public const string Other = "Other";

    /// <summary>
    /// The browser's types in display order, with Other last; a user's chosen type is only honoured
    /// if it appears here.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<string> Types => TypeOrder;

    /// The type this plugin is, guessed from its declared categories and its name.
    ///
    /// A plugin declaring both "EQ" and "Dynamics" is a channel strip. Otherwise the
    /// first declared category that maps to a type is used. A generic "Dynamics" is
    /// narrowed by the name to a more specific dynamics type. For a vague category, a
    /// matching name wins. Without any known category, the name decides, or the plugin
    /// goes to Other.
    public static string Guess(PluginInfo plugin)
    {
        // Empty segments are dropped, so an empty category string yields no categories and the
        // name alone decides.
        var categories = plugin.Categories.Split('|',
            System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
        // Every rule is tried on every call, even when a category decides the result, because the
        // switch below needs the name's verdict in three of its four branches. No match leaves
        // byName null.
        var byName = NameRules.FirstOrDefault(rule => rule.Match.IsMatch(plugin.Name)).Type;
        // This check runs before the category lookup because the lookup alone would stop at
        // whichever of the two categories is listed first.
        if (categories.Contains("EQ", System.StringComparer.OrdinalIgnoreCase) &&
            categories.Contains("Dynamics", System.StringComparer.OrdinalIgnoreCase))
            return "Channel strip";
        // The first declared category with a mapping wins, so "Fx|Reverb|Delay" gives Reverb;
        // categories that have no mapping, such as "Fx", are skipped and never block a later one.
        var byCategory = categories.Select(category => Subcategories.GetValueOrDefault(category)).FirstOrDefault(type => type != null);
        // A specific category outranks the name, except when the name says Channel strip, so
        // "Vintage Strip" declared as EQ still lands with the channel strips.
        return byCategory switch
        {
            // A de-esser or limiter often declares only the generic dynamics category;
            // the name tells which it is.
            "Compressor" => byName != null && DynamicsTypes.Contains(byName) ? byName : "Compressor",
            null => byName ?? Other,
            _ when VagueTypes.Contains(byCategory) => byName ?? byCategory,
            _ => byName == "Channel strip" ? byName : byCategory,
        };
    }

    /// One row per plugin. The user's chosen type is used where it is still a known
    /// type; otherwise the type is guessed.
    public static System.Collections.Generic.IReadOnlyList<PluginEntry> Entries(System.Collections.Generic.IReadOnlyList<PluginInfo> plugins,
        EditorSettings settings)
    {
        // Lookup ignores case to match SetFavorite, which also compares ids without regard to
        // case.
        var favorites = new System.Collections.Generic.HashSet<string>(
            settings.FavoritePlugins,
            System.StringComparer.OrdinalIgnoreCase);
        return plugins.Select(plugin =>
        {
            // A stored type that is no longer in TypeOrder is ignored and the plugin falls back to
            // its guess, so a renamed or removed type never leaves a plugin in a section that the
            // browser does not show.
            var chosen = settings.PluginTypes.TryGetValue(plugin.ClassId, out var type) &&
                Types.Contains(type);
            return new PluginEntry(plugin, chosen ? type! : Guess(plugin), chosen,
                favorites.Contains(plugin.ClassId));
        }).ToList();
    }

    /// Whether an entry belongs in a section. No section means every entry.
    public static bool InSection(PluginEntry entry, string? section)
        => section switch
        {
            null => true,
            Favorites => entry.IsFavorite,
            _ => entry.Type == section,
        };

    /// Whether every word of the search appears in the name, maker, type or categories.
    public static bool Matches(PluginEntry entry, string search)
    {
        // An empty or all-space search has no words, and All over nothing is true, so every entry
        // matches.
        var words = search.Split(' ',
            System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
        var plugin = entry.Plugin;
        // Words may match in different fields: "fab eq" matches a plugin named Pro-Q from a vendor
        // containing "fab".
        return words.All(word =>
            plugin.Name.Contains(word, System.StringComparison.CurrentCultureIgnoreCase) ||
            plugin.Vendor.Contains(word, System.StringComparison.CurrentCultureIgnoreCase) ||
            entry.Type.Contains(word, System.StringComparison.CurrentCultureIgnoreCase) ||
            plugin.Categories.Contains(word, System.StringComparison.CurrentCultureIgnoreCase));
    }

    /// Groups entries by maker, alphabetically, or by type, in the browser's type order.
    public static System.Collections.Generic.IReadOnlyList<(string Section, System.Collections.Generic.IReadOnlyList<PluginEntry> Plugins)> Group(
        System.Collections.Generic.IEnumerable<PluginEntry> entries, bool byMaker)
        => (byMaker
                ? entries.GroupBy(e => e.Maker, System.StringComparer.CurrentCultureIgnoreCase)
                    .OrderBy(g => g.Key, System.StringComparer.CurrentCultureIgnoreCase)
                : entries.GroupBy(e => e.Type).OrderBy(g => Order(g.Key)))
            .Select(g => (g.Key, (System.Collections.Generic.IReadOnlyList<PluginEntry>)g.ToList()))
            .ToList();

    /// The position of a type in the browser; unknown types sort last.
    public static int Order(string type)
    {
        // Example: "EQ" gives 0 and "Other" gives 17, while a type outside the list gives 18 and
        // sorts after Other.
        var index = System.Array.IndexOf(TypeOrder, type);
        return index >= 0 ? index : TypeOrder.Length;
    }

    /// <summary>
    /// Adds or removes the plugin's class id from the favourites in the settings.
    /// </summary>
    public static void SetFavorite(EditorSettings settings, PluginInfo plugin, bool favorite)
    {
        // Removing every case-insensitive match before adding keeps the list free of duplicates,
        // whatever casing earlier writes used, and makes repeated calls idempotent.
        settings.FavoritePlugins.RemoveAll(id =>
            string.Equals(id, plugin.ClassId, System.StringComparison.OrdinalIgnoreCase));
        if (favorite)
            settings.FavoritePlugins.Add(plugin.ClassId);
    }

    /// Records the user's type for a plugin. Clearing it, or choosing what would be
    /// guessed anyway, removes the entry rather than recording a redundant one.
    public static void SetType(EditorSettings settings, PluginInfo plugin, string? type)
    {
        // Comparing against the guess keeps settings free of entries that change nothing; if the
        // guessing rules later change, the plugin then follows the new guess rather than a stale
        // copy of the old one.
        if (type == null || type == Guess(plugin))
        {
            // Removing a key that is not present is allowed, so clearing a type that was never set
            // does nothing.
            settings.PluginTypes.Remove(plugin.ClassId);
            return;
        }
        settings.PluginTypes[plugin.ClassId] = type;
    }

    /// <summary>
    /// CultureInvariant keeps case-insensitive matching the same under every current culture.
    /// </summary>
    static Regex Words(string pattern)
        => new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// The order in which types are shown. The last entry is the catch-all.
    static readonly string[] TypeOrder =
    [
        "EQ", "Compressor", "Limiter", "Gate", "De-esser", "Saturation", "Reverb", "Delay",
        "Modulation", "Filter", "Pitch", "Stereo", "Channel strip", "Restoration",
        "Metering", "Mastering", "Utility", "Other"
    ];

    /// Declared categories and the type each stands for. Some are another convention's
    /// word for the same type ("Pitch Shift" is Pitch). A category absent from this
    /// table is ignored.
    static readonly Dictionary<string, string> Subcategories =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["EQ"] = "EQ",
            ["Dynamics"] = "Compressor",
            ["Distortion"] = "Saturation",
            ["Reverb"] = "Reverb",
            ["Delay"] = "Delay",
            ["Modulation"] = "Modulation",
            ["Filter"] = "Filter",
            ["Pitch Shift"] = "Pitch",
            ["Spatial"] = "Stereo",
            ["Restoration"] = "Restoration",
            ["Analyzer"] = "Metering",
            ["Mastering"] = "Mastering",
            ["Tools"] = "Utility",
            ["Generator"] = "Utility"
        };

    /// Declared types too general to outrank what the plugin's name says.
    static readonly HashSet<string> VagueTypes =
        new(StringComparer.OrdinalIgnoreCase) { "Mastering", "Utility", "Stereo" };

    /// Types a name may narrow a declared "Dynamics" category to.
    static readonly HashSet<string> DynamicsTypes =
        new(StringComparer.OrdinalIgnoreCase)
            { "Compressor", "Limiter", "Gate", "De-esser", "Channel strip", "Restoration" };

    /// Name patterns, checked in order: the first rule that matches the plugin's name
    /// gives its type, so the more specific rules come first.
    static readonly (string Type, Regex Match)[] NameRules =
    [
        ("Restoration", Words(@"de-?nois|noise ?reduc|de-?click|de-?clip|de-?crackle|de-?hum|de-?reverb|de-?bleed|restor|rx ?\d|\brx\b|spectral ?(de|repair)|unveil|dialogue|voice ?isolat")),
        ("Channel strip", Words(@"channel ?strip|\bstrip\b|neutron|console ?1|\b[eg]-?channel|mixhub|\b4000 ?e\b|\b9000 ?j\b")),
        ("Metering", Words(@"meter|analy[sz]|scope|loudness|\blufs\b|spectrum|tuner|correlat|insight|\bspan\b")),
        ("De-esser", Words(@"de-?ess|pro-ds|sibilan")),
        ("Gate", Words(@"\bgate\b|noise ?gate|expander|pro-g\b")),
        ("Limiter", Words(@"limit|maximi[sz]|\bl[123]\b|pro-l\b|clipper|\bclip\b")),
        ("Compressor", Words(@"compress|\bcomp\b|1176|la-?[23]a|fairchild|vari-?mu|\bopto|pro-c\b|\bglue\b|distressor|kotelnikov|\bdbx|\bfet\b|pressure|transient|\bott\b|\b76\b|cla-?\d|weiss ds")),
        ("EQ", Words(@"(?<!fr)eq(?![a-z])|eq\d|equali[sz]|pro-q|pultec|soothe|gullfoss|\bnova\b|sie-?q|trackspacer|smooth operator")),
        ("Delay", Words(@"delay|echo|primaltap|timeless|repeater|\bddl\b|re-?201|memory ?man|\btap\b|crystallizer")),
        ("Reverb", Words(@"verb|room\b|plate|\bhall\b|spring|chamber|convol|shimmer|supermassive|seventh heaven|blackhole|cloudseed|pro-r\b|lexicon|\bemt\b")),
        ("Saturation", Words(@"distort|saturat|drive|\btape\b|\btube\b|valve|exciter|harmonic|decapitator|devil-?loc|radiator|saturn|trash|fuzz|crush|lo-?fi|amp\b|amplifier|warm|j37|kramer|hg-?2|retro colou?r")),
        ("Pitch", Words(@"pitch|tune|tuning|melodyne|alterboy|harmoni[sz]er|formant|octav|transpos|vocoder")),
        ("Modulation", Words(@"chorus|flang|phaser|mistress|tremol|vibrato|rotary|leslie|ensemble|modulat|microshift|dimension|\bwah|auto-?pan|panman|gater|stutter|glitch|ring ?mod|doubler|kickstart|lfo ?tool|shaperbox|volume ?shap|\bduck")),
        ("Filter", Words(@"filt|\bvcf\b|\b[lh]pf\b|volcano|wobble|resonat")),
        ("Stereo", Words(@"stereo|imag(er|ing)|width|wider|\bm/?s\b|mid[ -/]?side|panner|\bpan\b|spatial|binaural|haas|upmix|surround")),
        ("Mastering", Words(@"ozone|master")),
        ("Utility", Words(@"utility|gain|trim|\bmono\b|polarity|volume|balance|tone ?gen|oscillator|crossover|router|\bsend\b"))
    ];
}

public sealed record ResolvedPlugin(ChainPresetPlugin Wanted, PluginInfo Plugin);
