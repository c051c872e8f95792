using System.Runtime.InteropServices;
using SharpMetal.Foundation;
using SharpMetal.Metal;
using Lucent.Audio;
using Lucent.Mac.Interop;
using Lucent.Mac.Visualizer;
using Lucent.Visualizer;
using Lucent.Visualizer.Avs;
using Lucent.Visualizer.MilkDrop;
using SharpMetal.QuartzCore;

namespace Lucent.Mac.Visuals;

/// <summary>
/// Draws the visuals with Metal: the presets and their feedback, the transitions between
/// presets, the particles and the picture presented to the window or to an offscreen texture.
///
/// The presets are compiled on background threads while this is already drawing, and a preset
/// switches in only once it's compiled and only between frames. The visuals don't freeze while a
/// new preset compiles.
/// </summary>
public sealed class VisualEngine : IDisposable
{
    /// <summary>The format the feedback and transition pictures are drawn in.</summary>
    internal const MTLPixelFormat FeedbackFormat = MTLPixelFormat.RGBA16Float;

    /// <summary>
    /// The constants shared with every preset, as 48 floats (192 bytes).
    /// </summary>
    private readonly float[] _constants = new float[ConstantCount];

    private const int ConstantCount = 48;

    private const int ParticleStride = 64; // bytes, one particle
    private const int MaxParticleCount = 4194304;
    private const int ParticleGroupSize = 256;

    private const double MaxRenderScale = 4;
    private const double MinRenderScale = 0.25;
    private const int MaxTextureSize = 16384;

    private readonly MTLDevice _device;
    private readonly MTLCommandQueue _queue;
    private readonly AudioAnalyzer _analyzer;
    private readonly MetalShaderFiles _files;
    private readonly PresetSlot[] _slots;
    private readonly MilkDropRenderer? _milkDrop;
    private readonly string? _milkDropProblem;

    // The engine's own shaders.
    private MTLFunction _vertexFunction;
    private MTLFunction _spriteFunction;
    private MTLFunction _presentFunction;
    private readonly Dictionary<MTLPixelFormat, MTLRenderPipelineState> _presentPipelines = new();
    private MTLRenderPipelineState _blendPipeline;
    private MTLRenderPipelineState _downsamplePipeline;
    private MTLSamplerState _sampler;
    private readonly MTLTexture[] _audioTextures = new MTLTexture[FramesInFlight];

    private const int FramesInFlight = 3;
    private readonly nint[] _inFlight = new nint[FramesInFlight];

    // The drawing targets: two feedback pictures (the current one and the previous one swap
    // roles every frame), the two pictures the visuals of a running transition are drawn into,
    // the buffer a supersampled picture is brought down to the window's size in, and the layer
    // the particles are drawn into before being put over the picture.
    private readonly RenderTarget?[] _feedback = new RenderTarget?[2];
    private readonly RenderTarget?[] _transitionTargets = new RenderTarget?[2];
    private RenderTarget? _windowTarget;
    private RenderTarget? _particleLayer;
    private int _current;

    /// <summary>
    /// The libraries the engine's own functions came from, kept until the engine is disposed.
    /// </summary>
    private readonly List<MTLLibrary> _engineLibraries = new();

    private volatile bool _stopCompiling;

    private readonly List<Thread> _compileThreads = new();
    private volatile int _requestedPreset;

    // The wanted number of pixels to draw, and how many compiling threads are still running.
    private volatile int _targetPixels;
    private int _compilersRunning;

    private int _frame;
    private int _frameSlot;
    private double _frameTime;
    private float _frameDelta;

    // Set from other threads and read every frame.
    private volatile bool _autoCycle = true;
    private volatile float _quality = 1f;
    private volatile float _bloomStrength = 1f;
    private volatile float _transitionSeconds = 3f;
    private volatile float _autoCycleSeconds = 25f;
    private volatile bool _morphsOnly;
    private volatile int[]? _autoCycleChoices;

    /// <summary>
    /// The display the window is on. Guarded by the display lock.
    /// </summary>
    private DisplayInfo _display = DisplayInfo.Standard;
    private readonly object _displayLock = new();
    private int _frameCount;

    private volatile bool _autoResolutionOn;
    private readonly AutoResolution _autoResolution = new();

    private readonly Random _random = new();

    private int _activePreset = -1;
    private int _fromPreset = -1;
    private double _transitionStart;
    private double _transitionLength = 3;
    private double _lastSwitch;
    private double? _landing;
    private BeatMap? _landingSong;
    private bool _landingOnDrop;
    private int _transitionStyle;

    private int _windowWidth;
    private int _windowHeight;
    private int _renderWidth;
    private int _renderHeight;

    // Follows what the song is doing.
    private readonly SongFollower _songFollower = new();

    private static readonly int[] AllTransitionStyles = [0, 1, 2, 3, 4, 4, 5, 5, 6, 6, 7, 7];
    private static readonly int[] MorphTransitionStyles = [4, 5, 6, 7];

    public VisualEngine(MTLDevice device, AudioAnalyzer analyzer, MetalShaderFiles files, MTLPixelFormat outputFormat,
        IReadOnlyList<PresetSource>? presets = null)
    {
        _device = device;
        _analyzer = analyzer;
        _files = files;
        _queue = device.NewCommandQueue();
        _slots = (presets ?? files.LoadPresets()).Select(source => new PresetSlot(source)).ToArray();
        Presets = _slots.Select(slot => slot.Source).ToList();
        PresetNames = Presets.Select(preset => preset.Name).ToList();
        CreateResources();
        CompileEngineShaders();
        PresentPipelineFor(outputFormat);

        if (_slots.Any(slot => slot.Source.IsMilkDrop))
        {
            try
            {
                using var pool = AutoreleasePool.Begin();
                _milkDrop = new MilkDropRenderer(device, files, FramesInFlight);
            }
            catch (Exception ex)
            {
                _milkDropProblem = ex.Message;
                ErrorLog.Write("MilkDrop presets", ex);
            }
        }
    }

    public event Action<string>? PresetFailed;
    public event Action<int>? PresetChanged;

    public IReadOnlyList<PresetSource> Presets { get; }

    public IReadOnlyList<string> PresetNames { get; }

    public MTLDevice Device => _device;

    public MTLCommandQueue Queue => _queue;

    public int PresetIndex
    {
        get => _requestedPreset;
        set => _requestedPreset = value;
    }

    public bool HdrActive { get; private set; }

    public int ActivePreset => _activePreset;

    public bool AutoCycle
    {
        get => _autoCycle;
        set => _autoCycle = value;
    }

    public int TargetPixels
    {
        get => _targetPixels;
        set => _targetPixels = Math.Max(0, value);
    }

    public bool AutoResolution
    {
        get => _autoResolutionOn;
        set => _autoResolutionOn = value;
    }

    public float Quality
    {
        get => _quality;
        set => _quality = Math.Clamp(value, 0f, 3f);
    }

    public float BloomStrength
    {
        get => _bloomStrength;
        set => _bloomStrength = Math.Clamp(value, 0f, 3f);
    }

    public float TransitionSeconds
    {
        get => _transitionSeconds;
        set => _transitionSeconds = Math.Clamp(value, 0.25f, 30f);
    }

    public float AutoCycleSeconds
    {
        get => _autoCycleSeconds;
        set => _autoCycleSeconds = Math.Clamp(value, 5f, 3600f);
    }

    public bool MorphTransitionsOnly
    {
        get => _morphsOnly;
        set => _morphsOnly = value;
    }

    public IReadOnlyCollection<int>? AutoCycleChoices
    {
        get => _autoCycleChoices;
        set => _autoCycleChoices = value?.ToArray();
    }

    public DisplayInfo Display
    {
        get
        {
            lock (_displayLock)
                return _display;
        }
        set
        {
            lock (_displayLock)
                _display = value;
        }
    }

    public int RenderWidth => _renderWidth;

    public int RenderHeight => _renderHeight;

    /// <summary>
    /// The song's beat map and position, when they're known.
    /// </summary>
    public SongClock? SongClock { get; set; }

    /// <summary>
    /// The pointer movement the visuals react to.
    /// </summary>
    public PointerStir? Pointer { get; set; }

    public bool IsReady(int index) => Volatile.Read(ref _slots[index].State) == PresetSlot.Ready;

    public bool HasFailed(int index) => Volatile.Read(ref _slots[index].State) == PresetSlot.Failed;

    public bool CompilingFinished =>
        _slots.All(slot => Volatile.Read(ref slot.State) is PresetSlot.Ready or PresetSlot.Failed);

    /// <summary>
    /// Offline, the pictures are written to a texture instead of drawn into the window, and the
    /// song's position comes from the caller instead of the song clock.
    /// </summary>
    private bool _offscreen;
    private MTLTexture? _offscreenOutput;
    private BeatMap? _offscreenBeats;

    private double _offscreenPosition;

    private void CreateResources()
    {
        for (var i = 0; i < FramesInFlight; i++)
        {
            var descriptor = MTLTextureDescriptor.Texture2DDescriptor(MTLPixelFormat.R32Float, AudioAnalyzer.TextureWidth, 2, false);
            descriptor.Usage = MTLTextureUsage.ShaderRead;
            descriptor.StorageMode = MTLStorageMode.Shared;
            _audioTextures[i] = _device.NewTexture(descriptor);
        }

        var sampler = new MTLSamplerDescriptor
        {
            MinFilter = MTLSamplerMinMagFilter.Linear,
            MagFilter = MTLSamplerMinMagFilter.Linear,
            SAddressMode = MTLSamplerAddressMode.ClampToEdge,
            TAddressMode = MTLSamplerAddressMode.ClampToEdge,
            RAddressMode = MTLSamplerAddressMode.ClampToEdge
        };
        _sampler = _device.NewSamplerState(sampler);
        sampler.Dispose();
    }

    private void CompileEngineShaders()
    {
        using var pool = AutoreleasePool.Begin();
        _vertexFunction = LoadFunction(_files.Engine("VSMain"), "engine_vertex", _engineLibraries);
        _spriteFunction = LoadFunction(_files.Engine("PSSprite"), "sprite_fragment", _engineLibraries);
        _presentFunction = LoadFunction(_files.Engine("PSPresent"), "engine_present", _engineLibraries);
        _blendPipeline = MakePipeline(_vertexFunction,
            LoadFunction(_files.Engine("PSBlend"), "engine_blend", _engineLibraries), FeedbackFormat, additive: false);
        _downsamplePipeline = MakePipeline(_vertexFunction,
            LoadFunction(_files.Engine("PSDownsample"), "engine_downsample", _engineLibraries), FeedbackFormat, additive: false);
    }

    /// <summary>The pipeline that presents the picture into an output of the given format, made once per format.</summary>
    private MTLRenderPipelineState PresentPipelineFor(MTLPixelFormat format)
    {
        if (!_presentPipelines.TryGetValue(format, out var pipeline))
        {
            using var pool = AutoreleasePool.Begin();
            pipeline = MakePipeline(_vertexFunction, _presentFunction, format, additive: false);
            _presentPipelines[format] = pipeline;
        }

        return pipeline;
    }

    private MTLFunction LoadFunction(string source, string name, List<MTLLibrary> libraries)
        => MetalPipelines.LoadFunction(_device, source, name, libraries);

    private MTLRenderPipelineState MakePipeline(MTLFunction vertex, MTLFunction fragment, MTLPixelFormat format, bool additive)
        => MetalPipelines.Make(_device, vertex, fragment, format, additive ? MetalBlend.Add : MetalBlend.None);

    private static string Describe(NSError error, string fallback) => MetalPipelines.Describe(error, fallback);

    /// <summary>Starts the background threads that compile the presets, the wanted one and its neighbours first.</summary>
    public void StartCompiling()
    {
        _stopCompiling = false;
        // Half the cores, between 1 and 4 threads. Eight cores give 4 threads, and two cores give
        // 1.
        var count = Math.Clamp(Environment.ProcessorCount / 2, 1, 4);
        _compilersRunning = count;
        for (var i = 0; i < count; i++)
        {
            var thread = new Thread(CompileLoop)
            {
                IsBackground = true,
                Name = "Visual compiler",
                Priority = ThreadPriority.BelowNormal
            };
            _compileThreads.Add(thread);
            thread.Start();
        }
    }

    private void CompileLoop()
    {
        while (!_stopCompiling)
        {
            var index = ClaimNextPreset();
            if (index < 0)
                break;
            CompilePreset(_slots[index]);
        }

        // Only the last thread to leave removes unused translations, and not when compiling was
        // stopped, since then some presets may never have been compiled.
        if (Interlocked.Decrement(ref _compilersRunning) == 0 && !_stopCompiling)
            _files.RemoveUnusedTranslations();
    }

    /// <summary>Compiles one preset, marking it ready or failed. Returns the problem, or null when it compiled.</summary>
    private string? CompilePreset(PresetSlot slot)
    {
        try
        {
            using var pool = AutoreleasePool.Begin();
            if (slot.Source.IsMilkDrop)
            {
                var renderer = _milkDrop ?? throw new InvalidOperationException("MilkDrop presets can't be drawn: " + _milkDropProblem);
                slot.MilkDrop = MilkDropVisual.Compile(renderer, _files, slot.Source);
                Volatile.Write(ref slot.State, PresetSlot.Ready);
                return null;
            }

            if (slot.Source.IsAvs)
            {
                slot.Avs = AvsVisual.Load(slot.Source);
                var display = LoadFunction(_files.AvsDisplay(), "preset_fragment", slot.Libraries);
                slot.Pipeline = MakePipeline(_vertexFunction, display, FeedbackFormat, additive: false);
                Volatile.Write(ref slot.State, PresetSlot.Ready);
                return null;
            }

            var fragment = LoadFunction(_files.Preset(slot.Source, "PSMain"), "preset_fragment", slot.Libraries);
            slot.Pipeline = MakePipeline(_vertexFunction, fragment, FeedbackFormat, additive: false);
            if (slot.Source.IsParticles)
            {
                var simulate = LoadFunction(_files.Preset(slot.Source, "CSMain"), "particles_simulate", slot.Libraries);
                var error = new NSError(IntPtr.Zero);
                var simulation = _device.NewComputePipelineState(simulate, ref error);
                if (simulation.NativePtr == IntPtr.Zero)
                    throw new InvalidOperationException(Describe(error, "The particle simulation couldn't be made."));
                slot.Simulation = simulation;

                var vertex = LoadFunction(_files.Preset(slot.Source, "VSParticle"), "particles_vertex", slot.Libraries);
                slot.SpritePipeline = MakePipeline(vertex, _spriteFunction, FeedbackFormat, additive: true);
            }

            Volatile.Write(ref slot.State, PresetSlot.Ready);
            return null;
        }
        catch (Exception ex)
        {
            Volatile.Write(ref slot.State, PresetSlot.Failed);
            if (slot.Source.IsCommunityPreset)
                ErrorLog.Write($"{KindOf(slot.Source)} {Path.GetFileName(slot.Source.FilePath)} was skipped", ex.Message);
            var problem = $"{slot.Source.Name}: {ex.Message}";
            PresetFailed?.Invoke(problem);
            return problem;
        }
    }

    /// <summary>The wanted preset and its neighbours are claimed first, then the rest in order.</summary>
    private int ClaimNextPreset()
    {
        var count = _slots.Length;
        if (count == 0)
            return -1;

        // The request can be set to any value from outside, so it's clamped before it's used as an
        // index.
        var wanted = Math.Clamp(_requestedPreset, 0, count - 1);
        foreach (var offset in new[] { 0, 1, -1 })
        {
            // Adding count before the modulo keeps the index non-negative when the offset is -1
            // and wanted is 0. With 10 presets that gives (0 - 1 + 10) % 10 = 9, the last preset
            // as the left neighbour.
            var index = (wanted + offset + count) % count;
            if (TryClaim(index))
                return index;
        }

        for (var i = 0; i < count; i++)
        {
            if (TryClaim(i))
                return i;
        }

        return -1;
    }

    /// <summary>
    /// Only a Pending slot can be claimed. A slot that is Compiling, Ready or Failed is left alone,
    /// so two compiling threads never take the same preset.
    /// </summary>
    private bool TryClaim(int index)
        => Interlocked.CompareExchange(ref _slots[index].State, PresetSlot.Compiling, PresetSlot.Pending) == PresetSlot.Pending;

    /// <summary>
    /// Encodes one frame into the output and returns its command buffer. The buffer is retained
    /// until its frame slot comes round again, when it's waited for before being reused.
    /// </summary>
    public MTLCommandBuffer EncodeFrame(MTLTexture output, double now, float deltaTime)
    {
        // The frame slot cycles through 0, 1, 2. Waiting on the buffer that last used this slot
        // keeps the audio texture and the AVS pictures of that slot from being overwritten while
        // the GPU may still read them.
        var slot = _frame % FramesInFlight;
        if (_inFlight[slot] != 0)
        {
            var prior = new MTLCommandBuffer(_inFlight[slot]);
            prior.WaitUntilCompleted();
            ObjC.Release(_inFlight[slot]);
            _inFlight[slot] = 0;
        }

        var commands = _queue.CommandBuffer();
        // The command buffer is retained here so it stays alive until its slot comes round again
        // or the engine is disposed. Each retain is paired with the Release above or the one in
        // Dispose.
        _inFlight[slot] = ObjC.Send(commands.NativePtr, "retain");

        _frame++;
        _frameSlot = slot;
        _frameTime = now;
        _frameDelta = deltaTime;

        // A window that's been resized needs its drawing targets made again.
        var windowWidth = (int)output.Width;
        var windowHeight = (int)output.Height;
        HdrActive = output.PixelFormat == MTLPixelFormat.RGBA16Float;
        if (windowWidth != _windowWidth || windowHeight != _windowHeight)
        {
            _windowWidth = windowWidth;
            _windowHeight = windowHeight;
            // Setting the render size to zero makes the comparison below always differ, so the
            // targets are made again, including the window-sized downsample buffer.
            _renderWidth = 0; // the feedback pictures will be made again on this window
            _renderHeight = 0;
        }

        var (renderWidth, renderHeight) = RenderSizeFor(windowWidth, windowHeight);
        if (renderWidth != _renderWidth || renderHeight != _renderHeight)
            ResizeRenderTargets(commands, renderWidth, renderHeight);

        if (!_offscreen)
            _analyzer.Update(deltaTime);
        FollowSong(deltaTime);
        var progress = UpdatePresetChoice(now);
        // Until some preset is ready, the output is only cleared to black, and the feedback
        // pictures don't swap.
        if (_activePreset < 0)
        {
            EndPass(BeginPass(commands, output, clear: true));
            return commands;
        }

        var audio = _audioTextures[slot];
        // The analyzer's array is pinned only while ReplaceRegion copies it. The row stride is 256
        // floats of 4 bytes, which is 1024 bytes per row.
        var pinned = GCHandle.Alloc(_analyzer.TextureData, GCHandleType.Pinned);
        try
        {
            var region = default(MTLRegion);
            region.origin = default;
            region.size = new MTLSize { width = AudioAnalyzer.TextureWidth, height = 2, depth = 1 };
            audio.ReplaceRegion(region, 0, pinned.AddrOfPinnedObject(), AudioAnalyzer.TextureWidth * 4u);
        }
        finally
        {
            pinned.Free();
        }

        // The render size is only larger than the window when the render scale is above 1. That is
        // the same condition under which the window target is made.
        var supersampled = _renderWidth > _windowWidth;
        _constants[0] = _renderWidth;
        _constants[1] = _renderHeight;
        _constants[2] = (float)now;
        _constants[3] = deltaTime;
        _constants[4] = _analyzer.Bass;
        _constants[5] = _analyzer.Mid;
        _constants[6] = _analyzer.Treble;
        _constants[7] = _analyzer.Beat;
        _constants[8] = _analyzer.Level;
        _constants[9] = _analyzer.BeatCount;
        // The aspect ratio. A render of 1920 by 1080 gives about 1.778.
        _constants[10] = (float)_renderWidth / _renderHeight;
        _constants[11] = _quality;
        _constants[12] = progress;
        _constants[13] = _transitionStyle;

        var moment = _songFollower.Moment;
        var (chorus, verse) = SongLook.Of(_songFollower);
        // The bloom is raised in a chorus and in a verse. With chorus 1 and verse 0, a strength of
        // 1 becomes 1.6.
        _constants[14] = _bloomStrength * (1f + 0.6f * chorus + 1f * verse);
        // How much larger than the window the picture is drawn.
        _constants[15] = (float)_renderWidth / _windowWidth;

        // Whether the output is HDR, and the display's SDR white and peak relative to 80 nits.
        var screen = Display;
        _constants[16] = HdrActive ? 1f : 0f;
        // Display levels are sent relative to 80 nits. An SDR white of 200 nits gives 2.5, and a
        // peak of 1000 nits gives 12.5.
        _constants[17] = screen.SdrWhiteNits / 80f;
        _constants[18] = screen.PeakNits / 80f;
        // The count goes up on every frame that reaches this point. Frames with no active preset
        // don't count.
        _constants[19] = _frameCount++;

        // These two looks are faded with the transition, so they don't switch at once when the
        // preset changes.
        _constants[23] = LookAmount(source => AvsVisual.ShownPlain(source), progress);
        _constants[24] = LookAmount(source => MilkDropLook.BringsIntoLight(source), progress);

        // How far through the beat and the bar, and how intense the song is.
        _constants[25] = moment.BeatPhase;
        _constants[26] = moment.BarPhase;
        _constants[27] = moment.Intensity;
        _constants[28] = chorus;
        _constants[29] = verse;
        // How far through the current section.
        _constants[30] = moment.SectionPhase;
        // How the song is being followed: from its beat map, live, or not at all.
        _constants[31] = _songFollower.Mapped ? 1f : _songFollower.Live ? 0.5f : 0f;
        _constants[44] = _analyzer.BeatGlide;
        _constants[45] = _analyzer.BeatSwell;

        // The pointer.
        var stir = Pointer;
        // With no pointer, the pointer constants keep whatever values they were last given.
        if (stir != null)
        {
            stir.Update((float)_renderWidth / _renderHeight);
            _constants[32] = stir.X;
            _constants[33] = stir.Y;
            _constants[34] = stir.VelocityX;
            _constants[35] = stir.VelocityY;
            _constants[37] = stir.Grab;
            _constants[38] = stir.BallX;
            _constants[39] = stir.BallY;
            _constants[40] = stir.BallFromX;
            _constants[41] = stir.BallFromY;
            _constants[42] = stir.BallHeld;
            _constants[43] = stir.BallAge;
        }

        // The feedback pictures always exist once a frame gets here, because the render size check
        // above made them this frame or earlier.
        var current = _feedback[_current]!;
        var previous = _feedback[1 - _current]!;

        if (_fromPreset < 0)
            DrawPreset(commands, audio, current, previous, _activePreset);
        else
        {
            // Both visuals are drawn into their own targets from the same previous frame, then
            // blended into the current one.
            DrawPreset(commands, audio, _transitionTargets[0]!, previous, _fromPreset);
            DrawPreset(commands, audio, _transitionTargets[1]!, previous, _activePreset);
            DrawPass(commands, audio, current.Texture, _renderWidth, _renderHeight, _blendPipeline,
                _transitionTargets[0]!.Texture, _transitionTargets[1]!.Texture);
        }

        // A supersampled picture is brought down to the window's size before it's presented.
        var carried = current;
        if (supersampled)
        {
            DrawPass(commands, audio, _windowTarget!.Texture, _windowWidth, _windowHeight, _downsamplePipeline, current.Texture);
            carried = _windowTarget;
        }

        DrawPass(commands, audio, output, _windowWidth, _windowHeight, PresentPipelineFor(output.PixelFormat), carried.Texture);

        // The picture drawn this frame becomes the previous one for the next frame.
        _current = 1 - _current;
        return commands;
    }

    /// <summary>Draws one preset from the previous frame into the destination.</summary>
    private void DrawPreset(MTLCommandBuffer commands, MTLTexture audio, RenderTarget destination, RenderTarget source, int presetIndex)
    {
        var slot = _slots[presetIndex];
        // A MilkDrop preset draws straight into the destination. It doesn't use the preset
        // pipeline or the previous frame's picture.
        if (slot.MilkDrop is { } milkDrop && _milkDrop != null)
        {
            DrawMilkDrop(commands, destination, presetIndex, milkDrop);
            return;
        }

        if (slot.Avs is { } avs)
        {
            DrawAvs(commands, audio, destination, source, presetIndex, avs);
            return;
        }

        MTLTexture? particleLayer = null;
        if (slot.Simulation is { } simulation)
        {
            RunParticles(commands, audio, slot, simulation, source);
            particleLayer = _particleLayer!.Texture;

        }

        DrawPass(commands, audio, destination.Texture, _renderWidth, _renderHeight, slot.Pipeline, source.Texture, null, particleLayer);
    }

    /// <summary>Draws a MilkDrop preset straight into the destination.</summary>
    private void DrawMilkDrop(MTLCommandBuffer commands, RenderTarget destination, int presetIndex, MilkDropVisual milkDrop)
    {
        var slot = _slots[presetIndex];
        if (!milkDrop.NotesLogged)
        {
            milkDrop.NotesLogged = true;
            if (milkDrop.Notes.Count > 0)
                ErrorLog.Write($"MilkDrop preset {Path.GetFileName(slot.Source.FilePath)}", string.Join(Environment.NewLine, milkDrop.Notes));
        }

        // The check comes after the notes are logged, so a failed preset still gets its notes
        // written once.
        if (HasFailed(presetIndex))
            return;

        try
        {
            _milkDrop!.Draw(milkDrop, commands, destination.Texture, _renderWidth, _renderHeight, _analyzer, _frame, _frameSlot, _frameTime, _frameDelta, _quality, _autoCycleSeconds);
        }
        catch (Exception ex)
        {
            StopCommunityPreset(presetIndex, ex);
        }
    }

    /// <summary>
    /// The AVS preset's pixels are drawn on the CPU, copied into a texture and handed to the
    /// preset's fragment shader. A failed preset clears the destination instead.
    /// </summary>
    private void DrawAvs(MTLCommandBuffer commands, MTLTexture audio, RenderTarget destination, RenderTarget source,
        int presetIndex, AvsVisual avs)
    {
        var slot = _slots[presetIndex];
        if (!avs.NotesLogged)
        {
            avs.NotesLogged = true;
            if (avs.Notes.Count > 0)
                ErrorLog.Write($"AVS preset {Path.GetFileName(slot.Source.FilePath)}", string.Join(Environment.NewLine, avs.Notes));
        }

        MTLTexture? avsPicture = null;
        // A preset that failed before, or that throws here, gets a cleared destination, so a
        // transition never blends in a stale picture.
        if (!HasFailed(presetIndex))
        {
            try
            {
                var pixels = avs.Draw(_analyzer, _frame, _renderWidth, _renderHeight, _frameTime,
                    _quality, AvsVisual.ModernLook);
                // The picture is chosen by frame slot, so the CPU never writes into a texture that
                // a frame still in flight may be reading.
                avsPicture = slot.AvsPicture(_device, _frameSlot, avs.Runner.Width, avs.Runner.Height);
                var pinned = GCHandle.Alloc(pixels, GCHandleType.Pinned);
                try
                {
                    var region = default(MTLRegion);
                    region.origin = default;
                    region.size = new MTLSize
                    {
                        width = (uint)avs.Runner.Width,
                        height = (uint)avs.Runner.Height,
                        depth = 1
                    };

                    avsPicture.Value.ReplaceRegion(region, 0, pinned.AddrOfPinnedObject(),
                        (uint)avs.Runner.Width * 4);
                }
                finally
                {
                    pinned.Free();
                }
            }
            catch (Exception ex)
            {
                avsPicture = null;
                StopCommunityPreset(presetIndex, ex);
            }
        }

        if (avsPicture == null)
        {
            EndPass(BeginPass(commands, destination.Texture, clear: true));
            return;
        }

        DrawPass(commands, audio, destination.Texture, _renderWidth, _renderHeight,
            slot.Pipeline, source.Texture, null, avsPicture);
    }

    /// <summary>The community preset's kind as far as the failure message goes, since AVS files and MilkDrop presets are the two a viewer can bring in.</summary>
    private static string KindOf(PresetSource source) => source.IsAvs ? "AVS preset" : "MilkDrop preset";

    /// <summary>
    /// A preset that threw while it was being drawn is no longer drawn: it's marked failed, the
    /// failure is logged and reported, and if it was the wanted preset the next usable one is
    /// asked for instead.
    /// </summary>
    private void StopCommunityPreset(int presetIndex, Exception ex)
    {
        var slot = _slots[presetIndex];
        Volatile.Write(ref slot.State, PresetSlot.Failed);
        ErrorLog.Write($"{KindOf(slot.Source)} {Path.GetFileName(slot.Source.FilePath)} stopped", ex);
        PresetFailed?.Invoke($"{slot.Source.Name}: {ex.Message}");
        var next = NextUsable(presetIndex);
        // The request only moves on when the failed preset was the one asked for, and when there's
        // another preset that hasn't failed.
        if (_requestedPreset == presetIndex && next >= 0)
        {
            _requestedPreset = next;
            PresetChanged?.Invoke(next);
        }
    }

    /// <summary>How much a look applies, blended between the outgoing and the incoming preset
    /// by the transition's progress.</summary>
    private float LookAmount(Func<PresetSource, bool> shows, float progress)
    {
        // This needs an active preset. It's only called after EncodeFrame has checked that one
        // exists.
        var incoming = shows(_slots[_activePreset].Source) ? 1f : 0f;
        if (_fromPreset < 0)
            return incoming;

        var outgoing = shows(_slots[_fromPreset].Source) ? 1f : 0f;
        // The look is blended linearly. Going from 1 to 0 at progress 0.25 gives 0.75.
        return outgoing + (incoming - outgoing) * progress;
    }

    /// <summary>
    /// Steps the particle simulation, clears the particle layer and draws the particles into it.
    /// The layer is then handed to the preset's fragment shader, which puts it over the picture.
    /// </summary>
    private void RunParticles(MTLCommandBuffer commands, MTLTexture audio, PresetSlot slot,
        MTLComputePipelineState simulation, RenderTarget previous)
    {
        var particleCount = ParticleCountFor(slot.Source);
        // The buffer is made again when the quality changes the count. A fresh buffer is flagged,
        // so the simulation sets it up on the first step.
        if (!slot.Particles.HasValue || slot.ParticleCount != particleCount)
        {
            slot.ReleaseParticles();

            // Private: only ever read and written by the shaders.
            slot.Particles = _device.NewBuffer((ulong) particleCount * ParticleStride,
                MTLResourceOptions.ResourceStorageModePrivate);
            slot.ParticleCount = particleCount;
            slot.ParticlesFresh = true;
        }

        var particles = slot.Particles.Value;

        _constants[20] = particleCount;
        _constants[21] = slot.ParticlesFresh ? 1f : 0f;
        // The ratio of the preset's normal count to the drawn count. A normal count of 10000 at
        // quality 2 gives 20224 particles, and 10000 / 20224 is about 0.49.
        _constants[22] = (float)slot.Source.NormalParticleCount / particleCount;
        _constants[36] = Pointer?.Strength ?? 0f;
        // The fresh flag has already been copied into the constants, so it's cleared now and only
        // the first step sees it.
        slot.ParticlesFresh = false;

        var compute = commands.ComputeCommandEncoder();
        compute.SetComputePipelineState(simulation);
        SetConstants(compute);
        compute.SetBuffer(particles, 0, 2);
        compute.SetTexture(previous.Texture, 0);
        compute.SetTexture(audio, 1);
        compute.SetSamplerState(_sampler, 0);

        // The count is a multiple of 256, so this division is exact and every particle gets a
        // thread.
        var groups = new MTLSize { width = (uint)(particleCount / ParticleGroupSize), height = 1, depth = 1 };
        var perGroup = new MTLSize { width = ParticleGroupSize, height = 1, depth = 1 };
        compute.DispatchThreadgroups(groups, perGroup);
        compute.EndEncoding();

        var layer = _particleLayer!;
        // The particle layer is cleared to alpha 0, so the parts with no particles leave the
        // picture underneath showing through.
        var sprites = BeginPass(commands, layer.Texture, clear: true, 0);
        sprites.SetViewport(Viewport(_renderWidth, _renderHeight));
        sprites.SetRenderPipelineState(slot.SpritePipeline);
        sprites.SetCullMode(MTLCullMode.None);
        SetVertexConstants(sprites);
        sprites.SetVertexBuffer(particles, 0, 1);
        sprites.SetVertexTexture(audio, 1);
        sprites.SetVertexSamplerState(_sampler, 0);
        // There's one four-vertex strip per particle, drawn as an instance.
        sprites.DrawPrimitives(MTLPrimitiveType.TriangleStrip, 0, 4, (ulong) particleCount);
        EndPass(sprites);
    }

    /// <summary>
    /// The preset's normal particle count scaled by the quality setting, rounded up to whole
    /// groups of 256 because the dispatch works in 256-particle steps, and kept within the limits.
    /// </summary>
    private int ParticleCountFor(PresetSource source)
    {
        // The quality is mapped to a multiplier. Below 0.5 gives 0.5, below 1.5 gives 1, below 2.5
        // gives 2, and otherwise 4.
        var multiplier = _quality switch
        {
            < 0.5f => 0.5,
            < 1.5f => 1.0,
            < 2.5f => 2.0,
            _ => 4.0
        };

        var wanted = source.NormalParticleCount * multiplier;
        // For example, 1000 particles at a multiplier of 1 give ceil(1000 / 256) * 256 = 1024. The
        // result is never below 256 and never above 4194304.
        return (int)Math.Clamp(Math.Ceiling(wanted / ParticleGroupSize) * ParticleGroupSize, ParticleGroupSize, MaxParticleCount);
    }

    /// <summary>Draws one full-target pass: the source at texture 0, the audio at 1, and the optional textures at 2 and 3.</summary>
    private void DrawPass(MTLCommandBuffer commands, MTLTexture audio, MTLTexture destination, int width, int height,
        MTLRenderPipelineState pipeline, MTLTexture source, MTLTexture? extra = null, MTLTexture? particleLayer = null)
    {
        var encoder = BeginPass(commands, destination, clear: false);
        encoder.SetViewport(Viewport(width, height));
        encoder.SetRenderPipelineState(pipeline);
        SetFragmentConstants(encoder);
        encoder.SetFragmentTexture(source, 0);
        encoder.SetFragmentTexture(audio, 1);
        if (extra is { } extraTexture)
            encoder.SetFragmentTexture(extraTexture, 2);
        if (particleLayer is { } particleTexture)
            encoder.SetFragmentTexture(particleTexture, 3);
        encoder.SetFragmentSamplerState(_sampler, 0);
        // A single triangle is enough to cover the target in one pass.
        encoder.DrawPrimitives(MTLPrimitiveType.Triangle, 0, 3);
        EndPass(encoder);
    }

    /// <summary>
    /// Starts a render pass on the target, cleared to black with the given alpha when asked.
    /// </summary>
    private static MTLRenderCommandEncoder BeginPass(
        MTLCommandBuffer commands,
        MTLTexture target,
        bool clear,
        double clearAlpha = 1)
    {
        var descriptor = new MTLRenderPassDescriptor();
        var attachment = descriptor.ColorAttachments.Object(0);
        attachment.Texture = target;
        // When the target isn't cleared, its old contents aren't loaded, so each pass has to write
        // every pixel it keeps.
        attachment.LoadAction = clear ? MTLLoadAction.Clear : MTLLoadAction.DontCare;
        attachment.StoreAction = MTLStoreAction.Store;
        attachment.ClearColor = new MTLClearColor { red = 0, green = 0, blue = 0, alpha = clearAlpha };

        var encoder = commands.RenderCommandEncoder(descriptor);
        descriptor.Dispose();
        return encoder;
    }

    /// <summary>Ends an encoder's pass.</summary>
    private static void EndPass(MTLRenderCommandEncoder encoder) => encoder.EndEncoding();

    private static MTLViewport Viewport(int width, int height)
    {
        return new MTLViewport { originX = 0, originY = 0, width = width, height = height, znear = 0, zfar = 1 };
    }

    private unsafe void SetFragmentConstants(MTLRenderCommandEncoder encoder)
    {
        fixed (float* data = _constants)
            encoder.SetFragmentBytes((nint)data, ConstantCount * sizeof(float), 0);
    }

    private unsafe void SetVertexConstants(MTLRenderCommandEncoder encoder)
    {
        fixed (float* data = _constants)
            encoder.SetVertexBytes((nint)data, ConstantCount * sizeof(float), 0);
    }

    private unsafe void SetConstants(MTLComputeCommandEncoder encoder)
    {
        fixed (float* data = _constants)
            encoder.SetBytes((nint)data, ConstantCount * sizeof(float), 0);
    }

    private float UpdatePresetChoice(double now)
    {
        if (_slots.Length == 0)
            return 1;

        // A failed wanted preset is swapped for the active one, or, when there's none, for the
        // next preset that hasn't failed. Listeners are told about the change.
        var wanted = Math.Clamp(_requestedPreset, 0, _slots.Length - 1);
        if (HasFailed(wanted))
        {
            var stillActive = _activePreset >= 0 ? _activePreset : NextUsable(wanted);
            if (stillActive >= 0 && stillActive != wanted)
            {
                _requestedPreset = stillActive;
                wanted = stillActive;
                PresetChanged?.Invoke(stillActive);
            }
        }

        if (_activePreset < 0)
        {
            if (IsReady(wanted))
            {
                _activePreset = wanted;
                _lastSwitch = now;
            }

            return 1;
        }

        if (wanted != _activePreset)
        {
            if (IsReady(wanted))
                StartTransition(wanted, now);
        }
        else if (_autoCycle && _fromPreset < 0)
        {
            var onScreen = now - _lastSwitch;
            var seconds = _autoCycleSeconds;
            if (CurrentSong() is { } song)
            {
                var transition = _transitionSeconds;

                // A landing planned for another song, or one the song's position has jumped away
                // from, is dropped.
                if (_landing is { } then
                    && (!ReferenceEquals(_landingSong, song.Beats) || song.Position > then + 0.25
                        || then - song.Position > seconds * 1.5 + 30))
                    _landing = null;

                if (_landing == null)
                {
                    (double At, bool OnDrop)? plan = AutoLanding.Plan(song.Beats, song.Position, onScreen, seconds, transition);
                    if (plan is { } planned)
                    {
                        _landing = planned.At;
                        _landingOnDrop = planned.OnDrop;
                        _landingSong = song.Beats;
                    }
                }

                // A switch on a drop is short and starts half its length before the drop.
                var length = _landingOnDrop ? Math.Min(transition, 0.5) : transition;
                var lead = _landingOnDrop ? length / 2 : length;
                if (_landing is { } landsAt && song.Position >= landsAt - lead)
                    AutoSwitch(now, length);
                else if (onScreen > seconds * 1.5 + 30)
                    AutoSwitch(now, transition);
            }
            else if (AutoLanding.Heard(_songFollower, onScreen, seconds, _analyzer.Beat) is { } heard)
                AutoSwitch(now, heard ? Math.Min(_transitionSeconds, 0.25) : _transitionSeconds);
        }

        if (_fromPreset < 0)
            return 1;

        // _transitionLength is at least 0.25 when set from the setting. A length given by
        // AutoSwitch always comes from a positive value here.
        var elapsed = Math.Clamp((now - _transitionStart) / _transitionLength, 0, 1);
        if (elapsed >= 1)
        {
            ReleasePreset(_fromPreset);
            _fromPreset = -1;
            return 1;
        }

        // A smoothstep eases the start and the end of the blend. Halfway gives 0.5, and 0.25 of
        // the way gives 0.15625.
        return (float)(elapsed * elapsed * (3 - 2 * elapsed));
    }

    /// <summary>Follows the song's beats and structure, and lets the analyzer take its beats from the song when it's followed closely enough.</summary>
    private void FollowSong(float deltaTime)
    {
        _songFollower.Update(CurrentSong(), deltaTime, _analyzer);
        // Beats from the song only take over once the song is intense enough, 0.3 or more, and is
        // being followed.
        _analyzer.FollowsSong = (_songFollower.Mapped || _songFollower.Live) && _songFollower.Moment.Intensity >= 0.3f;
        if (_analyzer.FollowsSong && _songFollower.BeatNow)
            _analyzer.MarkBeat(0.55f + 0.45f * _songFollower.Moment.Intensity);
    }
    
    /// <summary>Switches to a random ready preset over the given length.</summary>
    private void AutoSwitch(double now, double length)
    {
        var next = RandomReadyPreset();
        if (next >= 0)
        {
            _requestedPreset = next;
            StartTransition(next, now, length);
            PresetChanged?.Invoke(next);
        }
    }

    private int NextUsable(int start)
    {
        // This starts from the next preset and wraps around. It returns the first one not marked
        // failed, which may still be compiling, and never the start preset itself.
        for (var i = 1; i < _slots.Length; i++)
        {
            var probe = (start + i) % _slots.Length;
            if (!HasFailed(probe))
                return probe;
        }

        return -1;
    }

    /// <summary>A random ready preset, from the auto-cycle choices when they're set, but never the active one.</summary>
    private int RandomReadyPreset()
    {
        var candidates = new List<int>();
        var choices = _autoCycleChoices;
        for (var i = 0; i < _slots.Length; i++)
        {
            // The choices are checked by a linear search per preset. An empty choices array leaves
            // no candidates, so no switch happens.
            if (i != _activePreset && IsReady(i)
                && (choices == null || Array.IndexOf(choices, i) >= 0))
                candidates.Add(i);
        }

        if (candidates.Count == 0)
            return -1;

        return candidates[_random.Next(candidates.Count)];
    }

    private void StartTransition(int presetIndex, double now, double? length = null)
    {
        _landing = null;
        var oldFrom = _fromPreset;
        _fromPreset = _activePreset;
        _activePreset = presetIndex;
        // Whatever was fading out when the previous switch happened can't become active
        // again, so its particles go now.
        if (oldFrom != _fromPreset)
            ReleasePreset(oldFrom);
        _transitionStart = now;
        _transitionLength = length ?? _transitionSeconds;
        _lastSwitch = now;
        var styles = _morphsOnly ? MorphTransitionStyles : AllTransitionStyles;
        _transitionStyle = styles[_random.Next(styles.Length)];
    }

    /// <summary>
    /// Frees what a preset that's no longer shown holds on to: its particles, its MilkDrop
    /// images and its AVS pictures.
    /// </summary>
    private void ReleasePreset(int presetIndex)
    {
        // The active preset is never released, so a transition back to the outgoing preset keeps
        // its resources.
        if (presetIndex >= 0 && presetIndex != _activePreset)
        {
            _slots[presetIndex].ReleaseParticles();
            _slots[presetIndex].MilkDrop?.ReleaseImages();
            _slots[presetIndex].ReleaseAvsPictures();
        }
    }

    /// <summary>
    /// Tells the automatic resolution that a frame was shown, so it can fit the picture's size
    /// to the frame rate.
    /// </summary>
    public void FramePresented(double now)
    {
        // The automatic resolution only measures frames when no pixel target is set and a preset
        // is drawing.
        if (_autoResolutionOn && _targetPixels <= 0 && _activePreset >= 0)
            _autoResolution.Frame(now, VisualsPower.FrameRate(Display.RefreshRate), _activePreset);
    }

    /// <summary>
    /// The size the picture is drawn at, at the window's proportions: the window's own size
    /// unless a pixel target, the automatic resolution or the power setting asks otherwise.
    /// </summary>
    private (int Width, int Height) RenderSizeFor(int windowWidth, int windowHeight)
    {
        var target = _targetPixels;
        // Offscreen pictures are always drawn at full share.
        var share = _offscreen ? 1 : VisualsPower.PixelShare;
        if (share < 1)
        {
            var windowPixels = (double)windowWidth * windowHeight;
            var pixels = target > 0 ? Math.Min(target, windowPixels)
                : (_autoResolutionOn ? _autoResolution.PixelShare : 1) * windowPixels;
            // The power share scales whichever base applies. A 1000 by 1000 window with share 0.5
            // and no target aims for 500000 pixels.
            target = Math.Max(1, (int)(pixels * share));
        }
        else if (target <= 0)
        {
            if (!_autoResolutionOn || _autoResolution.PixelShare >= 1)
                return (windowWidth, windowHeight);

            target = (int)(_autoResolution.PixelShare * windowWidth * windowHeight);
        }

        // The scale is the square root of the pixel ratio, so both sides grow alike. A target of 4
        // times the window's pixels gives a scale of 2, and the scale is kept between 0.25 and 4.
        var scale = Math.Clamp(Math.Sqrt(target / ((double)windowWidth * windowHeight)),
            MinRenderScale, MaxRenderScale);

        // Within 5% of the window's own size isn't worth the extra pass.
        if (Math.Abs(scale - 1) < 0.05)
            return (windowWidth, windowHeight);

        // Kept within the largest texture size.
        var wantedWidth = windowWidth * scale;
        var wantedHeight = windowHeight * scale;
        // The larger side is capped at 16384 and the other side shrinks with it, so the
        // proportions are kept.
        var shrink = Math.Min(1, MaxTextureSize / Math.Max(wantedWidth, wantedHeight));
        return (Math.Max(1, (int)Math.Round(wantedWidth * shrink)),
            Math.Max(1, (int)Math.Round(wantedHeight * shrink)));
    }

    private void ResizeRenderTargets(MTLCommandBuffer commands, int width, int height)
    {
        ReleaseRenderTargets();

        for (var i = 0; i < _feedback.Length; i++)
        {
            _feedback[i] = new RenderTarget(_device, commands, width, height);
            _transitionTargets[i] = new RenderTarget(_device, commands, width, height);
        }

        // The window target exists only when supersampling, which matches the check in
        // EncodeFrame.
        if (width > _windowWidth)
            _windowTarget = new RenderTarget(_device, commands, _windowWidth, _windowHeight);

        // Full render size, so the particles line up with the picture they're put over.
        _particleLayer = new RenderTarget(_device, commands, width, height);
        _renderWidth = width;
        _renderHeight = height;
    }

    private void ReleaseRenderTargets()
    {
        for (var i = 0; i < _feedback.Length; i++)
        {
            _feedback[i]?.Dispose();
            _feedback[i] = null;
            _transitionTargets[i]?.Dispose();
            _transitionTargets[i] = null;
        }

        _windowTarget?.Dispose();
        _windowTarget = null;
        _particleLayer?.Dispose();
        _particleLayer = null;
    }

    public void Dispose()
    {
        _stopCompiling = true;
        foreach (var thread in _compileThreads)
            thread.Join(); // leaves once its current preset is compiled
        _compileThreads.Clear();
        for (var i = 0; i < FramesInFlight; i++)
        {
            if (_inFlight[i] != 0)
            {
                new MTLCommandBuffer(_inFlight[i]).WaitUntilCompleted();
                ObjC.Release(_inFlight[i]);
                _inFlight[i] = 0;
            }

            _audioTextures[i].Dispose();
        }

        ReleaseRenderTargets();
        ReleaseOffscreenOutput();
        foreach (var slot in _slots)
            slot.Dispose();

        foreach (var pipeline in _presentPipelines.Values)
            pipeline.Dispose();
        _presentFunction.Dispose();
        _blendPipeline.Dispose();
        _downsamplePipeline.Dispose();
        _vertexFunction.Dispose();
        _spriteFunction.Dispose();
        foreach (var library in _engineLibraries)
            library.Dispose();
        _milkDrop?.Dispose();
        _sampler.Dispose();
        _queue.Dispose();
    }

    /// <summary>
    /// An engine that draws into an offscreen texture instead of a window. OpenOffscreen
    /// prepares it before DrawOffscreen is called.
    /// </summary>
    public static VisualEngine CreateOffscreen(MTLDevice device, AudioAnalyzer analyzer,
        MetalShaderFiles files, IReadOnlyList<PresetSource> presets)
        => new(device, analyzer, files, MTLPixelFormat.BGRA8Unorm, presets) { _offscreen = true };

    /// <summary>The beat map of the song the video's being made of.</summary>
    public BeatMap? SongBeats
    {
        get => _offscreenBeats;
        set => _offscreenBeats = value;
    }

    /// <summary>The picture the most recent DrawOffscreen drew into.</summary>
    public MTLTexture OffscreenOutput => _offscreenOutput ?? throw new InvalidOperationException("The engine isn't open.");

    /// <summary>
    /// Compiles the presets the video's going to need, picks a ready one to start with, and
    /// makes the texture DrawOffscreen draws into at the video's size.
    /// </summary>
    public void OpenOffscreen(int width, int height, IReadOnlyCollection<int> presets,
        Action<int, int>? compiled, CancellationToken cancellation)
    {
        if (!_offscreen)
            throw new InvalidOperationException("This engine draws into a window.");
        if (_slots.Length == 0)
            throw new InvalidOperationException("There's no visual to draw.");

        var wanted = presets.Where(index => index >= 0 && index < _slots.Length).Distinct().ToList();
        var done = 0;
        var errors = new List<string>();
        var options = new ParallelOptions
        {
            MaxDegreeOfParallelism = Math.Clamp(Environment.ProcessorCount / 2, 1, 4),
            CancellationToken = cancellation
        };

        Parallel.ForEach(wanted, options, index =>
        {
            var slot = _slots[index];
            // A preset already claimed by the compiling threads is left to them.
            if (Interlocked.CompareExchange(ref slot.State, PresetSlot.Compiling, PresetSlot.Pending) == PresetSlot.Pending)
            {
                var problem = CompilePreset(slot);
                if (problem != null)
                    lock (errors)
                        errors.Add(problem);
            }

            // Progress counts every wanted preset, whether it was compiled here or left to the
            // compiling threads.
            compiled?.Invoke(Interlocked.Increment(ref done), wanted.Count);
        });

        var start = Math.Clamp(_requestedPreset, 0, _slots.Length - 1);
        if (!IsReady(start))
        {
            // When the requested preset isn't ready, the first ready preset among those asked for
            // is used instead.
            start = wanted.FirstOrDefault(IsReady, -1);
            if (start < 0)
                throw new InvalidOperationException(errors.Count > 0 ? "The visual didn't compile. " + errors[0] : "There's no visual to draw.");
            _requestedPreset = start;
        }

        using var pool = AutoreleasePool.Begin();
        ReleaseOffscreenOutput();
        var descriptor = MTLTextureDescriptor.Texture2DDescriptor(MTLPixelFormat.BGRA8Unorm,
            (uint)width, (uint)height, false);
        descriptor.Usage = MTLTextureUsage.ShaderRead | MTLTextureUsage.RenderTarget;
        descriptor.StorageMode = MTLStorageMode.Private;
        _offscreenOutput = _device.NewTexture(descriptor);
    }

    /// <summary>Draws one frame of the video, with the song's position given by the caller.</summary>
    public MTLCommandBuffer DrawOffscreen(double now, float deltaTime, double songPosition)
    {
        var output = _offscreenOutput ?? throw new InvalidOperationException("The engine isn't open.");
        _offscreenPosition = songPosition;
        return EncodeFrame(output, now, deltaTime);
    }

    /// <summary>The song and its position: from the video offscreen, otherwise from the song clock.</summary>
    private (BeatMap Beats, double Position)? CurrentSong()
        => _offscreen
            ? _offscreenBeats is { } beats ? (beats, _offscreenPosition) : null
            : SongClock?.Read();

    private void ReleaseOffscreenOutput()
    {
        _offscreenOutput?.Dispose();
        _offscreenOutput = null;
    }

    /// <summary>
    /// A preset's compile state moves Pending to Compiling only through a compare-exchange, so each
    /// preset is compiled by exactly one thread. It then ends Ready or Failed, and a drawn preset
    /// that throws can later be set Failed too.
    /// </summary>
    private sealed class PresetSlot(PresetSource source) : IDisposable
    {
        public const int Pending = 0;
        public const int Compiling = 1;
        public const int Ready = 2;
        public const int Failed = 3;

        public PresetSource Source { get; } = source;
        public List<MTLLibrary> Libraries { get; } = new();

        public int State = Pending;
        public MTLRenderPipelineState Pipeline;
        public MTLComputePipelineState? Simulation;
        public MTLRenderPipelineState SpritePipeline;
        public MTLBuffer? Particles;
        public int ParticleCount;
        public bool ParticlesFresh;
        public MilkDropVisual? MilkDrop;
        public AvsVisual? Avs;
        private readonly MTLTexture?[] _avsPictures = new MTLTexture?[FramesInFlight];

        public void ReleaseParticles()
        {
            Particles?.Dispose();
            Particles = null;
        }

        /// <summary>
        /// The texture an AVS visual's pixels are copied into, one per frame slot so a frame
        /// still in flight isn't written over. Made again when the visual's size changes.
        /// </summary>
        public MTLTexture AvsPicture(MTLDevice device, int frameSlot, int width, int height)
        {
            // A picture is only reused when its size matches. A visual whose size changes gets a
            // new texture for each slot in turn.
            if (_avsPictures[frameSlot] is { } existing
                && (int)existing.Width == width && (int)existing.Height == height)
                return existing;

            _avsPictures[frameSlot]?.Dispose();
            var descriptor = MTLTextureDescriptor.Texture2DDescriptor(MTLPixelFormat.BGRA8Unorm,
                (uint)width, (uint)height, false);
            descriptor.Usage = MTLTextureUsage.ShaderRead;
            // The CPU replaces these regions, so they're kept where the CPU can reach them rather
            // than GPU-only.
            descriptor.StorageMode = MTLStorageMode.Shared;
            var picture = device.NewTexture(descriptor);
            _avsPictures[frameSlot] = picture;
            return picture;
        }

        /// <summary>
        /// Hides the AVS visual and gives back its pictures.
        /// </summary>
        public void ReleaseAvsPictures()
        {
            Avs?.Hide();
            for (var i = 0; i < _avsPictures.Length; i++)
            {
                _avsPictures[i]?.Dispose();
                _avsPictures[i] = null;
            }
        }

        public void Dispose()
        {
            ReleaseParticles();
            ReleaseAvsPictures();
            // The pipelines are structs that stay unset for presets that failed or never compiled,
            // so only the ones that were made are disposed.
            if (Pipeline.NativePtr != IntPtr.Zero)
                Pipeline.Dispose();
            if (SpritePipeline.NativePtr != IntPtr.Zero)
                SpritePipeline.Dispose();
            Simulation?.Dispose();
            MilkDrop?.Dispose();
            foreach (var library in Libraries)
                library.Dispose();
        }
    }

    /// <summary>
    /// A texture the engine draws into: a feedback picture, a transition picture, the buffer a
    /// picture's brought down to the window's size in, or the particle layer. Made in the
    /// engine's feedback format rather than the window's.
    /// </summary>
    private sealed class RenderTarget : IDisposable
    {
        public RenderTarget(MTLDevice device, MTLCommandBuffer commands, int width, int height)
        {
            var descriptor = MTLTextureDescriptor.Texture2DDescriptor(FeedbackFormat, (uint)width, (uint)height, false);
            descriptor.Usage = MTLTextureUsage.ShaderRead | MTLTextureUsage.RenderTarget;
            descriptor.StorageMode = MTLStorageMode.Private;
            Texture = device.NewTexture(descriptor);

            // Cleared before anything reads it, so the first frames start from black
            // rather than whatever the memory held.
            var encoder = BeginPass(commands, Texture, clear: true);
            EndPass(encoder);
        }

        public MTLTexture Texture { get; }

        public void Dispose() => Texture.Dispose();
    }
}
