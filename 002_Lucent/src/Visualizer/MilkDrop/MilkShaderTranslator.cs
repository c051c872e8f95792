using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Lucent.Visualizer.MilkDrop;

/// <summary>
/// A pixel-shader program ready to compile for either the warp pass or the composite.
/// </summary>
public sealed record MilkTranslatedShader(
    string Source,
    string EntryPoint,
    int BlurLevels,
    IReadOnlyList<string> StandIns);

/// <summary>
/// Translates a MilkDrop preset's HLSL shader into a form a current HLSL compiler accepts.
///
/// A preset's shader_body is written against MilkDrop's own globals: its samplers are declared
/// by the preset, and texsize_ values describe their textures. Rather than reproduce that
/// structure, the translator reads the body and rewrites it: every sampler becomes a macro onto
/// a texture and a sampler state, the texture functions and the identifiers the compiler reserves
/// get an md_ prefix, doubles become floats, and the preset's own sampler and texsize_
/// declarations are stripped, to be replaced by declarations the caller's preamble supplies.
/// </summary>
public static class MilkShaderTranslator
{
    public const string WarpEntryPoint = "PSWarpPreset";
    public const string CompositeEntryPoint = "PSCompPreset";

    private static readonly Regex SamplerName = new(
        @"\bsampler_(\w+)",
        RegexOptions.Compiled);

    private static readonly Regex Sampler3D = new(
        @"\btex3[dD]\s*\(\s*sampler_(\w+)",
        RegexOptions.Compiled);

    private static readonly Regex SamplerDeclaration = new(
        @"\b(?:uniform\s+)?(?:sampler|sampler2D|sampler3D|samplerCUBE|texture)\s+sampler_\w+\s*(?::\s*register\s*\([^)]*\))?\s*;",
        RegexOptions.Compiled);

    private static readonly Regex TexsizeDeclaration = new(
        @"\b(?:uniform\s+)?float4\s+texsize_\w+\s*(?::\s*register\s*\([^)]*\))?\s*;",
        RegexOptions.Compiled);

    private static readonly Regex TexsizeName = new(
        @"\btexsize_(\w+)",
        RegexOptions.Compiled);

    private static readonly Regex Blur = new(
        @"(?:GetBlur|sampler_(?:[fp][wc]_)?blur)([123])",
        RegexOptions.Compiled);

    private static readonly Regex ShaderBody = new(
        @"\bshader_body\b",
        RegexOptions.Compiled);

    /// <summary>
    /// A variable declaration beginning exactly at the position it is matched at.
    /// </summary>
    private static readonly Regex GlobalVariable = new(
        @"\G(?:float|half|int|uint|bool|min16float|min10float|min16int|min16uint)(?:[1-4](?:x[1-4])?)?\s+[A-Za-z_]\w*\s*[,;=\[]",
        RegexOptions.Compiled);

    private static readonly Regex QWrite = new(
        @"\bq([1-9]|[12][0-9]|3[0-2])\b(?=\s*(?:[-+*/%&|^]?=(?!=)|\+\+|--))|(?:\+\+|--)\s*q([1-9]|[12][0-9]|3[0-2])\b",
        RegexOptions.Compiled);

    /// <summary>
    /// Identifiers presets may use that the compiler treats as keywords; each gets an md_ prefix.
    /// </summary>
    private static readonly Regex Reserved = new(
        @"(?<![\.\w])(sample|point|line|triangle|lineadj|triangleadj|precise|unorm|snorm|groupshared|export|interface|class|namespace|globallycoherent|nointerpolation|noperspective)\b",
        RegexOptions.Compiled);

    private static readonly Regex Double = new(
        @"\bdouble([1-4](?:x[1-4])?)?\b",
        RegexOptions.Compiled);

    private static readonly (Regex Pattern, string Replacement)[] Functions =
    {
        (new Regex(@"\btex2[dD]lod\s*\(", RegexOptions.Compiled), "md_tex2Dlod("),
        (new Regex(@"\btex2[dD]bias\s*\(", RegexOptions.Compiled), "md_tex2Dbias("),
        (new Regex(@"\btex2[dD]proj\s*\(", RegexOptions.Compiled), "md_tex2Dproj("),
        (new Regex(@"\btex2[dD]\s*\(", RegexOptions.Compiled), "md_tex2D("),
        (new Regex(@"\btex3[dD]\s*\(", RegexOptions.Compiled), "md_tex3D(")
    };

    /// <summary>
    /// Translate a preset's shader_body against the preamble its kind compiles with.
    /// </summary>
    public static MilkTranslatedShader Translate(string prelude, string code, MilkShaderKind kind)
    {
        var body = ShaderBody.Match(code);
        if (!body.Success) throw new FormatException("The shader has no shader_body.");

        // The highest blur level the shader names, from GetBlurN or any sampler_blurN with or
        // without a filter prefix, and 0 when it names none. For example, GetBlur2 together with
        // sampler_pw_blur3 gives 3.
        int blurLevels = Blur.Matches(code)
            .Select(match => match.Groups[1].Value[0] - '0')
            .DefaultIfEmpty(0)
            .Max();
        // Names sampled through tex3D. An undeclared one of these falls back to a volume noise
        // texture instead of a flat one.
        var threeDimensional = Sampler3D.Matches(code).Select(match => match.Groups[1].Value).ToHashSet(StringComparer.Ordinal);
        var samplers = SamplerName.Matches(code).Select(match => match.Groups[1].Value).Distinct(StringComparer.Ordinal).ToList();
        var texsizes = TexsizeName.Matches(code).Select(match => match.Groups[1].Value).Distinct(StringComparer.Ordinal).ToList();
        var standIns = new List<string>();
        // Everything before shader_body is file-scope code, and everything after it is the entry
        // body. Both go through the same rewriting.
        var globals = MakeGlobalsStatic(Clean(code[..body.Index]));
        var entryBody = Clean(code[(body.Index + body.Length)..]).Trim();
        if (!entryBody.StartsWith('{'))
        {
            // A body written without braces is given a block, so it can stand as the entry
            // function's body.
            entryBody = "{\n" + entryBody + "\n}";
        }

        var builder = new StringBuilder(prelude.Length + code.Length + 2048);
        builder.Append(prelude).Append('\n');

        // === declarations ==================================================================
        //
        // Every sampler the preset names becomes a macro onto a texture and a sampler state. A
        // filter and wrap prefix (fc_, fw_, pc_, pw_) chooses the sampler state; without one, the
        // texture's default state is used.
        foreach (string sampler in samplers)
        {
            var (function, fallback, declared) = SamplerFor(sampler, threeDimensional.Contains(sampler));
            // Each sampler_ name expands to two comma-separated arguments, a texture and a sampler
            // state. So every use of the name stands in for both.
            builder.Append("#define sampler_").Append(sampler).Append(' ').Append(function).Append(", ").Append(fallback).Append('\n');
            if (!declared) standIns.Add(sampler);
        }

        // The texsize_ values macro onto their textures' size, so texsize_noise_lq.x is the
        // 256 the preset expects.
        foreach (string name in texsizes)
        {
            // xy is the texture size in texels and zw is its reciprocal.
            builder.Append("#define texsize_").Append(name).Append(' ').Append(TexsizeFor(name)).Append('\n');
        }

        // q1 through q32 are read-only inputs. Each one the preset writes to gets a writable
        // static copy, filled at the top of the entry function.
        var registers = QWrite.Matches(code)
            .Select(match => int.Parse(match.Groups[1].Success
                ? match.Groups[1].Value
                : match.Groups[2].Value, CultureInfo.InvariantCulture))
            .Distinct()
            .Order()
            .ToList();
        foreach (int register in registers)
        {
            // The #undef comes first so that both reads and writes of qN resolve to the static
            // copy rather than the preamble's definition.
            builder.Append("static float _md_q").Append(register).Append(";\n")
                .Append("#undef q").Append(register).Append('\n')
                .Append("#define q").Append(register).Append(" _md_q").Append(register).Append('\n');
        }

        // === preset-local code =============================================================
        builder.Append("#line 1\n").Append(globals).Append('\n');

        // ==== the entry function ==========================================================
        bool composite = kind != MilkShaderKind.Warp;
        string entryPoint = composite ? CompositeEntryPoint : WarpEntryPoint;
        // The warp pass takes uv, uv_orig, rad and ang from its vertex. The composite pass has a
        // single uv for both and computes rad and ang from it.
        if (!composite)
        {
            builder.Append("float4 ").Append(entryPoint).Append("(MdWarpVertex _md_in) : SV_Target\n{\n")
                .Append("    float2 uv = _md_in.uv.xy;\n")
                .Append("    float2 uv_orig = _md_in.uv.zw;\n")
                .Append("    float rad = _md_in.radAng.x;\n")
                .Append("    float ang = _md_in.radAng.y;\n");
        }
        else
        {
            builder.Append("float4 ").Append(entryPoint).Append("(MdScreenVertex _md_in) : SV_Target\n{\n")
                .Append("    float2 uv = _md_in.uv;\n")
                .Append("    float2 uv_orig = _md_in.uv;\n")
                .Append("    float rad = MdRad(uv);\n")
                .Append("    float ang = MdAng(uv);\n");
        }
        foreach (int register in registers)
        {
            // Four registers pack into each vector: q1 is _qa.x, q4 is _qa.w, q5 is _qb.x, and q32
            // is _qh.w.
            builder.Append("    _md_q").Append(register).Append(" = _q")
                .Append((char)('a' + (register - 1) / 4)).Append('.')
                .Append("xyzw"[(register - 1) % 4]).Append(";\n");
        }
        // ret starts at zero so that a body which never assigns it outputs black. The result is
        // clamped to 0..1 with alpha fixed at 1.
        builder.Append("    float3 hue_shader = MdHueShader(uv_orig);\n")
            .Append("    float3 ret = 0;\n")
            .Append(entryBody)
            .Append('\n')
            .Append("    return float4(saturate(ret), 1.0);\n}\n");

        return new MilkTranslatedShader(builder.ToString(), entryPoint, blurLevels, standIns);
    }

    private static string Clean(string code)
    {
        // The preset's own sampler and texsize_ declarations are removed whole; what the preamble
        // supplies replaces them.
        code = SamplerDeclaration.Replace(code, string.Empty);
        // This stripping runs before the renaming below, so these patterns still see the preset's
        // original spelling.
        code = TexsizeDeclaration.Replace(code, string.Empty);

        // double becomes float.
        code = Double.Replace(code, "float$1");

        // Texture functions are routed to the preamble's md_ versions.
        foreach (var (pattern, replacement) in Functions)
        {
            // The replacements run in the listed order. A name that has already gained the md_
            // prefix has no word boundary before "tex", so it is not matched again.
            code = pattern.Replace(code, replacement);
        }

        // Keywords of the compiler that presets use as identifiers get an md_ prefix.
        return Reserved.Replace(code, "md_$1");
    }

    /// <summary>
    /// Adds static to variable declarations at file scope and leaves functions, comments and
    /// preprocessor lines untouched. The scan is character by character, tracking bracket depth and
    /// whether a new statement may begin.
    /// </summary>
    private static string MakeGlobalsStatic(string code)
    {
        var builder = new StringBuilder(code.Length + 64);
        int depth = 0;
        bool statement = true;
        for (int i = 0; i < code.Length; i++)
        {
            char character = code[i];

            if (character == '/' && i + 1 < code.Length && code[i + 1] == '/')
            {
                int newline = code.IndexOf('\n', i);
                newline = newline < 0 ? code.Length : newline;
                builder.Append(code, i, newline - i);
                // The loop's increment lands on the newline itself, so it still passes through the
                // whitespace branch.
                i = newline - 1;
                continue;
            }

            if (character == '/' && i + 1 < code.Length && code[i + 1] == '*')
            {
                int close = code.IndexOf("*/", i + 2, StringComparison.Ordinal);
                // An unclosed block comment runs to the end of the code.
                close = close < 0 ? code.Length : close + 2;
                builder.Append(code, i, close - i);
                i = close - 1;
                continue;
            }

            // A directive is only recognised at the start of a statement and is copied through
            // whole.
            if (character == '#' && statement)
            {
                int newline = code.IndexOf('\n', i);
                newline = newline < 0 ? code.Length : newline;
                builder.Append(code, i, newline - i);
                i = newline - 1;
                continue;
            }

            if (char.IsWhiteSpace(character))
            {
                builder.Append(character);
                continue;
            }

            // Declarations are only recognised at depth 0 and at the start of a statement, so
            // locals, parameters and struct members are skipped.
            if (statement && depth == 0 && GlobalVariable.IsMatch(code, i))
            {
                // A file-scope variable would otherwise be a uniform constant; static keeps it a
                // writable global.
                builder.Append("static ");
            }

            statement = false;
            switch (character)
            {
                case '(' or '{':
                    depth++;
                    break;
                case ')' or '}':
                    // Clamped so that an unbalanced closing bracket cannot drive the depth
                    // negative.
                    depth = Math.Max(0, depth - 1);
                    // A closing brace at file scope ends a function or struct body, so what
                    // follows can be a new declaration.
                    statement = depth == 0 && character == '}';
                    break;
                case ';':
                    statement = depth == 0;
                    break;
            }
            builder.Append(character);
        }
        return builder.ToString();
    }

    /// <summary>
    /// Which texture and sampler state a sampler name means, with a noise texture in place of one
    /// the preamble does not declare. Three-dimensional sampling falls back to a volume texture,
    /// the rest to a flat one.
    /// </summary>
    private static (string Function, string Fallback, bool Declared) SamplerFor(string name, bool threeDimensional)
    {
        string texture = name;
        string? filter = null;
        // A prefix is f (linear) or p (point), then c (clamp) or w (wrap), then an underscore, and
        // at least one character must follow. For example, fw_main gives MdMain with MdLinearWrap.
        if (name.Length > 3 && name[2] == '_' && name[0] is 'f' or 'p' && name[1] is 'c' or 'w')
        {
            filter = name[0] == 'f'
                ? name[1] == 'c' ? "MdLinearClamp" : "MdLinearWrap"
                : name[1] == 'w' ? "MdPointWrap" : "MdPointClamp";
            texture = name[3..];
        }

        var (function, fallback, declared) = texture switch
        {
            "main" => ("MdMain", "MdLinearWrap", true),
            "blur1" => ("MdBlur1", "MdLinearClamp", true),
            "blur2" => ("MdBlur2", "MdLinearClamp", true),
            "blur3" => ("MdBlur3", "MdLinearClamp", true),
            "noise_lq" => ("MdNoiseLq", "MdLinearWrap", true),
            "noise_lq_lite" => ("MdNoiseLqLite", "MdLinearWrap", true),
            "noise_mq" => ("MdNoiseMq", "MdLinearWrap", true),
            "noise_hq" => ("MdNoiseHq", "MdLinearWrap", true),
            "noisevol_lq" => ("MdNoiseVolLq", "MdLinearWrap", true),
            "noisevol_hq" => ("MdNoiseVolHq", "MdLinearWrap", true),
            _ => threeDimensional
                ? ("MdNoiseVolHq", "MdLinearWrap", false)
                : ("MdNoiseMq", "MdLinearWrap", false)
        };

        // An explicit filter prefix overrides the texture's default sampler state.
        return (function, filter ?? fallback, declared);
    }

    /// <summary>
    /// Each blur level halves the main size and doubles the reciprocal. At a width of 1280, blur1
    /// gives 640 with zw doubled.
    /// </summary>
    private static string TexsizeFor(string name) => name switch
    {
        "main" => "texsize",
        "blur1" => "float4(texsize.xy * 0.5, texsize.zw * 2.0)",
        "blur2" => "float4(texsize.xy * 0.25, texsize.zw * 4.0)",
        "blur3" => "float4(texsize.xy * 0.125, texsize.zw * 8.0)",
        "noise_lq_lite" or "noisevol_lq" or "noisevol_hq" => "float4(32.0, 32.0, 1.0 / 32.0, 1.0 / 32.0)",
        _ => "float4(256.0, 256.0, 1.0 / 256.0, 1.0 / 256.0)"
    };
}
