/*
 * Maps the number an effect is saved under, or its plugin description, to the effect class to
 * build, and gives effects their display names. On first use, FindTypes scans the assembly once
 * for non-abstract AvsEffect subclasses and indexes them by their AvsEffectAttribute marks. Create
 * and IsAvailable first fold plugin descriptions listed in ApesNowBuiltIn into their built-in
 * numbers, then look the result up in one of the two tables. Nested effect lists are handled apart
 * from the tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Lucent.Visualizer.Avs;

/// <summary>Marks an effect class with the number it's saved under, or, for the winamp plugins, the description its config block starts with.</summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class AvsEffectAttribute : Attribute
{
    /// <summary>
    /// AllowMultiple lets one class be found under several numbers or descriptions.
    /// </summary>
    public AvsEffectAttribute(int id)
    {
        Id = id;
    }

    public AvsEffectAttribute(string ape)
    {
        Id = AvsEffects.ApeId;
        Ape = ape;
    }

    public int Id { get; }
    public string? Ape { get; }
}

/// <summary>Finds the class for an effect, from the number it's saved under or the description its config block starts with.</summary>
public static class AvsEffects
{
    /// <summary>
    /// Indexed by the built-in number, so ids 0 to 45 have names.
    /// </summary>
    private static readonly string[] BuiltInNames =
    [
        "Render / Simple",
        "Render / Dot Plane",
        "Render / Oscilloscope Star",
        "Trans / Fadeout",
        "Trans / Blitter Feedback",
        "Render / OnBeat Clear",
        "Trans / Blur",
        "Render / Bass Spin",
        "Render / Moving Particle",
        "Trans / Roto Blitter",
        "Render / SVP Loader",
        "Trans / Colorfade",
        "Trans / Color Clip",
        "Render / Rotating Stars",
        "Render / Ring",
        "Trans / Movement",
        "Trans / Scatter",
        "Render / Dot Grid",
        "Misc / Buffer Save",
        "Render / Dot Fountain",
        "Trans / Water",
        "Misc / Comment",
        "Trans / Brightness",
        "Trans / Interleave",
        "Trans / Grain",
        "Render / Clear screen",
        "Trans / Mirror",
        "Render / Starfield",
        "Render / Text",
        "Trans / Bump",
        "Trans / Mosaic",
        "Trans / Water Bump",
        "Render / AVI",
        "Misc / Custom BPM",
        "Render / Picture",
        "Trans / Dynamic Distance Modifier",
        "Render / SuperScope",
        "Trans / Invert",
        "Trans / Unique tone",
        "Render / Timescope",
        "Misc / Set render mode",
        "Trans / Interferences",
        "Trans / Dynamic Shift",
        "Trans / Dynamic Movement",
        "Trans / Fast Brightness",
        "Trans / Color Modifier",
    ];

    /// <summary>
    /// The plugin descriptions that stand for an effect also known by a built-in number, and that number, so either
    /// way of saving it finds the same class.
    /// </summary>
    private static readonly Dictionary<string, int> ApesNowBuiltIn = new(StringComparer.Ordinal)
    {
        ["Winamp Brightness APE v1"] = 22,
        ["Winamp Interleave APE v1"] = 23,
        ["Winamp Grain APE v1"] = 24,
        ["Winamp ClearScreen APE v1"] = 25,
        ["Nullsoft MIRROR v1"] = 26,
        ["Winamp Starfield v1"] = 27,
        ["Winamp Text v1"] = 28,
        ["Winamp Bump v1"] = 29,
        ["Winamp Mosaic v1"] = 30,
        ["Winamp AVIAPE v1"] = 32,
        ["Nullsoft Picture Rendering v1"] = 34,
        ["Winamp Interf APE v1"] = 41,
    };

    /// <summary>
    /// Lazy runs the assembly scan once, on the first lookup, and shares the tables after that.
    /// </summary>
    private static readonly Lazy<(Dictionary<int, Type> ById, Dictionary<string, Type> ByApe)> Types = new(FindTypes);

    /// <summary>
    /// In a list's config, any id from this number upward means a 32-byte description follows;
    /// Entries stores such ids as exactly this value.
    /// </summary>
    public const int ApeId = 16384;
    public const int ListId = -2; // what an effect list nested inside another one is saved under

    public static AvsEffect? Create(int id, string? ape, AvsShared shared, int depth = 0)
    {
        // Nested lists are built here rather than through the tables, so they get their depth and
        // are never root.
        if (id == ListId)
        {
            return new AvsEffectList(shared, isRoot: false, depth);
        }

        // A folded description is looked up by its number, so a class marked only with the number
        // is still found.
        if (ape is not null && ApesNowBuiltIn.TryGetValue(ape, out int folded))
        {
            id = folded;
            ape = null;
        }

        (Dictionary<int, Type> byId, Dictionary<string, Type> byApe) = Types.Value;
        Type? type = ape is null ? byId.GetValueOrDefault(id) : byApe.GetValueOrDefault(ape);
        // The class needs a constructor taking AvsShared; a number or description with no class
        // gives null.
        return type is null ? null : (AvsEffect)Activator.CreateInstance(type, shared)!;
    }

    /// <summary>Whether Lucent has anything for an effect, without building one (which takes the shared state with it).</summary>
    public static bool IsAvailable(int id, string? ape)
    {
        // Follows the same path as Create, but builds nothing.
        if (id == ListId)
        {
            return true;
        }

        if (ape is not null && ApesNowBuiltIn.TryGetValue(ape, out int folded))
        {
            id = folded;
            ape = null;
        }

        (Dictionary<int, Type> byId, Dictionary<string, Type> byApe) = Types.Value;
        return ape is null ? byId.ContainsKey(id) : byApe.ContainsKey(ape);
    }

    public static string NameOf(int id, string? ape)
    {
        if (id == ListId)
        {
            return "Effect list";
        }

        // A description is used as it stands; a built-in number outside the table, such as 16384
        // with no description, gives "Effect 16384".
        return ape ?? (id >= 0 && id < BuiltInNames.Length ? BuiltInNames[id] : $"Effect {id}");
    }

    private static (Dictionary<int, Type> ById, Dictionary<string, Type> ByApe) FindTypes()
    {
        var byId = new Dictionary<int, Type>();
        var byApe = new Dictionary<string, Type>(StringComparer.Ordinal);
        foreach (Type type in typeof(AvsEffects).Assembly.GetTypes())
        {
            if (typeof(AvsEffect).IsAssignableFrom(type) && !type.IsAbstract)
            {
                foreach (AvsEffectAttribute attribute in type.GetCustomAttributes<AvsEffectAttribute>())
                {
                    // A number and a description go to separate tables; when two classes claim the
                    // same key, whichever the scan reaches last wins.
                    if (attribute.Ape is null)
                    {
                        byId[attribute.Id] = type;
                    }
                    else
                    {
                        byApe[attribute.Ape] = type;
                    }
                }
            }
        }

        return (byId, byApe);
    }
}
