/*
 * Renders MilkDrop presets with Metal. The constructor builds the shared pipelines, samplers,
 * seeded noise textures, a 1×1 black texture and one upload buffer per frame in flight. Draw
 * combines these with each preset's MilkDropVisual, its images and its runner. On each frame it
 * measures the audio and resets the slot's upload buffer once. It steps the preset only when the
 * runner says a step is due; a step swaps the image pair, warps the previous image into the
 * current one, draws the shape and wave batches, and rebuilds the blur chain. The composite onto
 * the target runs on every call, and every pass loads its target rather than clearing it, so later
 * passes draw over earlier ones.
 */
#nullable enable

using Lucent.Visualizer;
using Lucent.Visualizer.MilkDrop;
using SharpMetal.Metal;

namespace Lucent.Mac.Visuals;

/// <summary>
/// The MilkDrop runtime shared by every preset: the built-in pipelines, the noise textures, the samplers,
/// and the buffers the vertex stream is uploaded through.
/// </summary>
public sealed class MilkDropRenderer : IDisposable
{
    const int MaxImageSize = 2048;

    /// <summary>
    /// Each upload starts on a 256-byte boundary; Put rounds the used byte count up to this after
    /// every copy.
    /// </summary>
    const int UploadAlignment = 0x100;

    readonly MTLDevice _device;
    readonly MTLRenderPipelineState _classicWarp;
    readonly MTLRenderPipelineState _classicComposite;
    readonly MTLRenderPipelineState _blurAcross;
    readonly MTLRenderPipelineState _blurDown;
    readonly MTLRenderPipelineState[] _draw = new MTLRenderPipelineState[4];// index: (textured ? 2 : 0) + (additive ? 1 : 0)
    readonly MTLSamplerState[] _samplers;
    readonly MTLTexture[] _noise;
    readonly MTLTexture _black;
    /// <summary>
    /// One per frame slot; Draw indexes it with frameSlot, so that value must stay below the
    /// framesInFlight given to the constructor.
    /// </summary>
    readonly UploadBuffer[] _uploads;

    /// <summary>The libraries behind the pipelines above, released with them.</summary>
    readonly List<MTLLibrary> _libraries = new();

    /// <summary>
    /// Reused by every blur pass; Draw fills the first four floats with the level's texel size and
    /// its two range constants before each pair of passes.
    /// </summary>
    readonly float[] _blurValues = new float[8];

    /// <summary>
    /// Starts at -1 so the first Draw, with any non-negative frame number, updates the audio and
    /// resets the upload buffer.
    /// </summary>
    int _audioFrame = -1;

    public MilkDropRenderer(MTLDevice device, MetalShaderFiles files, int framesInFlight)
    {
        _device = device;
        // The warp and screen vertex functions are exposed because MilkDropVisual.Compile pairs
        // them with a preset's own warp and composite fragment shaders.
        WarpVertices = Assemble("VSWarp");
        ScreenVertices = Assemble("VSScreen");
        var drawVertices = Assemble("VSDraw");

        _classicWarp = MetalPipelines.Make(device, WarpVertices, Assemble("PSWarpClassic"), MTLPixelFormat.RGBA8Unorm, MetalBlend.None);
        _classicComposite = MetalPipelines.Make(device, ScreenVertices, Assemble("PSCompClassic"), MTLPixelFormat.RGBA16Float, MetalBlend.None);

        var draw = Assemble("PSDraw");
        var drawTextured = Assemble("PSDrawTextured");
        // The four draw pipelines share one vertex function and differ only in fragment shader and
        // blend; their order must match the index formula used in Draw.
        _draw[0] = MetalPipelines.Make(device, drawVertices, draw, MTLPixelFormat.RGBA8Unorm, MetalBlend.Alpha);
        _draw[1] = MetalPipelines.Make(device, drawVertices, draw, MTLPixelFormat.RGBA8Unorm, MetalBlend.AddAlpha);
        _draw[2] = MetalPipelines.Make(device, drawVertices, drawTextured, MTLPixelFormat.RGBA8Unorm, MetalBlend.Alpha);
        _draw[3] = MetalPipelines.Make(device, drawVertices, drawTextured, MTLPixelFormat.RGBA8Unorm, MetalBlend.AddAlpha);

        // The across pass writes RGBA16Float and the down pass RGBA8Unorm, matching the BlurWork
        // and Blurs images that MilkDropImages creates.
        _blurAcross = MetalPipelines.Make(device, ScreenVertices, Assemble("PSBlurAcross"), MTLPixelFormat.RGBA16Float, MetalBlend.None);
        _blurDown = MetalPipelines.Make(device, ScreenVertices, Assemble("PSBlurDown"), MTLPixelFormat.RGBA8Unorm, MetalBlend.None);

        // BindTextures binds these to sampler slots 0 to 3 in this order; the shape and blur
        // passes use index 1, linear with clamp-to-edge.
        _samplers =
        [
            Sampler(MTLSamplerMinMagFilter.Linear, MTLSamplerAddressMode.Repeat),
            Sampler(MTLSamplerMinMagFilter.Linear, MTLSamplerAddressMode.ClampToEdge),
            Sampler(MTLSamplerMinMagFilter.Nearest, MTLSamplerAddressMode.Repeat),
            Sampler(MTLSamplerMinMagFilter.Nearest, MTLSamplerAddressMode.ClampToEdge)
        ];

        // The noise textures the preset shaders sample.
        var random = new Random(1234);
        // One seeded Random feeds all six textures in turn, so each texture depends on those
        // generated before it and the set is the same on every construction; they land in fragment
        // texture slots 4 to 9.
        _noise =
        [
            Noise2D(256, 1, random),
            Noise2D(32, 1, random),
            Noise2D(256, 4, random),
            Noise2D(256, 8, random),
            Noise3D(32, 1, random),
            Noise3D(32, 4, random)
        ];

        // Bound in place of blur levels a preset doesn't have.
        _black = Texture(MTLTextureType.Type2D, 1, 1, [0, 0, 0, 255]);
        _uploads = [.. Enumerable.Range(0, framesInFlight).Select(_ => new UploadBuffer(device))];

        // Local function, usable above its declaration; it maps each engine entry point to its
        // Metal name and passes _libraries to LoadFunction so Dispose can release what was loaded.
        MTLFunction Assemble(string entryPoint) => MetalPipelines.LoadFunction(
            device,
            files.MilkDropEngine(entryPoint),
            MetalTranslation.MetalNames[entryPoint],
            _libraries);
    }

    public MilkAudio Audio { get; } = new();

    public MTLFunction WarpVertices { get; }
    public MTLFunction ScreenVertices { get; }

    public MTLDevice Device => _device;

    /// <summary>
    /// One frame of a MilkDrop preset into the target: the preset's equations step at their own
    /// rate, the last image is warped along the mesh, the shapes and waves are drawn over it, the
    /// blur levels are made from it, and the composite pass puts it on the target.
    /// </summary>
    public void Draw(MilkDropVisual milkDrop, MTLCommandBuffer commands, MTLTexture target, int width, int height,
        AudioAnalyzer analyzer, int frame, int frameSlot, double frameTime, float frameDelta, float quality, float autoCycleSeconds)
    {
        // The existing images are returned while the size matches; a new size rebuilds them, and
        // the first build also restarts the runner and sets StartTime.
        var images = milkDrop.ImagesFor(commands, width, height, frameTime);
        var runner = milkDrop.Runner;
        // The audio is measured once per frame, however many presets a transition draws.
        if (_audioFrame != frame)
        {
            _audioFrame = frame;
            Audio.Update(analyzer, frameDelta);
            // Reset runs only on a frame's first call, so a second preset drawn in the same frame
            // appends its uploads after the first's instead of overwriting data the GPU has yet to
            // read.
            _uploads[frameSlot].Reset();
        }

        double time = frameTime - milkDrop.StartTime;
        // A frame the preset's rate doesn't call for shows the image the last step made.
        if (runner.StepDue(time))
        {
            // The mesh follows the detail asked for, its rows in the picture's proportions.
            int meshWidth = Math.Clamp((int)Math.Round(48 * Math.Max(quality, 0.25f)), 8, 192);
            // Rows keep the window's proportions, floored at 6: 48 columns at 1920×1080 gives
            // 48*1080/1920 = 27 rows; Max(1, width) avoids dividing by zero.
            int meshHeight = Math.Max(6, meshWidth * height / Math.Max(1, width));
            // The third value is the fraction of the auto-cycle elapsed: 45 seconds with a
            // 30-second cycle gives 1.5 % 1 = 0.5.
            runner.Render(new MilkFrameInput(time, runner.StepDelta, time / autoCycleSeconds % 1, width, height, meshWidth, meshHeight), Audio);
            // Swapped before the warp so Current is the image this step writes and Previous is the
            // one the last step produced.
            images.Swap();

            // The warp: the last image pulled along the mesh into the new one.
            var warp = BeginPass(commands, images.Current.Texture);
            warp.SetViewport(Viewport(width, height));
            warp.SetRenderPipelineState(milkDrop.Warp ?? _classicWarp);
            // The constants take slot 0 in both stages, which is why the mesh goes to vertex
            // buffer slot 1.
            SetConstants(warp, runner.Constants);
            var (mesh, meshOffset) = _uploads[frameSlot].Put(runner.Mesh, runner.Mesh.Length);
            warp.SetVertexBuffer(mesh, meshOffset, 1);
            BindTextures(warp, images.Previous.Texture, images);
            // The vertex count is the mesh's float count divided by the floats per vertex.
            warp.DrawPrimitives(MTLPrimitiveType.Triangle, 0, (ulong)(runner.Mesh.Length / MilkPresetRunner.MeshFloatsPerVertex));
            warp.EndEncoding();

            // The shapes and waves, batch by batch, over the warped image.
            var geometry = runner.Geometry;
            if (geometry.VertexCount > 0)
            {
                var draw = BeginPass(commands, images.Current.Texture);
                draw.SetViewport(Viewport(width, height));
                var (vertices, offset) = _uploads[frameSlot].Put(geometry.Data, geometry.VertexCount * MilkGeometry.FloatsPerVertex);
                // All batches read from this single upload; each draw selects its range with
                // FirstVertex and VertexCount.
                draw.SetVertexBuffer(vertices, offset, 0);
                // Textured batches sample the last image with the linear clamp-to-edge sampler.
                draw.SetFragmentTexture(images.Previous.Texture, 0);
                draw.SetFragmentSamplerState(_samplers[1], 0);
                foreach (var batch in geometry.Batches)
                {
                    // A textured, additive batch, for example, uses index 2 + 1 = 3.
                    draw.SetRenderPipelineState(_draw[(batch.Textured ? 2 : 0) + (batch.Additive ? 1 : 0)]);
                    draw.DrawPrimitives(MTLPrimitiveType.Triangle, (ulong)batch.FirstVertex, (ulong)batch.VertexCount);
                }
                draw.EndEncoding();
            }

            // Each blur level is blurred across into its work image, then down into the level.
            for (int level = 0; level < images.Blurs.Length; level++)
            {
                // Level 0 reads constants 76 and 77, level 1 reads 78 and 79, and so on.
                var (center, reciprocal) = BlurRange(runner.Constants, level);
                _blurValues[0] = 1f / images.Blurs[level].Width;
                _blurValues[1] = 1f / images.Blurs[level].Height;
                _blurValues[2] = center;
                _blurValues[3] = reciprocal;
                // Level 0 blurs the new image and each later level blurs the level before, so the
                // levels must be built in this order.
                var source = level == 0 ? images.Current.Texture : images.Blurs[level - 1].Texture;
                // SetFragmentBytes copies the values when the pass is encoded, so _blurValues can
                // be rewritten for the next level.
                BlurPass(commands, images.BlurWork[level], source, _blurAcross);
                BlurPass(commands, images.Blurs[level], images.BlurWork[level].Texture, _blurDown);
            }
        }

        // The composite: the new image as it is shown.
        var composite = BeginPass(commands, target);
        composite.SetViewport(Viewport(width, height));
        composite.SetRenderPipelineState(milkDrop.Composite ?? _classicComposite);
        SetConstants(composite, runner.Constants);
        BindTextures(composite, images.Current.Texture, images);
        // This runs whether or not the preset stepped, so the target always receives the current
        // image.
        composite.DrawPrimitives(MTLPrimitiveType.Triangle, 0, 3);
        composite.EndEncoding();
    }

    /// <summary>
    /// The two per-frame constants that describe a blur level's range.
    /// </summary>
    static (float Center, float Reciprocal) BlurRange(float[] constants, int level)
    {
        var o = 76 + level * 2;
        return (constants[o], constants[o + 1]);
    }

    void BlurPass(MTLCommandBuffer commands, MilkDropImage destination, MTLTexture source, MTLRenderPipelineState pipeline)
    {
        var encoder = BeginPass(commands, destination.Texture);
        encoder.SetViewport(Viewport(destination.Width, destination.Height));
        encoder.SetRenderPipelineState(pipeline);
        unsafe
        {
            // The array is pinned only for the call; Metal copies the bytes before it returns.
            fixed (float* p = _blurValues)
            {
                encoder.SetFragmentBytes((nint)p, (ulong)(_blurValues.Length * sizeof(float)), 1);
            }
        }
        encoder.SetFragmentTexture(source, 0);
        // The blur shaders take their parameters and their sampler from slot 1.
        encoder.SetFragmentSamplerState(_samplers[1], 1);
        encoder.DrawPrimitives(MTLPrimitiveType.Triangle, 0, 3);
        encoder.EndEncoding();
    }

    /// <summary>
    /// Binds the image, the blur levels (black where there are fewer), the noise textures and the samplers.
    /// </summary>
    void BindTextures(MTLRenderCommandEncoder encoder, MTLTexture main, MilkDropImages images)
    {
        encoder.SetFragmentTexture(main, 0);
        // Exactly three blur slots are bound whatever the level count; with one level, slots 2 and
        // 3 get the black texture.
        for (int i = 0; i < 3; i++)
        {
            encoder.SetFragmentTexture(i < images.Blurs.Length ? images.Blurs[i].Texture : _black, 1ul + (ulong)i);
        }
        for (int i = 0; i < _noise.Length; i++)
        {
            encoder.SetFragmentTexture(_noise[i], 4ul + (ulong)i);
        }
        for (int i = 0; i < _samplers.Length; i++)
        {
            encoder.SetFragmentSamplerState(_samplers[i], (ulong)i);
        }
    }

    static unsafe void SetConstants(MTLRenderCommandEncoder encoder, float[] constants)
    {
        fixed (float* p = constants)
        {
            // The whole array goes to both stages, so its length sets the byte count: 100 floats
            // would be 400 bytes.
            encoder.SetVertexBytes((nint)p, (ulong)(constants.Length * sizeof(float)), 0);
            encoder.SetFragmentBytes((nint)p, (ulong)(constants.Length * sizeof(float)), 0);
        }
    }

    static MTLRenderCommandEncoder BeginPass(MTLCommandBuffer commands, MTLTexture target)
    {
        var pass = new MTLRenderPassDescriptor();
        var attachment = pass.ColorAttachments.Object(0);
        attachment.Texture = target;
        // Load keeps the target's existing contents, which the shape pass relies on to draw over
        // the warp.
        attachment.LoadAction = MTLLoadAction.Load;
        attachment.StoreAction = MTLStoreAction.Store;
        var encoder = commands.RenderCommandEncoder(pass);
        // The encoder already exists, so the descriptor can be released here.
        pass.Dispose();
        return encoder;
    }

    internal static void Clear(MTLCommandBuffer commands, MTLTexture target)
    {
        var pass = new MTLRenderPassDescriptor();
        var attachment = pass.ColorAttachments.Object(0);
        attachment.Texture = target;
        attachment.LoadAction = MTLLoadAction.Clear;
        attachment.StoreAction = MTLStoreAction.Store;
        // Called as each image is created, so its first contents are opaque black rather than
        // undefined memory.
        attachment.ClearColor = new MTLClearColor { red = 0, green = 0, blue = 0, alpha = 1 };
        commands.RenderCommandEncoder(pass).EndEncoding();
        pass.Dispose();
    }

    static MTLViewport Viewport(int width, int height) => new()
    {
        originX = 0,
        originY = 0,
        width = width,
        height = height,
        znear = 0,
        zfar = 1
    };

    MTLSamplerState Sampler(MTLSamplerMinMagFilter filter, MTLSamplerAddressMode address)
    {
        var descriptor = new MTLSamplerDescriptor
        {
            MinFilter = filter,
            MagFilter = filter,
            SAddressMode = address,
            TAddressMode = address,
            RAddressMode = address
        };
        var sampler = _device.NewSamplerState(descriptor);
        // The sampler has been created, so its descriptor can be released.
        descriptor.Dispose();
        return sampler;
    }

    /// <summary>Noise: <paramref name="random"/> on a grid of cells <paramref name="zoom"/> texels wide, smoothed.</summary>
    MTLTexture Noise2D(int size, int zoom, Random random)
    {
        // A 256 texture at zoom 4 has 64 cells per side; the grid holds four random bytes per
        // cell, one per channel.
        int cells = size / zoom;
        var grid = new byte[cells * cells * 4];
        random.NextBytes(grid);

        var texture = new byte[size * size * 4];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                for (int c = 0; c < 4; c++)
                {
                    // A 2D texel uses z = 0 with threeD off, so only one plane of the grid is
                    // read.
                    texture[(y * size + x) * 4 + c] = Smoothed(grid, cells, x, y, 0, zoom, c, threeD: false);
                }
            }
        }
        return Texture(MTLTextureType.Type2D, size, 1, texture);
    }

    MTLTexture Noise3D(int size, int zoom, Random random)
    {
        int cells = size / zoom;
        var grid = new byte[cells * cells * cells * 4];
        random.NextBytes(grid);

        // Four bytes per texel: a 32-wide cube is 32*32*32*4 = 131072 bytes.
        var texture = new byte[size * size * size * 4];
        for (int z = 0; z < size; z++)
        {
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    for (int c = 0; c < 4; c++)
                    {
                        texture[((z * size + y) * size + x) * 4 + c] = Smoothed(grid, cells, x, y, z, zoom, c, threeD: true);
                    }
                }
            }
        }
        // For a 3D texture the depth equals the side length.
        return Texture(MTLTextureType.Type3D, size, size, texture);
    }

    MTLTexture Texture(MTLTextureType type, int size, int depth, byte[] pixels)
    {
        var descriptor = new MTLTextureDescriptor
        {
            TextureType = type,
            PixelFormat = MTLPixelFormat.RGBA8Unorm,
            Width = (ulong)size,
            Height = (ulong)size,
            Depth = (ulong)depth,
            Usage = MTLTextureUsage.ShaderRead,
            StorageMode = MTLStorageMode.Managed
        };
        var texture = _device.NewTexture(descriptor);
        descriptor.Dispose();

        // Pinned so the address given to ReplaceRegion stays fixed while Metal reads it; the
        // finally block frees the pin even if the copy throws.
        var handle = System.Runtime.InteropServices.GCHandle.Alloc(pixels, System.Runtime.InteropServices.GCHandleType.Pinned);
        try
        {
            var region = new MTLRegion
            {
                origin = new MTLOrigin { x = 0, y = 0, z = 0 },
                size = new MTLSize { width = (ulong)size, height = (ulong)size, depth = (ulong)depth }
            };
            // Each row is size*4 bytes; a 3D texture also needs the byte size of one full slice,
            // and 2D passes 0.
            texture.ReplaceRegion(region, 0, 0, handle.AddrOfPinnedObject(), (ulong)(size * 4), (ulong)(type == MTLTextureType.Type3D ? size * size * 4 : 0));
        }
        finally
        {
            handle.Free();
        }
        return texture;
    }

    /// <summary>
    /// One texel of a smoothed noise texture: the random grid blended with a smoothstep curve,
    /// wrapping at the edges.
    /// </summary>
    static byte Smoothed(byte[] grid, int cells, int x, int y, int z, int zoom, int channel, bool threeD)
    {
        static float Ease(float t) => t * t * (3 - 2 * t);

        // At zoom 1 there is one cell per texel, so the grid value is returned unchanged.
        if (zoom == 1)
        {
            return grid[((threeD ? z * cells * cells : 0) + y * cells + x) * 4 + channel];
        }

        // Texel 6 at zoom 4 has offset 2/4 = 0.5, eased to 0.5*0.5*(3-1) = 0.5, an even blend of
        // cells 1 and 2.
        float tx = Ease(x % zoom / (float)zoom);
        float ty = Ease(y % zoom / (float)zoom);
        float tz = Ease(z % zoom / (float)zoom);

        int x0 = x / zoom;
        int y0 = y / zoom;
        int z0 = z / zoom;
        // Neighbours wrap: at size 256 and zoom 4, x = 255 gives x0 = 63 and x1 = 0, so opposite
        // edges blend and the noise tiles.
        int x1 = (x0 + 1) % cells;
        int y1 = (y0 + 1) % cells;

        float At(int gx, int gy, int gz) => grid[((threeD ? gz * cells * cells : 0) + gy * cells + gx) * 4 + channel];

        float Plane(int gz) =>
            (At(x0, y0, gz) * (1 - tx) + At(x1, y0, gz) * tx) * (1 - ty) +
            (At(x0, y1, gz) * (1 - tx) + At(x1, y1, gz) * tx) * ty;

        // Computed for 2D as well, but used only by the 3D blend.
        int z1 = (z0 + 1) % cells;
        float value = threeD ? Plane(z0) * (1 - tz) + Plane(z1) * tz : Plane(0);
        // Rounded to the nearest byte and clamped to the 0..255 range.
        return (byte)Math.Clamp((int)MathF.Round(value), 0, 255);
    }

    public void Dispose()
    {
        // Releases the per-slot buffers with any retired ones, then the textures, samplers and
        // pipelines, and the libraries last.
        foreach (var upload in _uploads)
        {
            upload.Dispose();
        }
        foreach (var noise in _noise)
        {
            noise.Dispose();
        }
        _black.Dispose();
        foreach (var sampler in _samplers)
        {
            sampler.Dispose();
        }
        foreach (var pipeline in _draw)
        {
            pipeline.Dispose();
        }
        _classicWarp.Dispose();
        _classicComposite.Dispose();
        _blurAcross.Dispose();
        _blurDown.Dispose();
        foreach (var library in _libraries)
        {
            library.Dispose();
        }
    }

    /// <summary>
    /// A vertex buffer per frame in flight, so the CPU can write one frame's vertices while the GPU
    /// is still reading another's.
    /// </summary>
    private sealed class UploadBuffer : IDisposable
    {
        readonly MTLDevice _device;
        /// <summary>
        /// Buffers replaced during the current frame, kept until this slot's next Reset because
        /// draws already encoded still point into them.
        /// </summary>
        readonly List<MTLBuffer> _retired = new();
        MTLBuffer _buffer;
        /// <summary>
        /// Bytes taken in _buffer; after every Put this is a multiple of UploadAlignment.
        /// </summary>
        ulong _used;

        public UploadBuffer(MTLDevice device)
        {
            _device = device;
            _buffer = device.NewBuffer(1024 * 1024, 0);// shared, so the CPU copy below is what the GPU reads
        }

        public void Reset()
        {
            // Runs when this slot starts a new frame: rewinds to the start and frees the buffers
            // retired during the slot's previous frame.
            _used = 0;
            foreach (var retired in _retired)
            {
                retired.Dispose();
            }
            _retired.Clear();
        }

        public (MTLBuffer Buffer, ulong Offset) Put(float[] data, int count)
        {
            ulong bytes = (ulong)count * sizeof(float);
            if (_used + bytes > _buffer.Length)
            {
                // The old one may still be in flight, so it outlives this frame
                ulong size = Math.Max(_buffer.Length * 2, bytes + UploadAlignment);
                _retired.Add(_buffer);
                _buffer = _device.NewBuffer(size, 0);
                _used = 0;
            }

            ulong offset = _used;
            // Marshal.Copy counts floats, not bytes.
            System.Runtime.InteropServices.Marshal.Copy(data, 0, _buffer.Contents + (nint)offset, count);
            // Rounds up to the alignment: offset 0 plus 100 bytes gives 256, and offset 256 plus
            // 300 bytes gives 768.
            _used = (offset + bytes + UploadAlignment - 1) / UploadAlignment * UploadAlignment;
            return (_buffer, offset);
        }

        public void Dispose()
        {
            // Reset frees the retired buffers before the current one is released.
            Reset();
            _buffer.Dispose();
        }
    }
}
