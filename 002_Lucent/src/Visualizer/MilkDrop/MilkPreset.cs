/*
 * Parses MilkDrop preset text into numeric settings, numbered code groups, shader bodies and
 * per-index custom waves and shapes. Parse reads the text one line at a time and treats each line
 * as a key=value pair. The key is tested against the numbered-code, wave-code and shape-code
 * patterns first. Only if none of them claims the line are numeric values routed to a wave, a
 * shape or the preset itself. Code lines are gathered by their trailing number and joined only
 * after every line is read, so their order in the file does not matter.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Lucent.Visualizer.MilkDrop;

/// <summary>
/// A parsed <c>.milk</c> preset: numeric settings, numbered equation groups, shader bodies,
/// and custom waves and shapes.
/// </summary>
public sealed class MilkPreset
{
    /// <summary>
    /// Item drops any wave or shape whose index falls outside 0 to MaxCustomItems-1, which is 0 to
    /// 15.
    /// </summary>
    public const int MaxCustomItems = 16;
    private static readonly Regex WaveCodePattern = new(@"^wave_(\d+)_(init|per_frame|per_point)(\d+)$",
        RegexOptions.Compiled);
    private static readonly Regex ShapeCodePattern = new(@"^shape_(\d+)_(init|per_frame)(\d+)$",
        RegexOptions.Compiled);
    /// <summary>
    /// Group 2 is the setting name; for example "wavecode_2_samples" stores "samples" on wave 2.
    /// </summary>
    private static readonly Regex WaveValuePattern = new(@"^wavecode_(\d+)_(\w+)$",
        RegexOptions.Compiled);
    private static readonly Regex ShapeValuePattern = new(@"^shapecode_(\d+)_(\w+)$",
        RegexOptions.Compiled);
    /// <summary>
    /// Parse checks this pattern before the wave and shape patterns, so a key such as "per_frame_7"
    /// always goes to the preset-level group.
    /// </summary>
    private static readonly Regex NumberedPattern = new(
        @"^(per_frame_init|per_frame|per_pixel|warp|comp)_(\d+)$", RegexOptions.Compiled);

    /// <summary>Numeric settings, e.g. decay, wave_r, echo_zoom, warpanimspeed.</summary>
    public Dictionary<string, double> Values { get; } = new(System.StringComparer.Ordinal);

    /// <summary>Per-frame initializer code.</summary>
    public string PerFrameInit { get; private set; } = string.Empty;

    /// <summary>Code run once per frame.</summary>
    public string PerFrame { get; private set; } = string.Empty;

    /// <summary>Code run per mesh vertex.</summary>
    public string PerPixel { get; private set; } = string.Empty;

    /// <summary>Raw warp shader body.</summary>
    public string WarpShader { get; private set; } = string.Empty;

    /// <summary>Raw composite shader body.</summary>
    public string CompShader { get; private set; } = string.Empty;

    /// <summary>
    /// Instances are only built through Parse.
    /// </summary>
    private MilkPreset(string name) => Name = name;

    public string Name { get; }

    /// <summary>Preset format version; 100 when the file does not state one.</summary>
    public int Version => (int)Value("milkdrop_preset_version", 100);

    /// <summary>True if a warp shader body is supplied and a 2.0+ shader profile.</summary>
    public bool HasWarpShader => WarpShader.Contains("shader_body", System.StringComparison.Ordinal) &&
                                 ShaderVersion("psversion_warp") >= 2;

    /// <summary>True if a composite shader body is supplied and a 2.0+ shader profile.</summary>
    public bool HasCompShader => CompShader.Contains("shader_body", System.StringComparison.Ordinal) &&
                                ShaderVersion("psversion_comp") >= 2;

    /// <summary>Per-wave evaluated code and options.</summary>
    public IReadOnlyList<MilkCustomWave> Waves { get; private set; } = [];
    /// <summary>Per-shape evaluated code and options.</summary>
    public IReadOnlyList<MilkCustomShape> Shapes { get; private set; } = [];

    /// <summary>
    /// Parse lowercases keys before storing them, so callers must pass lowercase names to get a
    /// hit.
    /// </summary>
    public double Value(string key, double fallback) => Values.TryGetValue(key, out var value) ? value : fallback;

    /// <summary>
    /// A per-shader key wins, then the shared "psversion", then 2 if Version is at least 200 and
    /// otherwise 0; with none of these keys set, Version is 100, so the result is 0 and neither
    /// shader is reported.
    /// </summary>
    private double ShaderVersion(string key) => Value(key, Value("psversion", Version >= 200 ? 2 : 0));

    /// <summary>Parse a preset file. Throws on input that is not a preset at all.</summary>
    public static MilkPreset Parse(string text, string name)
    {
        var preset = new MilkPreset(name);
        // Maps a kind to its line numbers and their raw text; sorting by number fixes the join
        // order, and a repeated number keeps the last line read.
        var code = new Dictionary<string, SortedDictionary<int, string>>(System.StringComparer.Ordinal);
        var waves = new Dictionary<int, MilkCustomWave>();
        var shapes = new Dictionary<int, MilkCustomShape>();
        // Counts lines that matched a code pattern or held a number; if it stays at zero, Parse
        // throws.
        var recognized = 0;

        foreach (var raw in text.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            var split = line.IndexOf('=');
            // Skips lines with no '=' or with '=' as the first character, and lines whose first
            // non-blank character is '['.
            if (split <= 0 || line.TrimStart().StartsWith('['))
            {
                continue;
            }

            // The key is lowercased but the value is left untrimmed, so code lines keep their
            // spacing; TryNumber trims numeric values itself.
            var key = line[..split].Trim().ToLowerInvariant();
            var value = line[(split + 1)..];

            if (NumberedPattern.Match(key) is { Success: true } m)
            {
                Add(code, m.Groups[1].Value, m.Groups[2].Value, value);
                recognized++;
                continue;
            }

            // When Item returns null for an out-of-range index, the line falls through to the
            // later checks; if its value reads as a number, it ends up in preset Values under the
            // full key.
            if (WaveCodePattern.Match(key) is { Success: true } wc &&
                Item(wc, waves, static index => new MilkCustomWave(index)) is { } wave)
            {
                Add(wave.Code, wc.Groups[2].Value, wc.Groups[3].Value, value);
                recognized++;
                continue;
            }

            if (ShapeCodePattern.Match(key) is { Success: true } shc &&
                Item(shc, shapes, static index => new MilkCustomShape(index)) is { } shape)
            {
                Add(shape.Code, shc.Groups[2].Value, shc.Groups[3].Value, value);
                recognized++;
                continue;
            }

            // Lines that match no code pattern and whose value is not numeric are skipped and not
            // counted.
            if (!TryNumber(value, out var number))
            {
                continue;
            }

            if (WaveValuePattern.Match(key) is { Success: true } wv && Item(wv, waves, static index => new MilkCustomWave(index)) is { } waveValue)
            {
                waveValue.Values[wv.Groups[2].Value] = number;
            }
            else if (ShapeValuePattern.Match(key) is { Success: true } sv && Item(sv, shapes, static index => new MilkCustomShape(index)) is { } shapeValue)
            {
                shapeValue.Values[sv.Groups[2].Value] = number;
            }
            else
            {
                // Any other numeric key lands here, including milkdrop_preset_version and the
                // psversion keys.
                preset.Values[key] = number;
            }

            recognized++;
        }

        if (recognized == 0)
        {
            throw new System.FormatException("This doesn't look like a MilkDrop preset: it has no settings or equations.");
        }

        // Joining waits until every line is read, so lines numbered out of order still come out in
        // ascending order.
        preset.PerFrameInit = Join(code, "per_frame_init");
        preset.PerFrame = Join(code, "per_frame");
        preset.PerPixel = Join(code, "per_pixel");
        // Shader groups use JoinShader, which strips the backtick escape and ends every line with
        // a newline.
        preset.WarpShader = JoinShader(code, "warp");
        preset.CompShader = JoinShader(code, "comp");
        foreach (var wave in waves.Values)
        {
            wave.Init = Join(wave.Code, "init");
            wave.PerFrame = Join(wave.Code, "per_frame");
            wave.PerPoint = Join(wave.Code, "per_point");
        }

        foreach (var shape in shapes.Values)
        {
            shape.Init = Join(shape.Code, "init");
            shape.PerFrame = Join(shape.Code, "per_frame");
        }

        // Sorting by index gives consumers ascending indexes whatever the file order; gaps stay
        // where indexes were never used.
        preset.Waves = [.. waves.Values.OrderBy(wave => wave.Index)];
        preset.Shapes = [.. shapes.Values.OrderBy(shape => shape.Index)];
        return preset;
    }

    /// <summary>
    /// Returns the item for the index in group 1 and creates it on first use; it returns null when
    /// the digits overflow int or the index is out of range.
    /// </summary>
    private static T? Item<T>(Match match, Dictionary<int, T> items, System.Func<int, T> create) where T : class
    {
        if (!int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var index) ||
            index < 0 || index >= MaxCustomItems)
        {
            return null;
        }

        if (!items.TryGetValue(index, out var item))
        {
            item = create(index);
            items[index] = item;
        }

        return item;
    }

    private static void Add(Dictionary<string, SortedDictionary<int, string>> code, string kind, string number, string line)
    {
        // A line number too large for int drops the line silently.
        if (!int.TryParse(number, NumberStyles.Integer, CultureInfo.InvariantCulture, out var index))
        {
            return;
        }

        if (!code.TryGetValue(kind, out var lines))
        {
            lines = new SortedDictionary<int, string>();
            code[kind] = lines;
        }

        lines[index] = line;
    }

    /// <summary>
    /// Joins with "\n" and no trailing newline; an absent kind gives an empty string.
    /// </summary>
    private static string Join(Dictionary<string, SortedDictionary<int, string>> code, string kind) =>
        code.TryGetValue(kind, out var lines) ? string.Join("\n", lines.Values) : string.Empty;

    // `-escaped lines have the escape stripped.
    // Keeping every line keeps each statement on the line the custom shader's own error reports.
    private static string JoinShader(Dictionary<string, SortedDictionary<int, string>> code, string kind)
    {
        if (!code.TryGetValue(kind, out var lines))
        {
            return string.Empty;
        }

        var output = new StringBuilder();
        foreach (var line in lines.Values)
        {
            // Every line, the last included, gets a newline.
            output.Append(line.StartsWith('`') ? line[1..] : line).Append('\n');
        }

        return output.ToString();
    }

    private static bool TryNumber(string text, out double value)
    {
        text = text.Trim();
        // The whole trimmed text is tried first, so "1e-3" or "-0.5" parse directly.
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
        {
            return true;
        }

        // Some values carry trailing text (e.g. "1,"); read the number that precedes it.
        var length = 0;
        // The prefix scan stops at the first other character; for example "1," stops at the comma
        // and reads 1, while "abc" gives length 0 and returns false.
        while (length < text.Length && (char.IsDigit(text[length]) || text[length] is '+' or '-' or '.' or 'e' or 'E'))
        {
            length++;
        }

        // A prefix that is still not a valid number, such as "e" or "1e", returns false.
        return length > 0 && double.TryParse(text[..length], NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }
}

/// <summary>Per-wave parameters and its three formula groups.</summary>
public sealed class MilkCustomWave(int index)
{
    /// <summary>
    /// Holds the setting names that follow "wavecode_N_" in the key, already lowercased.
    /// </summary>
    public Dictionary<string, double> Values { get; } = new(System.StringComparer.Ordinal);
    /// <summary>
    /// Parse fills this and then joins it into Init, PerFrame and PerPoint.
    /// </summary>
    internal Dictionary<string, SortedDictionary<int, string>> Code { get; } = new(System.StringComparer.Ordinal);
    public string Init { get; internal set; } = string.Empty;
    public string PerFrame { get; internal set; } = string.Empty;
    public string PerPoint { get; internal set; } = string.Empty;
    /// <summary>
    /// Always in 0 to 15, as set by Item.
    /// </summary>
    public int Index { get; } = index;
    public double Value(string key, double fallback) => Values.TryGetValue(key, out var value) ? value : fallback;
}

/// <summary>Per-shape parameters and its init/per-frame formula groups.</summary>
public sealed class MilkCustomShape(int index)
{
    public Dictionary<string, double> Values { get; } = new(System.StringComparer.Ordinal);
    /// <summary>
    /// Parse fills this and then joins it into Init and PerFrame.
    /// </summary>
    internal Dictionary<string, SortedDictionary<int, string>> Code { get; } = new(System.StringComparer.Ordinal);
    public string Init { get; internal set; } = string.Empty;
    public string PerFrame { get; internal set; } = string.Empty;
    public int Index { get; } = index;
    public double Value(string key, double fallback) => Values.TryGetValue(key, out var value) ? value : fallback;
}

/// <summary>Per-frame runtime state the preset evaluators read.</summary>
public readonly record struct MilkFrameInput(
    double Time,
    double DeltaTime,
    double Progress,
    int Width,
    int Height,
    int MeshWidth,
    int MeshHeight);
