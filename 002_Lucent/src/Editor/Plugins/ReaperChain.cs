using System.Buffers.Binary;

namespace Lucent.Editor.Plugins;

/// <summary>
/// Reads REAPER's effect chains (.RfxChain), which Lucent can load alongside its own presets.
/// An .RfxChain is REAPER's text format; its VST entries keep the plugin's state in base 64, and
/// unwrapping that gives the bytes REAPER handed the host.
/// </summary>
public static class ReaperChain
{
    /// <summary>
    /// Compared without regard to case, so ".rfxchain" and ".RFXCHAIN" are recognised as well.
    /// </summary>
    public const string Extension = ".RfxChain";

    // The two markers at the start of a plugin's saved state when REAPER stored a parameter list
    // instead of the component state.
    private const uint ParameterListMagic1 = 0xDEADBEEF;
    private const uint ParameterListMagic2 = 0xDEADF00D;

    /// <summary>
    /// A file with another extension still counts when its text doesn't open like JSON and holds a
    /// "&lt;VST" entry; a JSON preset that mentions "&lt;VST" in a string is kept out by the brace
    /// test.
    /// </summary>
    public static bool LooksLikeOne(string path, string text) =>
        path.EndsWith(Extension, StringComparison.OrdinalIgnoreCase)
        || (!text.TrimStart().StartsWith('{') && text.Contains("<VST", StringComparison.Ordinal));

    public static ChainPreset Parse(string text, string name)
    {
        var preset = new ChainPreset { Name = name };
        var unsupported = new List<string>();
        // Trimming each line drops the "\r" of Windows line endings as well as REAPER's
        // indentation, so the ">" and "<" tests below see bare text.
        var lines = text.Split('\n').Select(l => l.Trim()).ToList();
        bool bypassed = false;

        for (int i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            // The trailing space keeps a longer keyword that merely starts with "BYPASS" from
            // being read as a bypass line.
            if (line.StartsWith("BYPASS ", StringComparison.Ordinal))
            {
                // The bypass line arrives just before the entry it applies to.
                bypassed = Tokens(line).ElementAtOrDefault(1) == "1";
                continue;
            }
            // Only lines opening a "<" block start an entry; anything else at the top level is
            // skipped.
            if (!line.StartsWith('<')) continue;

            var head = Tokens(line);
            var tag = head[0][1..];
            // A container's header is skipped but not its body, so the loop goes on into the
            // container and reads the effects nested in it as top-level entries.
            if (tag == "CONTAINER") continue;   // the racks an effect gets saved in

            // Collect the body, up to the closing ">" at depth zero.
            var body = new List<string>();
            int depth = 1;
            // Nested blocks only move the depth; only depth-1 lines (this entry's own body, such
            // as its base 64) are kept. A missing closing ">" ends the scan at the end of the
            // text.
            for (i++; i < lines.Count && depth > 0; i++)
            {
                var l = lines[i];
                if (l.StartsWith('<')) depth++;
                else if (l == ">") depth--;
                else if (depth == 1) body.Add(l);
            }
            // The inner loop's last increment passed the closing ">", and the outer loop is about
            // to add one more, so step back once to avoid skipping a line.
            i--;

            if (tag == "VST")
                preset.Plugins.Add(ReadVst(head, body, bypassed));
            else if (tag is "LV2" or "JS" or "AU" or "DX" or "CLAP" or "VIDEO_EFFECT")
                unsupported.Add(Describe(tag, head));
            // The bypass flag applies to one entry only, including entries that were skipped, so
            // it never carries over to the next one.
            bypassed = false;
        }

        // An empty result is an error rather than an empty preset; the message differs for a chain
        // whose effects were all of unsupported kinds.
        if (preset.Plugins.Count == 0)
            throw new PluginException(unsupported.Count > 0
                ? "This REAPER chain only has effects Lucent can't run (" + string.Join(", ", unsupported) + "). Lucent runs VST3 plugins."
                : "There are no effects in this REAPER chain.");
        if (unsupported.Count > 0)
            preset.Note = "Left out, because Lucent runs only VST3 plugins: " + string.Join(", ", unsupported) + ".";
        return preset;
    }

    /// <summary>
    /// The tag is "VST" whether the plugin is VST2 or VST3, so the format prefix and the class id
    /// in the header are what tell the two apart. A VST2 entry has a different format and there's
    /// nothing worth doing with it.
    /// </summary>
    private static ChainPresetPlugin ReadVst(IReadOnlyList<string> header, IReadOnlyList<string> body, bool bypassed)
    {
        // `<VST "VST3: Pro-Q 3 (FabFilter)" ProQ3.vst3 0 "" 1397572658{585F4236464D3352...} ""`
        var head = header.ElementAtOrDefault(1) ?? string.Empty;
        // cut must be past index 0, so a name that begins with ": " is treated as having no format
        // prefix.
        int cut = head.IndexOf(": ", StringComparison.Ordinal);
        var format = cut > 0 ? head[..cut] : "VST";
        var (plugin, vendor) = SplitName(cut > 0 ? head[(cut + 2)..] : head);

        var id = header.ElementAtOrDefault(5) ?? string.Empty;
        // Either sign is enough: a "VST3" prefix or a braced class id in the sixth token.
        bool vst3 = format.StartsWith("VST3", StringComparison.OrdinalIgnoreCase) || id.Contains('{');
        var result = new ChainPresetPlugin { Name = plugin, Vendor = vendor, FileName = header.ElementAtOrDefault(2), Bypassed = bypassed };
        if (!vst3)
        {
            result.Note = "REAPER used the VST2 version of this plugin, so its settings can't be brought over.";
            return result;
        }
        int brace = id.IndexOf('{');
        // The class id is kept only when a closing brace follows the opening one; otherwise
        // ClassId stays unset.
        if (brace >= 0 && id.IndexOf('}', brace) is int close && close > brace)
            result.ClassId = id[(brace + 1)..close];

        try
        {
            // A decoding or header failure surfaces here as FormatException or ArgumentException
            // and becomes a note, so one bad entry never stops the rest of the chain from loading.
            var (state, isParameterList) = SplitState(Decode(body));
            if (isParameterList)
            {
                // REAPER saved knob values rather than the plugin's own state, which Lucent
                // can't apply.
                result.Note = "REAPER saved this plugin's settings as a list of knob positions, which Lucent can't bring over yet.";
            }
            else if (VstState(state) is { } lucent)
                result.Settings = Convert.ToBase64String(lucent);
            else
                result.Note = "Its settings in the REAPER chain couldn't be read.";
        }
        catch (Exception e) when (e is FormatException or ArgumentException)
        {
            result.Note = "Its settings in the REAPER chain couldn't be read.";
        }
        return result;
    }

    /// <summary>
    /// Throws FormatException when the header runs past the data or a count or length is negative.
    /// </summary>
    private static (byte[] State, bool ParameterList) SplitState(byte[] data)
    {
        // REAPER's own header: two counted lists of 8-byte entries, then the length of the
        // plugin's state, which starts 8 bytes after that length.
        int at = 8;
        // The first 8 bytes are passed over unread; the counts begin after them.
        int setSize = ReadInt(data, ref at);
        // Math.Max keeps a negative count from moving the cursor backwards before the sign check
        // below rejects it. For example, setSize 2 skips 16 bytes.
        at += 8 * Math.Max(0, setSize);
        int chunks = ReadInt(data, ref at);
        at += 8 * Math.Max(0, chunks);
        int length = ReadInt(data, ref at);
        // The 8 bytes between the length and the state are skipped here, so at + length marks the
        // end of the state.
        at += 8;
        if (setSize < 0 || chunks < 0 || length < 0 || at + length > data.Length)
            throw new FormatException("REAPER's header doesn't add up.");

        var state = data.AsSpan(at, length).ToArray();
        // The markers are checked only when the state holds at least 8 bytes, enough for both of
        // them.
        bool parameterList = length >= 8
            && BinaryPrimitives.ReadUInt32LittleEndian(state) == ParameterListMagic1
            && BinaryPrimitives.ReadUInt32LittleEndian(state.AsSpan(4)) == ParameterListMagic2;
        return (state, parameterList);
    }

    /// <summary>
    /// Re-frames REAPER's plugin state as the host's own setState block: the component's length
    /// and bytes, then the controller's length and bytes.
    /// </summary>
    internal static byte[]? VstState(byte[] state)
    {
        // Returns null, not an exception, for state too short or a component length that doesn't
        // fit; the caller turns null into a note.
        if (state.Length < 8) return null;
        int componentLength = BinaryPrimitives.ReadInt32LittleEndian(state);
        // The component starts at byte 8, so the first 8 bytes (the length and a word after it)
        // must fit along with the component bytes.
        if (componentLength < 0 || 8 + componentLength > state.Length) return null;

        var comp = state.AsSpan(8, componentLength);
        var rest = state.AsSpan(8 + componentLength);
        ReadOnlySpan<byte> ctrl = [];
        if (rest.Length >= 4)
        {
            int controllerLength = BinaryPrimitives.ReadInt32LittleEndian(rest);
            // A zero, negative or oversized controller length leaves the controller empty; the
            // block is still written with a zero controller length.
            if (controllerLength > 0)
            {
                // The full form, with a length and a tag before the data, is tried first; the
                // shorter tagless form is used only when the full one doesn't fit.
                if (rest.Length >= 8 + controllerLength)
                    ctrl = rest.Slice(8, controllerLength);    // length, tag, controller
                else if (rest.Length >= 4 + controllerLength)
                    ctrl = rest.Slice(4, controllerLength);    // a block with the tag left out
            }
        }

        // The layout is component length, component bytes, controller length, controller bytes.
        // For example, 100 component bytes and 20 controller bytes give a 128-byte block.
        var block = new byte[4 + comp.Length + 4 + ctrl.Length];
        BinaryPrimitives.WriteInt32LittleEndian(block, comp.Length);
        comp.CopyTo(block.AsSpan(4));
        BinaryPrimitives.WriteInt32LittleEndian(block.AsSpan(4 + comp.Length), ctrl.Length);
        ctrl.CopyTo(block.AsSpan(8 + comp.Length));
        return block;
    }

    /// <summary>Joins REAPER's base 64 back into the bytes the host saved.</summary>
    private static byte[] Decode(IEnumerable<string> lines)
    {
        var bytes = new List<byte>();
        var group = new System.Text.StringBuilder();
        // Empty lines are dropped so they can't interfere with the group count.
        foreach (var line in lines.Where(l => l.Length > 0))
        {
            // Lines need not end on a four-character boundary, so collect until the text
            // gathered so far is a whole number of groups.
            group.Append(line);
            // Every 4 base 64 characters stand for 3 bytes, so each flush decodes a whole number
            // of groups. A "=" in the middle of the text still fails in Convert.FromBase64String.
            if (group.Length % 4 == 0)
            {
                bytes.AddRange(Convert.FromBase64String(group.ToString()));
                group.Clear();
            }
        }
        // Leftover characters mean the text stopped partway through a group.
        if (group.Length > 0)
            throw new FormatException("The base 64 is cut short.");
        return bytes.ToArray();
    }

    private static int ReadInt(byte[] data, ref int at)
    {
        // Bounds are checked here so that a short array surfaces as FormatException, which ReadVst
        // catches, instead of an out-of-range exception.
        if (at + 4 > data.Length) throw new FormatException("REAPER's header is cut short.");
        int value = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(at));
        at += 4;
        return value;
    }

    /// <summary>Turns "Pro-Q 3 (FabFilter) (2ch)" into its name and maker.</summary>
    internal static (string Name, string Vendor) SplitName(string text)
    {
        text = text.Trim();
        // A trailing "(2ch)" is removed first so that the vendor test below finds "(FabFilter)".
        // Only a group of digits followed by "ch" counts; an empty group also passes the digit
        // test, so " (ch)" is removed too.
        if (text.EndsWith("ch)", StringComparison.Ordinal)
            && text.LastIndexOf(" (", StringComparison.Ordinal) is int cut and > 0
            && text[(cut + 2)..^3].All(char.IsDigit))
            text = text[..cut].TrimEnd();     // the audio layout, which a preset has no use for
        // Without a trailing parenthesised group, the whole text is the name and the vendor is
        // empty.
        if (text.EndsWith(')') && text.LastIndexOf(" (", StringComparison.Ordinal) is int c and > 0)
            return (text[..c].Trim(), text[(c + 2)..^1].Trim());
        return (text, string.Empty);
    }

    private static string Describe(string tag, IReadOnlyList<string> header)
    {
        // Any tag not listed here, which in practice is VIDEO_EFFECT, is labelled "video".
        string kind = tag == "JS" ? "JS" : tag == "AU" ? "Audio Unit" : tag == "CLAP" ? "CLAP"
            : tag == "DX" ? "DirectX" : tag == "LV2" ? "LV2" : "video";
        var head = header.ElementAtOrDefault(1) ?? kind;
        int cut = head.IndexOf(": ", StringComparison.Ordinal);
        return (cut > 0 ? head[(cut + 2)..] : head) + " (" + kind + ")";
    }

    /// <summary>Splits a line the way REAPER does: words, or quoted runs that keep their spaces.</summary>
    internal static List<string> Tokens(string line)
    {
        var tokens = new List<string>();
        int at = 0;
        while (at < line.Length)
        {
            if (char.IsWhiteSpace(line[at])) { at++; continue; }
            // Double quotes, single quotes and backticks all open a quoted run, and the same
            // character closes it; a quote inside the run ends it, with no escapes.
            if (line[at] is '"' or '\'' or '`')
            {
                char q = line[at];
                int end = line.IndexOf(q, at + 1);
                // An unclosed quote runs to the end of the line instead of failing.
                if (end < 0) end = line.Length;
                tokens.Add(line[(at + 1)..end]);    // an empty name stays an empty entry
                // This skips the closing quote; when none was found it lands past the end, which
                // ends the loop.
                at = end + 1;
            }
            else
            {
                int begin = at;
                while (at < line.Length && !char.IsWhiteSpace(line[at])) at++;
                tokens.Add(line[begin..at]);
            }
        }
        return tokens;
    }
}
