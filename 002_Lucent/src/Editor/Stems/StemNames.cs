namespace Lucent.Editor.Stems;

/// <summary>What the stems are called in this editor.</summary>
public static class StemNames
{
    /// <summary>
    /// htdemucs always separates into this many, whatever the track is made of. "Other" is
    /// everything else (guitars, keyboards, strings, horns).
    /// </summary>
    public static readonly string[] All = ["vocals", "drums", "bass", "other"];

    public static string Title(string source) => source switch
    {
        "vocals" => "Vocals",
        "drums" => "Drums",
        "bass" => "Bass",
        "other" => "Instruments",
        _ => char.ToUpperInvariant(source[0]) + source[1..],
    };

    public static string List(IReadOnlyList<string> sources)
    {
        // "other" is reworded so a sentence reads "vocals and the other instruments".
        var items = sources.Select(source => source == "other" ? "the other instruments" : source).ToList();
        return items.Count switch
        {
            0 => "nothing",
            1 => items[0],
            _ => string.Join(", ", items.Take(items.Count - 1)) + " and " + items[^1],
        };
    }
}
