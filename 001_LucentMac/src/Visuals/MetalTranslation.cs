/*
 * Turns HLSL shader source into Metal text. The source builders prepend Prelude, DxcArguments
 * gives the DXC flags for compiling to SPIR-V, and SpirvToMetal converts that SPIR-V with
 * SPIRV-Cross. The register shifts in DxcArguments must agree with the binding tables, because
 * SPIRV-Cross maps each shifted binding back to a fixed Metal index. Entry points whose Metal name
 * starts with milk_ use their own shift and table. SourceHash and the header line tie stored Metal
 * text to its source and translator version.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Silk.NET.Core.Contexts;
using Silk.NET.SPIRV.Cross;
using Cross = Silk.NET.SPIRV.Cross.Cross;
using ExecutionModel = Silk.NET.SPIRV.ExecutionModel;

namespace Lucent.Mac.Visuals;

public static unsafe class MetalTranslation
{
    /// <summary>
    /// Mixed into every SourceHash, so changing this string gives every source a new hash that no
    /// earlier cached output matches.
    /// </summary>
    public const string Version = "msl21-pow-1";
    /// <summary>
    /// Starts with //, so the header that WithSourceHash adds stays a Metal comment.
    /// </summary>
    public const string SourceLinePrefix = "// Lucent source ";
    /// <summary>
    /// DxcArguments adds these to HLSL t, s and u register numbers to form bindings, while b
    /// registers keep their numbers; register(t3) becomes binding 13.
    /// </summary>
    private const int TextureShift = 10, SamplerShift = 20, UavShift = 30;
    /// <summary>
    /// Milk_ shaders take t0 to t9 at bindings 10 to 19 and buffers at 22 and 23, so a shift of 20
    /// would put s2 and s3 on those buffers.
    /// </summary>
    private const int MilkDropSamplerShift = 40;

    /// <summary>
    /// Replaces pow so that a negative base with a whole-number exponent gets a signed result. For
    /// lucentPow(-2, 3) the magnitude is pow(2, 3) = 8, fmod(3, 2) = 1 gives sign -1, and the
    /// result is -8, while lucentPow(-2, 2) returns 4. Other inputs use the built-in pow. The
    /// define comes last so the calls inside the definitions still reach the built-in.
    /// </summary>
    public const string Prelude =
        "#define LUCENT_POW(T) \\\n" +
        "T lucentPow(T x, T y) \\\n" +
        "{ \\\n" +
        "    T magnitude = pow(abs(x), y); \\\n" +
        "    T sign = abs(fmod(y, 2.0)) == 1.0 ? -1.0 : 1.0; \\\n" +
        "    return (x < 0.0 && y == round(y)) ? magnitude * sign : pow(x, y); \\\n" +
        "}\n" +
        "LUCENT_POW(float)\n" +
        "LUCENT_POW(float2)\n" +
        "LUCENT_POW(float3)\n" +
        "LUCENT_POW(float4)\n" +
        "float2 lucentPow(float2 x, float y) { return lucentPow(x, float2(y, y)); }\n" +
        "float3 lucentPow(float3 x, float y) { return lucentPow(x, float3(y, y, y)); }\n" +
        "float4 lucentPow(float4 x, float y) { return lucentPow(x, float4(y, y, y, y)); }\n" +
        "float2 lucentPow(float x, float2 y) { return lucentPow(float2(x, x), y); }\n" +
        "float3 lucentPow(float x, float3 y) { return lucentPow(float3(x, x, x), y); }\n" +
        "float4 lucentPow(float x, float4 y) { return lucentPow(float4(x, x, x, x), y); }\n" +
        "#undef LUCENT_POW\n" +
        "#define pow lucentPow\n";

    /// <summary>
    /// The milk_ prefix here is what makes IsMilkDrop true, and an entry point missing here makes
    /// SpirvToMetal throw on the lookup.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> MetalNames = new Dictionary<string, string>
    {
        ["VSMain"] = "engine_vertex",
        ["PSPresent"] = "engine_present",
        ["PSBlend"] = "engine_blend",
        ["PSDownsample"] = "engine_downsample",
        ["PSSprite"] = "sprite_fragment",
        ["PSMain"] = "preset_fragment",
        ["CSMain"] = "particles_simulate",
        ["VSParticle"] = "particles_vertex",
        ["VSWarp"] = "milk_warp_vertex",
        ["VSScreen"] = "milk_screen_vertex",
        ["VSDraw"] = "milk_draw_vertex",
        ["PSWarpClassic"] = "milk_warp_classic",
        ["PSCompClassic"] = "milk_comp_classic",
        ["PSDraw"] = "milk_draw",
        ["PSDrawTextured"] = "milk_draw_textured",
        ["PSBlurAcross"] = "milk_blur_across",
        ["PSBlurDown"] = "milk_blur_down",
        ["PSWarpPreset"] = "milk_warp_preset",
        ["PSCompPreset"] = "milk_comp_preset",
    };

    /// <summary>
    /// IsMilkDrop is also true for PSWarpPreset and PSCompPreset, which this list leaves out.
    /// </summary>
    public static readonly IReadOnlyList<string> MilkDropEngineEntryPoints =
    [
        "VSWarp",
        "VSScreen",
        "VSDraw",
        "PSWarpClassic",
        "PSCompClassic",
        "PSDraw",
        "PSDrawTextured",
        "PSBlurAcross",
        "PSBlurDown",
    ];

    /// <summary>
    /// Matches the default shifts: b0 goes to buffer 0, t0 to t4 (bindings 10 to 14) to textures 0
    /// to 4, s0 (20) to sampler 0, and u0 (30) to buffer 2. Binding 14 also names buffer 1, so a
    /// buffer declared at t4 gets that slot.
    /// </summary>
    private static readonly (uint Binding, uint Buffer, uint Texture, uint Sampler)[] Slots =
    [
        (0, 0, 0, 0),
        (10, 0, 0, 0), (11, 0, 1, 0), (12, 0, 2, 0), (13, 0, 3, 0), (14, 1, 4, 0),
        (20, 0, 0, 0),
        (30, 2, 0, 0),
    ];
    private static readonly (uint Binding, uint Buffer, uint Texture, uint Sampler)[] MilkDropSlots = MakeMilkDropSlots();

    /// <summary>
    /// Bindings 0, 1, 22 and 23 go to buffers 0 to 3, t0 to t9 (bindings 10 to 19) go to textures 0
    /// to 9, and s0 to s3 (bindings 40 to 43) go to samplers 0 to 3.
    /// </summary>
    private static (uint Binding, uint Buffer, uint Texture, uint Sampler)[] MakeMilkDropSlots()
    {
        List<(uint, uint, uint, uint)> slots =
        [
            (0, 0, 0, 0),
            (1, 1, 0, 0),
            (22, 2, 0, 0), (23, 3, 0, 0),
        ];
        for (uint q = 0; q < 10; q++)
            slots.Add((TextureShift + q, 0, q, 0));
        for (uint s = 0; s < 4; s++)
            slots.Add((MilkDropSamplerShift + s, 0, 0, s));
        return slots.ToArray();
    }

    /// <summary>
    /// Any name not listed, including an unknown one, is treated as a pixel shader.
    /// </summary>
    public static (string profile, ExecutionModel stage) StageOf(string entryPoint) => entryPoint switch
    {
        "CSMain" => ("cs_6_0", ExecutionModel.GLCompute),
        "VSMain" or "VSParticle" or "VSWarp" or "VSScreen" or "VSDraw" => ("vs_6_0", ExecutionModel.Vertex),
        _ => ("ps_6_0", ExecutionModel.Fragment),
    };

    /// <summary>
    /// False for names missing from MetalNames; PSWarpPreset maps to milk_warp_preset and is true,
    /// while PSMain is false.
    /// </summary>
    public static bool IsMilkDrop(string entryPoint) =>
        MetalNames.TryGetValue(entryPoint, out string? metal) && metal.StartsWith("milk_", StringComparison.Ordinal);

    public static IReadOnlyList<string> DxcArguments(string entryPoint)
    {
        string profile = StageOf(entryPoint).profile;
        // For a milk_ shader, register(s2) becomes binding 42, which MilkDropSlots maps to sampler
        // 2.
        int samplerShift = IsMilkDrop(entryPoint) ? MilkDropSamplerShift : SamplerShift;
        return
        [
            "-E", entryPoint, "-T", profile, "-spirv", "-fspv-target-env=vulkan1.1",
            "-HV", "2018", "-O3",
            "-fvk-use-dx-layout",
            "-fvk-b-shift", "0", "0",
            "-fvk-t-shift",
            $"{TextureShift}", "0",
            "-fvk-s-shift",
            $"{samplerShift}", "0",
            "-fvk-u-shift", $"{UavShift}", "0",
        ];
    }

    public static string EngineSource(string common, string engine) =>
        Prelude + common + "\n" + engine;

    public static string SpriteSource(string common, string particles) =>
        Prelude + common + "\n" + particles;

    public static string PresetSource(string common, string particles, string presetMain,
        string particleMain, string code, bool isParticles, string entryPoint)
    {
        // #line 1 makes diagnostics cite the preset's own file rather than our splice.
        string head = (isParticles ? common + "\n" + particles : common)
                    + "\n#line 1\n" + code + "\n";
        // Particle presets get the particle declarations ahead of the preset code; PSMain gets the
        // preset main, and any other entry point gets the particle one.
        return Prelude + head + (entryPoint == "PSMain" ? presetMain : particleMain);
    }

    public static string MilkDropEngineSource(string prelude, string engine) =>
        Prelude + prelude + "\n" + engine;

    public static string MilkDropPresetSource(string translated) => Prelude + translated;

    /// <summary>
    /// Our key alone would wrongly reuse a shader once the translator changes, so the hash
    /// of the source joins it.
    /// </summary>
    public static string SourceHash(string hlsl, string entryPoint)
    {
        // Line endings are normalized so CRLF and LF copies of a source hash the same; only the
        // first 32 hex digits of the SHA-256 are kept.
        byte[] bytes = Encoding.UTF8.GetBytes($"{Version}\n{entryPoint}\n{hlsl.ReplaceLineEndings("\n")}");
        return Convert.ToHexString(SHA256.HashData(bytes))[..32];
    }

    public static string? ReadSourceHash(string metal)
    {
        // Returns null for text without a header, such as output never passed through
        // WithSourceHash.
        if (!metal.StartsWith(SourceLinePrefix, StringComparison.Ordinal)) return null;
        int end = metal.IndexOf('\n');
        return (end < 0 ? metal[SourceLinePrefix.Length..] : metal[SourceLinePrefix.Length..end]).Trim();
    }

    public static string WithSourceHash(string metal, string hash) =>
        SourceLinePrefix + hash + "\n" + metal;

    static Cross LoadCross()
    {
        string os = OperatingSystem.IsWindows() ? "win" : OperatingSystem.IsMacOS() ? "osx" : "linux";
        string library = OperatingSystem.IsWindows() ? "spirv-cross.dll"
                        : OperatingSystem.IsMacOS() ? "libspirv-cross.dylib" : "libspirv-cross.so";
        string arch = RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
        // The app directory is searched first, then the runtimes/os-arch/native layout, and
        // otherwise Silk.NET's default loader finds the library.
        string[] candidates =
        [
            Path.Combine(AppContext.BaseDirectory, library),
            Path.Combine(AppContext.BaseDirectory, "runtimes", $"{os}-{arch}", "native", library),
        ];
        foreach (string candidate in candidates)
            if (File.Exists(candidate)) return new Cross(new DefaultNativeContext(candidate));
        return Cross.GetApi();
    }

    /// <summary>Load at startup so a missing translator surfaces as an error, not a blank screen.</summary>
    public static void LoadSpirvCross() => _ = Api.Value;

    /// <summary>
    /// Lazy's default thread safety loads the native library only once.
    /// </summary>
    static readonly Lazy<Cross> Api = new(LoadCross);

    public static unsafe string SpirvToMetal(byte[] spirv, string entryPoint)
    {
        Cross api = Api.Value;
        ExecutionModel stage = StageOf(entryPoint).stage;

        Context* context = null;
        Check(api, api.ContextCreate(&context), context, "create a SPIRV-Cross context");
        try
        {
            ParsedIr* ir = null;
            // Reinterprets the bytes as 32-bit words without copying; any trailing bytes beyond a
            // multiple of four are dropped.
            ReadOnlySpan<uint> words = MemoryMarshal.Cast<byte, uint>(spirv);
            fixed (uint* pointer = words)
            {
                Check(api, api.ContextParseSpirv(context, pointer, (nuint)words.Length, &ir), context, "read the SPIR-V");
            }

            Compiler* compiler = null;
            // The compiler takes the parsed IR, and everything allocated here belongs to the
            // context that the finally block destroys.
            Check(api, api.ContextCreateCompiler(context, Backend.Msl, ir, CaptureMode.TakeOwnership, &compiler),
                  context, "start the Metal compiler");

            CompilerOptions* options = null;
            Check(api, api.CompilerCreateCompilerOptions(compiler, &options), context, "read the compiler options");
            Check(api, api.CompilerOptionsSetUint(options, CompilerOption.MslVersion, 20100), context, "set the Metal version");
            Check(api, api.CompilerOptionsSetUint(options, CompilerOption.MslPlatform, 1), context, "target macOS");
            Check(api, api.CompilerInstallCompilerOptions(compiler, options), context, "apply the compiler options");

            // Each entry pins one descriptor set 0 binding of this stage to fixed Metal buffer,
            // texture and sampler indices.
            foreach ((uint binding, uint buffer, uint texture, uint sampler) in
                     IsMilkDrop(entryPoint) ? MilkDropSlots : Slots)
            {
                var resource = new MslResourceBinding
                {
                    Stage = stage, DescSet = 0, Binding = binding,
                    MslBuffer = buffer, MslTexture = texture, MslSampler = sampler,
                };
                Check(api, api.CompilerMslAddResourceBinding(compiler, &resource), context, "place the shader's resources");
            }
            Check(api, api.CompilerRenameEntryPoint(compiler, entryPoint, MetalNames[entryPoint], stage),
                  context, "name the entry point");

            byte* text = null;
            Check(api, api.CompilerCompile(compiler, &text), context, "write Metal");
            // The text is owned by the context, so it is copied into a managed string before the
            // context is destroyed.
            return Marshal.PtrToStringUTF8((nint)text)!;
        }
        finally
        {
            api.ContextDestroy(context);
        }
    }

    /// <summary>
    /// Throws with the failed step and the context's last error message.
    /// </summary>
    static void Check(Cross api, Silk.NET.SPIRV.Cross.Result result, Context* context, string doing)
    {
        if (result != Silk.NET.SPIRV.Cross.Result.Success)
            throw new InvalidOperationException($"Couldn't {doing}: {api.ContextGetLastErrorStringS(context)}");
    }
}
