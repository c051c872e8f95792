#nullable enable

using Lucent.Visualizer;
using Lucent.Visualizer.MilkDrop;
using SharpMetal.Metal;

namespace Lucent.Mac.Visuals;

/// <summary>
/// One preset, compiled for the GPU: what is compiled once (the pipelines) and what changes with
/// the window size (the images).
/// </summary>
public sealed class MilkDropVisual : IDisposable
{
    readonly MTLDevice _device;
    readonly List<MTLLibrary> _libraries;

    MilkDropVisual(MTLDevice device, MilkPresetRunner runner, MTLRenderPipelineState? warp, MTLRenderPipelineState? composite, int blurLevels, IReadOnlyList<string> notes, List<MTLLibrary> libraries)
    {
        _device = device;
        Runner = runner;
        Warp = warp;
        Composite = composite;
        BlurLevels = blurLevels;
        Notes = notes;
        _libraries = libraries;
    }

    public MilkPresetRunner Runner { get; }

    /// <summary>The preset's warp shader, or null where the classic warp is used.</summary>
    public MTLRenderPipelineState? Warp { get; }

    /// <summary>The preset's composite shader, or null where the classic composite is used.</summary>
    public MTLRenderPipelineState? Composite { get; }

    /// <summary>How many progressively-smaller blurred copies the shaders sample.</summary>
    public int BlurLevels { get; }

    public IReadOnlyList<string> Notes { get; }

    public bool NotesLogged { get; set; }

    /// <summary>The render targets, at the window size they were made for.</summary>
    public MilkDropImages? Images { get; private set; }

    /// <summary>When the preset started.</summary>
    public double StartTime { get; private set; }

    public static MilkDropVisual Compile(MilkDropRenderer renderer, MetalShaderFiles files, PresetSource source)
    {
        // Parsing can throw; Compile doesn't catch that, so a preset that doesn't parse yields no
        // visual.
        var preset = MilkPreset.Parse(source.Code, source.Name);
        // Every runner shares the one static set of EEL globals.
        var runner = new MilkPresetRunner(preset, Globals);

        var notes = runner.Warnings.ToList();
        var libraries = new List<MTLLibrary>();
        string prelude = files.MilkDropPrelude();
        int blurLevels = 0;

        // Any failure here other than InvalidOperationException or FormatException escapes
        // Compile.
        MTLRenderPipelineState? CompileShader(bool wanted, string code, MilkShaderKind kind, string label)
        {
            if (!wanted)
            {
                return null;
            }
            try
            {
                var translated = MilkShaderTranslator.Translate(prelude, code, kind);
                string metal = files.MilkDropPreset(source, translated);
                // Libraries loaded for this preset are kept to be released with its visual.
                var function = MetalPipelines.LoadFunction(renderer.Device, metal, MetalTranslation.MetalNames[translated.EntryPoint], libraries);

                // Warp shaders use the warp mesh and write the 8-bit image; composite ones use a
                // full-screen pass and write half floats.
                var pipeline = kind == MilkShaderKind.Warp
                    ? MetalPipelines.Make(renderer.Device, renderer.WarpVertices, function, MTLPixelFormat.RGBA8Unorm, MetalBlend.None)
                    : MetalPipelines.Make(renderer.Device, renderer.ScreenVertices, function, MTLPixelFormat.RGBA16Float, MetalBlend.None);

                // The images need as many blur levels as the most demanding of the two shaders.
                blurLevels = Math.Max(blurLevels, translated.BlurLevels);
                if (translated.StandIns.Count > 0)
                {
                    notes.Add($"The {label} shader's textures {string.Join(", ", translated.StandIns)} aren't available, so it gets noise instead.");
                }
                return pipeline;
            }
            catch (Exception e) when (e is InvalidOperationException or FormatException)
            {
                // A null pipeline tells the caller to use the classic shader.
                notes.Add($"The {label} shader didn't compile, so MilkDrop 1's {label} is used instead. {FirstLines(e.Message)}");
                return null;
            }
        }

        // Warp compiles before composite, so notes keep that order.
        var warp = CompileShader(preset.HasWarpShader, preset.WarpShader, MilkShaderKind.Warp, "warp");
        var composite = CompileShader(preset.HasCompShader, preset.CompShader, MilkShaderKind.Composite, "composite");

        // Libraries go with the visual, which releases them on Dispose.
        return new MilkDropVisual(renderer.Device, runner, warp, composite, blurLevels, notes, libraries);
    }

    static string FirstLines(string message)
    {
        // Blank lines drop out and at most the first three lines are kept, so a note stays short.
        var lines = message.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return string.Join(" ", lines.Take(3));
    }

    /// <summary>The images are made for one window size; anything else re-creates them.</summary>
    public MilkDropImages ImagesFor(MTLCommandBuffer commands, int width, int height, double now)
    {
        var existing = Images;
        // A matching size reuses the images, keeping last frame's picture and the blur chain.
        if (existing is not null && existing.Width == width && existing.Height == height)
        {
            return existing;
        }

        // Only the first build restarts the preset; a resize keeps it running and keeps its start
        // time.
        if (Images is null)
        {
            // First build: the preset restarts and its clock starts here
            Runner.Restart();
            StartTime = now;
        }
        Images?.Dispose();
        // The new images are cleared through this command buffer, so it must run before they are
        // drawn into.
        return Images = new MilkDropImages(_device, commands, width, height, BlurLevels);
    }

    /// <summary>
    /// Next ImagesFor after this restarts the preset and its clock.
    /// </summary>
    public void ReleaseImages()
    {
        Images?.Dispose();
        Images = null;
    }

    public void Dispose()
    {
        ReleaseImages();
        Warp?.Dispose();
        Composite?.Dispose();
        foreach (var library in _libraries)
        {
            library.Dispose();
        }
    }

    static readonly EelGlobals Globals = new();
}

/// <summary>
/// A preset's two render targets and the blur chain derived from them.
/// </summary>
public sealed class MilkDropImages : IDisposable
{
    /// <summary>8 bits per channel.</summary>
    public const MTLPixelFormat MainFormat = MTLPixelFormat.RGBA8Unorm;

    /// <summary>The blur's intermediate target, in half floats.</summary>
    public const MTLPixelFormat BlurWorkFormat = MTLPixelFormat.RGBA16Float;

    int _current;

    public MilkDropImages(MTLDevice device, MTLCommandBuffer commands, int width, int height, int blurLevels)
    {
        Width = width;
        Height = height;

        // Two main images let one frame read the previous one while writing the next.
        Main = [new MilkDropImage(device, commands, width, height, MainFormat), new MilkDropImage(device, commands, width, height, MainFormat)];
        Blurs = new MilkDropImage[blurLevels];
        BlurWork = new MilkDropImage[blurLevels];
        for (int level = 0; level < blurLevels; level++)
        {
            // Each level is half the size of the one before
            int w = Math.Max(1, width >> (level + 1));
            int h = Math.Max(1, height >> (level + 1));
            Blurs[level] = new MilkDropImage(device, commands, w, h, MainFormat);
            BlurWork[level] = new MilkDropImage(device, commands, w, h, BlurWorkFormat);
        }
    }

    public int Width { get; }
    public int Height { get; }

    /// <summary>This frame's image, and last frame's; <see cref="Swap"/> exchanges the two.</summary>
    public MilkDropImage[] Main { get; }

    public MilkDropImage[] Blurs { get; }
    public MilkDropImage[] BlurWork { get; }

    /// <summary>This frame's render target.</summary>
    public MilkDropImage Current => Main[_current];

    /// <summary>Last frame's image.</summary>
    public MilkDropImage Previous => Main[1 - _current];

    public void Swap() => _current = 1 - _current;

    public void Dispose()
    {
        foreach (var image in Main.Concat(Blurs).Concat(BlurWork))
        {
            image.Dispose();
        }
    }
}

public sealed class MilkDropImage : IDisposable
{
    public MilkDropImage(MTLDevice device, MTLCommandBuffer commands, int width, int height, MTLPixelFormat format)
    {
        Width = width;
        Height = height;
        var descriptor = MTLTextureDescriptor.Texture2DDescriptor(format, (ulong)width, (ulong)height, false);
        descriptor.Usage = MTLTextureUsage.RenderTarget | MTLTextureUsage.ShaderRead;
        // Private storage is GPU-only, so the contents are set by the clear pass, not by a copy
        // from the CPU.
        descriptor.StorageMode = MTLStorageMode.Private;
        Texture = device.NewTexture(descriptor);
        MilkDropRenderer.Clear(commands, Texture);
    }

    public int Width { get; }
    public int Height { get; }
    public MTLTexture Texture { get; }

    public void Dispose() => Texture.Dispose();
}
