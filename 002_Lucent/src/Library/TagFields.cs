/*
 * Shared rules for tag fields: which fields hold numbers, which hold lists of names, how each
 * field is labelled, and how typed text becomes the stored form. Normalize goes through the same
 * join and number helpers that TrackTags.Read uses, so an unedited value normalises to exactly
 * what was read.
 */
namespace Lucent.Library;

public static class TagFields
{
    /// <summary>
    /// Enum.GetValues lists the fields in declaration order.
    /// </summary>
    public static IReadOnlyList<TagField> All { get; } = Enum.GetValues<TagField>();

    public static bool IsNumber(TagField field) =>
        field is TagField.Year or TagField.Track or TagField.TrackCount
            or TagField.Disc or TagField.DiscCount or TagField.Bpm;

    public static bool IsList(TagField field) =>
        field is TagField.Artist or TagField.AlbumArtist or TagField.Genre or TagField.Composer;

    public static string Label(TagField field) => field switch
    {
        TagField.AlbumArtist => "Album artist",
        TagField.Track => "Track number",
        TagField.TrackCount => "Number of tracks",
        TagField.Disc => "Disc number",
        TagField.DiscCount => "Number of discs",
        TagField.Bpm => "BPM",
        _ => field.ToString(),
    };

    /// People, genres and composers are stored joined by "; " and split back
    /// for display.
    public static string[] SplitList(string text) =>
        text.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

    public static string JoinList(IEnumerable<string>? names) =>
        names == null
            ? string.Empty
            : string.Join("; ", names.Where(name => !string.IsNullOrWhiteSpace(name)).Select(name => name.Trim()));

    /// <summary>
    /// Zero becomes empty text, so a zero and an unset number look the same.
    /// </summary>
    public static string NumberText(uint value) =>
        value == 0 ? string.Empty : value.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Blank text counts as valid and yields 0. NumberStyles.None rejects signs and separators, so
    /// "-3" and "1,000" both fail.
    /// </summary>
    public static bool TryParseNumber(string text, out uint value)
    {
        value = 0;
        var trimmed = text.Trim();
        return trimmed.Length == 0
            || uint.TryParse(trimmed, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out value);
    }

    /// Collapse what the user typed to the form stored on disc, so edits
    /// compare cleanly against what was read.
    public static string Normalize(TagField field, string text)
    {
        if (IsNumber(field))
        {
            // "007" becomes "7", while text that doesn't parse is kept, trimmed.
            return TryParseNumber(text, out var value) ? NumberText(value) : text.Trim();
        }

        if (IsList(field))
        {
            // Splitting and joining again tidies the list, so "A;B ; " becomes "A; B".
            return JoinList(SplitList(text));
        }

        return text.Trim().ReplaceLineEndings("\n");
    }
}
