using System.ComponentModel;

namespace Lucent.Library;

/// <summary>
/// Words for whether the files the listener double-clicks open in this player, or in
/// other apps.
/// </summary>
public static class DefaultPlayerStatus
{
    /// <summary>
    /// Past this many types, the first four are named and the rest are counted.
    /// </summary>
    private const int MostNamed = 5;

    /// <summary>
    /// Says which file types open elsewhere, grouped by the app that opens them.
    /// </summary>
    /// <param name="elsewhere">
    /// Each file type that opens in another app, with that app's name, if known.
    /// </param>
    /// <param name="musicOpensInLucent">
    /// Whether music already opens in this player, though other types don't.
    /// </param>
    public static string Describe(IReadOnlyList<(string Extension, string KindName)> elsewhere,
        bool musicOpensInLucent = false)
    {
        // An empty list means every checked type opens here.
        if (elsewhere.Count == 0) return "Lucent is your default player: music and videos you double-click open in Lucent.";

        // One phrase per app, the app that opens the most types first.
        var apps = elsewhere.GroupBy(type => type.KindName ?? "")
            .OrderByDescending(group => group.Count())
            .Select(group =>
                Types(group.Select(type => type.Extension).ToList()) + " in "
                + (group.Key == "" ? "another app" : group.Key))
            .ToList();
        // Three or more apps: only the one opening the most types is named, the rest summed up.
        var all = apps.Count <= 2 ? string.Join(", and ", apps) : apps[0] + ", and other types in other apps";

        return musicOpensInLucent
            ? "Music you double-click opens in Lucent. " + all + "."
            : "Lucent isn't your default player yet: " + all + ".";
    }

    private static string Types(IReadOnlyList<string> extensions)
    {
        // Leading dots dropped and upper-cased so ".mp3" reads "MP3"; sorted for a steady order.
        var kinds = extensions.Select(extension => extension.TrimStart('.').ToUpperInvariant()).Order().ToList();
        var noun = " files";
        if (kinds.Count > MostNamed)
        {
            var first = new List<string>();
            first.AddRange(kinds.Take(MostNamed - 1));
            // Seven types read as four names and "3 other types"; the noun is dropped since
            // "types" already says it.
            first.Add($"{kinds.Count - (MostNamed - 1)} other types");
            kinds = first;
            noun = "";
        }

        var words = kinds.Count switch
        {
            1 => kinds[0],
            2 => kinds[0] + " and " + kinds[1],
            _ => string.Join(", ", kinds.Take(kinds.Count - 1)) + ", and " + kinds[^1],
        };

        // With two or more apps, each phrase is joined with ", and ".
        return words + noun + " open";
    }
}

/// <summary>
/// One track and all the library's copies of it, the best first, which is the one kept.
/// </summary>
public sealed class DuplicateGroup
{
    /// <summary>
    /// The first copy is taken as the best; an empty list leaves Best, Title and Artist throwing
    /// when read.
    /// </summary>
    public DuplicateGroup(IReadOnlyList<LibraryItem> copies)
    {
        Copies = copies;
        Rows = copies.Select((item, index) => new DuplicateCopy(item, index == 0)).ToList();
    }

    /// <summary>The copies, the best first.</summary>
    public IReadOnlyList<LibraryItem> Copies { get; }

    public IReadOnlyList<DuplicateCopy> Rows { get; }

    /// <summary>The title, headed by the artist where there is one.</summary>
    public string Heading => Artist.Length == 0 ? Title : Artist + "  ·  " + Title;

    public LibraryItem Best => Copies[0];

    public string Title => Best.Title;
    public string Artist => Best.Artist;
}

/// <summary>One of a <see cref="DuplicateGroup"/>'s copies, with whether to remove it.</summary>
public sealed class DuplicateCopy : INotifyPropertyChanged
{
    private bool _remove;

    public DuplicateCopy(LibraryItem item, bool isBest)
    {
        Item = item;
        IsBest = isBest;
        // Every copy but the best starts marked, so accepting the defaults keeps just one.
        _remove = !isBest;
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public LibraryItem Item { get; }

    /// <summary>Whether this is the copy to keep.</summary>
    public bool IsBest { get; }

    /// <summary>Whether the copy is marked to be removed. All but the best start out marked.</summary>
    public bool Remove
    {
        get => _remove;
        set
        {
            if (_remove == value) return;
            _remove = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Remove)));
        }
    }

    /// <summary>The file's name.</summary>
    public string Name => Path.GetFileName(Item.Path);

    /// <summary>Where the file lives.</summary>
    public string Location => Path.GetDirectoryName(Item.Path) ?? string.Empty;

    /// <summary>Its quality, its length, its rating and how often it was played.</summary>
    public string Details
    {
        get
        {
            List<string> parts = new() { DuplicateFinder.QualityText(Item), Item.DurationText };
            if (Item.Rating > 0) parts.Add(TrackStats.Stars(Item.Rating));
            if (Item.Plays > 0) parts.Add($"{Item.Plays:N0} {(Item.Plays == 1 ? "play" : "plays")}");
            // Empty parts, such as an unknown quality or length, are left out so no stray
            // separators show.
            return string.Join("  ·  ", parts.Where(part => part.Length > 0));
        }
    }
}
