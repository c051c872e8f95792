using System.Text;

namespace Lucent.Library;

/// <summary>
/// How the library's own searching folds text: decomposed, with combining marks dropped and lower-cased, so an
/// accent never stops a word matching.
/// </summary>
public static class SearchText
{
    /// <summary>What a search box holds, folded and split the way <see cref="Key"/> is built.</summary>
    public static string[] Words(string text) => Fold(text).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

    /// <summary>A song's fields joined by line breaks into one folded run.</summary>
    public static string Key(params IEnumerable<string> fields) => Fold(string.Join('\n', fields));

    /// <summary>Whether a song's key holds every word of what a search box says.</summary>
    public static bool Matches(string key, IReadOnlyList<string> words)
    {
        foreach (string word in words)
        {
            // Ordinal is enough here since both sides are already folded; an empty list of words
            // matches everything.
            if (!key.Contains(word, StringComparison.Ordinal)) return false;
        }
        return true;
    }

    /// <summary>Decomposes the text, drops nonspacing marks and lower-cases what is left.</summary>
    private static string Fold(string text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        // FormD splits an accented letter into its base and a combining mark, so é folds to e.
        string decomposed = text.Normalize(NormalizationForm.FormD);
        var folded = new StringBuilder(decomposed.Length);
        foreach (char c in decomposed)
        {
            // Lower-casing is invariant, so the same text folds alike in every culture.
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark) folded.Append(char.ToLowerInvariant(c));
        }
        return folded.ToString();
    }
}
