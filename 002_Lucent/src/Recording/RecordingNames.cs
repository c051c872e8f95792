using System.Globalization;

namespace Lucent.Recording;

/// <summary>What we know about a take when it is written down: what it is called, when it began, and how it was captured.</summary>
public sealed record RecordingNameParts(
    string Name, DateTime Started, int SampleRate, int BitDepth, string Input);

/// <summary>
/// Turns a name typed into the Record window and a file-name template into the name(s) a take is saved
/// under.
/// </summary>
public static class RecordingNames
{
    /// <summary>The numbers the template can use, for the help text.</summary>
    public static readonly IReadOnlyList<(string Token, string Explanation)> Tokens =
    [
        ("{name}", "the name above"),
        ("{date}", "the date, like 2026-10-20"),
        ("{time}", "the time it started, like 21-30"),
        ("{take}", "01, 02, 03… counting up so no name is used twice"),
        ("{weekday}", "the day, like Friday"),
        ("{rate}", "the sample rate, like 48k"),
        ("{bits}", "the bit depth, like 24bit"),
        ("{input}", "the audio interface's name"),
    ];

    /// <summary>The characters no file system allows in a file name.</summary>
    private static readonly char[] Invalid = ['\\', '/', ':', '*', '?', '"', '<', '>', '|', '\0'];

    /// <summary>
    /// The name a take is given: the template with its numbers in, then tidied up so it
    /// is never a blank file name. <paramref name="take"/> is 1 for the first take, and
    /// counts up from there.
    /// </summary>
    public static string Expand(string template, RecordingNameParts parts, int take)
    {
        if (string.IsNullOrWhiteSpace(template))
            template = "{name} {date} {time}";

        // Whole thousands print plainly: 48000 gives "48k"; anything else keeps one decimal, so
        // 44100 gives "44.1k" and 22050 gives "22.1k".
        var rate = parts.SampleRate % 1000 == 0
            ? $"{parts.SampleRate / 1000}k"
            : (parts.SampleRate / 1000.0).ToString("0.#", CultureInfo.InvariantCulture) + "k";

        // Tokens are matched without regard to case, so "{Name}" and "{NAME}" are filled in as
        // well.
        var named = Replace(template, "{name}", parts.Name.Trim());
        named = Replace(named, "{date}", parts.Started.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        named = Replace(named, "{time}", parts.Started.ToString("HH-mm", CultureInfo.InvariantCulture));
        named = Replace(named, "{take}", take.ToString("00", CultureInfo.InvariantCulture));
        // The weekday follows the user's language, unlike the date and time, which are fixed so
        // names sort the same everywhere.
        named = Replace(named, "{weekday}", parts.Started.ToString("dddd", CultureInfo.CurrentCulture));
        named = Replace(named, "{rate}", rate);
        named = Replace(named, "{bits}", parts.BitDepth == 32 ? "32bit float" : $"{parts.BitDepth}bit");
        named = Replace(named, "{input}", parts.Input.Trim());

        // Cleaning comes last so a name or input that brings in a slash or colon cannot split the
        // path.
        return Clean(named);
    }

    /// <summary>
    /// The first file name in <paramref name="folder"/> this take does not clash with, counting takes
    /// for as long as the template asks for them. Without a take number the file name is simply
    /// avoided with " (2)", " (3)"… so a second take is never written on top of the first.
    /// </summary>
    public static string NextPath(string folder, string template, RecordingNameParts parts,
        string extension = ".wav")
    {
        var counted = template.Contains("{take}", StringComparison.OrdinalIgnoreCase);

        // Each pass tries the next take number; a template without {take} gives the same name
        // every time, so the copy loop below does the avoiding.
        for (var take = 1; take < 10_000; take++)
        {
            var name = Expand(template, parts, take);
            var path = Path.Combine(folder, name + extension);

            // A take also counts as taken when only its dry copy or .cue sheet is left, so those
            // are never reused by a new take.
            if (!Taken(path))
                return path;

            if (counted)
                continue;

            // This loop has no upper bound; it ends at the first " (n)" name that nothing on disk
            // uses.
            for (var copy = 2; ; copy++)
            {
                var again = Path.Combine(folder, $"{name} ({copy}){extension}");

                if (!Taken(again))
                    return again;
            }
        }

        // Only reached when takes 1 to 9999 are all taken; a short random suffix then keeps the
        // name unique.
        return Path.Combine(folder, Expand(template, parts, 1) + " " + Guid.NewGuid().ToString("N")[..6] + extension);
    }

    /// <summary>The path of the copy of a take that is kept without the effects.</summary>
    public static string DryPath(string path)
        => Path.Combine(Path.GetDirectoryName(path) ?? ".",
            Path.GetFileNameWithoutExtension(path) + " (dry)" + Path.GetExtension(path));

    private static bool Taken(string path)
        => File.Exists(path) || File.Exists(DryPath(path))
            || File.Exists(Path.ChangeExtension(path, ".cue"));

    private static string Replace(string text, string token, string value)
        => text.Replace(token, value, StringComparison.OrdinalIgnoreCase);

    private static string Clean(string name)
    {
        var cleaned = new string(name.Select(c => Invalid.Contains(c) || char.IsControl(c) ? ' ' : c).ToArray());

        while (cleaned.Contains("  ", StringComparison.Ordinal))
            cleaned = cleaned.Replace("  ", " ", StringComparison.Ordinal);

        // Dots, dashes and underscores are also trimmed from the ends, so a template left with
        // only separators collapses to empty.
        cleaned = cleaned.Trim(' ', '.', '-', '_');

        // Capped at 150 characters, leaving room in the path for the folder, " (dry)" and the
        // extension.
        if (cleaned.Length > 150)
            cleaned = cleaned[..150].TrimEnd();

        // An empty result falls back to "Recording", so a blank file name is never returned.
        return cleaned.Length > 0 ? cleaned : "Recording";
    }
}
