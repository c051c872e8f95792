using System;
using System.Text;

namespace Lucent.Visualizer.Avs;

/// <summary>One classic AVS preset: a file whose main effect list holds the whole thing.</summary>
/// <remarks>
/// The file opens with "Nullsoft AVS Preset 0.", then "1" or "2", then the byte <c>0x1A</c>; the main effect list
/// follows straight after.
/// </remarks>
public sealed class AvsPreset
{
    private const string Signature = "Nullsoft AVS Preset 0.";

    /// <summary>
    /// The signature, the version digit and the 0x1A byte come before the root list, so it starts
    /// at 24.
    /// </summary>
    public static int RootStart => Signature.Length + 2;

    private AvsPreset(string name, byte[] data)
    {
        Name = name;
        Data = data;
    }

    /// <summary>The preset's name.</summary>
    public string Name { get; }

    /// <summary>The whole file, exactly as it was, for the renderer to read the effect lists out of when it builds one.</summary>
    public byte[] Data { get; }

    /// <summary>Where the main effect list is in the file, which is where the renderer starts reading.</summary>
    public AvsConfigReader Root => new(Data, RootStart, Data.Length - RootStart);

    /// <summary>Reads one from the bytes of its file.</summary>
    /// <exception cref="FormatException">It doesn't start with the preset's signature, holds no effects, or the effect lists it holds are nested absurdly deep.</exception>
    public static AvsPreset Parse(byte[] data, string name)
    {
        // Only RootStart + 1 bytes are needed, so the root list may start with just its mode byte.
        bool signed = data.Length >= RootStart + 1
            && Encoding.ASCII.GetString(data, 0, Signature.Length) == Signature
            && data[Signature.Length] is (byte)'1' or (byte)'2';
        if (!signed || data[Signature.Length + 1] != 0x1A)
        {
            throw new FormatException("It isn't an AVS preset (it doesn't start \"Nullsoft AVS Preset\").");
        }

        var preset = new AvsPreset(name, data);
        // Counting walks the entire tree, so reading errors and very deep nesting turn up here,
        // before the preset is used.
        if (CountEffects(preset.Root, 0) == 0)
        {
            throw new FormatException("The AVS preset has no effects in it.");
        }

        return preset;
    }

    /// <summary>Reads one from editable code, as written in Lucent itself rather than saved out of winamp.</summary>
    public static AvsPreset Parse(string code, string name)
        => Parse(Encoding.Latin1.GetBytes(code), name);

    /// <summary>The names of every effect the preset holds, counting the ones inside effect lists, for the file to say what it has.</summary>
    public System.Collections.Generic.IEnumerable<string> EffectNames()
    {
        var names = new System.Collections.Generic.List<string>();
        foreach (AvsEffectEntry entry in AvsEffectList.Entries(Root))
        {
            Collect(entry, names);
        }

        return names;
    }

    private static void Collect(AvsEffectEntry entry, System.Collections.Generic.List<string> names)
    {
        names.Add(AvsEffects.NameOf(entry.Id, entry.Ape));
        if (entry.Id == AvsEffects.ListId)
        {
            foreach (AvsEffectEntry effect in AvsEffectList.Entries(entry.Config))
            {
                Collect(effect, names);
            }
        }
    }

    private static int CountEffects(AvsConfigReader list, int depth)
    {
        // More than 64 levels down throws, which keeps a crafted file from recursing without
        // limit.
        if (depth > 64)
        {
            throw new FormatException("The AVS preset's effect lists go too deep.");
        }

        int count = 0;
        foreach (AvsEffectEntry entry in AvsEffectList.Entries(list))
        {
            count++;
            if (entry.Id == AvsEffects.ListId)
            {
                count += CountEffects(entry.Config, depth + 1);
            }
        }

        return count;
    }
}
