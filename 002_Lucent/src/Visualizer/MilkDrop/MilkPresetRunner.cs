/*
 * Runs a MilkDrop-style preset one frame at a time and turns it into a warped mesh, 2D geometry
 * and shader constants. Render writes the frame and audio inputs and the preset's base values into
 * a per-frame equation context. It runs those equations and keeps their finite results and q
 * values. Per-pixel equations, in a second context, then adjust the warp at each mesh vertex to
 * produce the texture coordinates the previous frame is sampled from. Wave and shape runners each
 * own a context, read the shared inputs and q values, and emit strips and triangles into Geometry.
 * The constants are packed last, four floats per register. Init equations run lazily on the first
 * Render after construction or Restart, and StepDue decides when a Render is due.
 */
namespace Lucent.Visualizer.MilkDrop;

/// <summary>
/// Executes a preset's equations. Per-frame equations update the global state, the mesh
/// coordinates are transformed per vertex, and the updated custom waves and shapes are
/// returned as draw commands.
/// </summary>
public sealed class MilkPresetRunner
{
    /// <summary>
    /// Registers 0 to 27 hold frame, audio, q, blur and color values, and 24 rotation sets of four
    /// registers follow from register 28. That gives 28 + 96 = 124 registers, and 124 × 4 = 496
    /// floats.
    /// </summary>
    public const int ConstantRegisters = 124;
    /// <summary>
    /// The target step rate used by StepDue, the starting fps estimate and the first StepDelta
    /// after a reset.
    /// </summary>
    public const double FramesPerSecond = 60;
    public const int ConstantFloats = 496;
    /// <summary>
    /// Offsets 0–1 hold the clip-space position and 2–3 the displaced texture coordinates, which
    /// BuildMesh rewrites every frame. Offsets 4–5 hold the undisplaced texture coordinates, 6 the
    /// radius and 7 the angle, all set once by LayOutMesh.
    /// </summary>
    public const int MeshFloatsPerVertex = 8;
    /// <summary>
    /// q1..q32 flow from the per-frame equations to the per-pixel, wave and shape contexts and into
    /// constant registers 11 to 18.
    /// </summary>
    private const int QCount = 32;
    /// <summary>
    /// t1..t8 are per wave and per shape: captured after that runner's init block and restored
    /// before each of its per-frame runs.
    /// </summary>
    private const int TCount = 8;
    /// <summary>
    /// The most points a custom wave can draw, and the upper bound for its sep offset.
    /// </summary>
    private const int MaxWavePoints = 512;

    /// <summary>The preset's name.</summary>
    public string Name => _preset.Name;

    /// <summary>Equations the compiler had to change or could not run.</summary>
    public IReadOnlyList<string> Warnings => _warnings;

    /// <summary>
    /// The clamped size of the last layout, which can differ from the size requested in the frame
    /// input; both are 0 before the first Render.
    /// </summary>
    public int MeshWidth => _meshWidth;
    public int MeshHeight => _meshHeight;

    /// <summary>Whether the preset asks for texture wrapping.</summary>
    public bool Wrap => _values[(int)V.Wrap] != 0.0;

    /// <summary>Whether shapes wrap: only without blur, and when the warp shader or the preset asks for it.</summary>
    public bool ShapesWrap(bool warpShader, int blurLevels) => blurLevels == 0 && (warpShader || Wrap);

    /// <summary>
    /// The mesh vertices, eight floats each: the position in clip space, the displaced texture
    /// coordinates, the undisplaced texture coordinates, and the radius and angle.
    /// </summary>
    public float[] Mesh { get; private set; } = Array.Empty<float>();

    /// <summary>The geometry produced for the preset's custom waves and shapes.</summary>
    public MilkGeometry Geometry { get; } = new();

    /// <summary>The shader constants, four floats per register.</summary>
    public float[] Constants { get; } = new float[ConstantFloats];

    /// <summary>Seconds since the previous step, at most 0.1.</summary>
    public double StepDelta { get; private set; } = 1.0 / FramesPerSecond;

    private readonly MilkPreset _preset;
    /// <summary>
    /// Context for the per-frame init and per-frame equations; variables the equations invent keep
    /// their values between frames, while inputs, base values and q are rewritten before each run.
    /// </summary>
    private readonly EelContext _frame;
    private readonly List<string> _warnings = new();
    private readonly EelCode _frameInit;
    private readonly EelCode _perFrame;
    /// <summary>
    /// Slot indices in _frame for InputNames, in the same order as _inputs.
    /// </summary>
    private readonly int[] _frameInputs;
    /// <summary>
    /// Slot indices in _frame for each FrameVariables entry by its equation name; parallel to _base
    /// and _values and to the V enum.
    /// </summary>
    private readonly int[] _frameSlots;
    private readonly int[] _frameQ;
    /// <summary>
    /// The preset file's values, written back into the context before every per-frame run, so the
    /// equations start from the file's values each frame and not from last frame's result.
    /// </summary>
    private readonly double[] _base = new double[FrameVariables.Length];
    /// <summary>
    /// This frame's per-frame results, with any non-finite result replaced by the matching base
    /// value.
    /// </summary>
    private readonly double[] _values = new double[FrameVariables.Length];
    /// <summary>
    /// q values as they stood after the init equations; they are restored before every per-frame
    /// run and also seed the wave and shape init blocks.
    /// </summary>
    private readonly double[] _qAfterInit = new double[QCount];
    /// <summary>
    /// q values after this frame's per-frame equations; they feed the per-pixel, wave and shape
    /// contexts and constant registers 11 to 18.
    /// </summary>
    private readonly double[] _q = new double[QCount];

    /// <summary>
    /// Separate context for the per-pixel equations, so they cannot overwrite per-frame variables.
    /// </summary>
    private readonly EelContext _pixel;
    private readonly EelCode _perPixel;
    private readonly int[] _pixelInputs;
    private readonly int _pixelX, _pixelY, _pixelRad, _pixelAng;
    /// <summary>
    /// Slots for the first ten frame variables, zoom through sy, in V order, so _pixelWarp[i] pairs
    /// with _values[i].
    /// </summary>
    private readonly int[] _pixelWarp;
    private readonly int[] _pixelQ;
    private int _meshWidth, _meshHeight;
    /// <summary>
    /// Undistorted vertex positions in clip space, with their aspect-corrected radius and angle;
    /// all four arrays are parallel and are filled by LayOutMesh.
    /// </summary>
    private double[] _meshX = Array.Empty<double>();
    private double[] _meshY = Array.Empty<double>();
    private double[] _meshRad = Array.Empty<double>();
    private double[] _meshAng = Array.Empty<double>();
    /// <summary>
    /// The aspect the mesh was laid out with; a change forces a new layout because radius and angle
    /// depend on it.
    /// </summary>
    private double _layoutAspectX, _layoutAspectY;

    /// <summary>
    /// Only waves and shapes whose enabled value is non-zero get a runner.
    /// </summary>
    private readonly List<WaveRunner> _waves = new();
    private readonly List<ShapeRunner> _shapes = new();

    /// <summary>
    /// False until Start runs on the first Render, and set back to false by Restart.
    /// </summary>
    private bool _started;
    private int _frameNumber;
    /// <summary>
    /// Exponential moving average of 1 / DeltaTime, passed to the equations as fps.
    /// </summary>
    private double _fps = FramesPerSecond;
    /// <summary>
    /// Negative infinity makes the first StepDue call after construction or a reset always step.
    /// </summary>
    private double _nextStep = double.NegativeInfinity;
    /// <summary>
    /// NaN marks that no step has happened yet; time &lt; NaN is false, so it never counts as time
    /// going backwards.
    /// </summary>
    private double _lastStep = double.NaN;
    private readonly Random _random = new();

    // Random values picked once when the runner is created.
    private readonly double[] _randPreset = new double[4];
    /// <summary>
    /// Per-runner phases for the color registers 24 to 27; Restart keeps them.
    /// </summary>
    private readonly double[] _randStart = new double[4];
    /// <summary>
    /// Six fractions for each of the 24 rotation sets: three starting angles and three speed
    /// offsets.
    /// </summary>
    private readonly double[] _rotationPhases = new double[24 * 6];

    /// <summary>
    /// Current input values, parallel to InputNames and filled by SetInputs.
    /// </summary>
    private readonly double[] _inputs = new double[InputNames.Length];
    /// <summary>
    /// Smoothed main-wave samples; DrawWave uses the first 576 of each channel.
    /// </summary>
    private readonly float[] _waveL = new float[576];
    private readonly float[] _waveR = new float[576];
    /// <summary>
    /// Shared point scratch, rewritten by the main wave (up to 544 points) and by each custom wave
    /// (up to 512) just before their Strip calls.
    /// </summary>
    private readonly float[] _xs = new float[577];
    private readonly float[] _ys = new float[577];
    private readonly MilkColor[] _colors = new MilkColor[577];
    /// <summary>
    /// Shape outline scratch: sides is clamped to 100, and the outline stores sides + 1 points.
    /// </summary>
    private readonly float[] _shapeX = new float[102];
    private readonly float[] _shapeY = new float[102];
    private readonly MilkColor[] _shapeColors = new MilkColor[102];

    /// <summary>
    /// The shorter screen side divided by the longer one goes on the matching axis and the other
    /// axis stays 1, for example 1920×1080 gives aspectX 1 and aspectY 0.5625.
    /// </summary>
    private double _aspectX = 1, _aspectY = 1;

    /// <summary>
    /// Picks the random values, resolves base values, builds both contexts and their slot tables,
    /// and compiles every block, with compile problems collected in Warnings. It then creates
    /// runners for the enabled waves and shapes, which compile their own blocks through
    /// CompileBlock.
    /// </summary>
    public MilkPresetRunner(MilkPreset preset, EelGlobals globals)
    {
        _preset = preset;

        for (int i = 0; i < 4; i++)
        {
            _randPreset[i] = _random.NextDouble();
            _randStart[i] = _random.NextDouble();
        }
        for (int i = 0; i < _rotationPhases.Length; i++)
            _rotationPhases[i] = _random.NextDouble();

        for (int i = 0; i < FrameVariables.Length; i++)
        {
            var entry = FrameVariables[i];
            // The nested call tries the legacy file name first, then falls back to the equation
            // name and then to the table default.
            _base[i] = preset.Value(entry.Legacy, preset.Value(entry.ProjectM, entry.Default));
        }

        _frame = new EelContext(globals);
        // Each table maps names to slots once here, so the frame loop only writes by index.
        _frameInputs = Indices(_frame, InputNames);
        _frameSlots = Indices(_frame, FrameVariables.Select(v => v.ProjectM));
        _frameQ = Indices(_frame, Enumerable.Range(1, QCount).Select(i => $"q{i}"));
        // A block that fails to compile becomes an empty block, so the preset still runs with that
        // block left out.
        _frameInit = CompileBlock(preset.PerFrameInit, _frame, "Per-frame init equations");
        _perFrame = CompileBlock(preset.PerFrame, _frame, "Per-frame equations");

        _pixel = new EelContext(globals);
        _pixelInputs = Indices(_pixel, InputNames);
        // Take(10) selects zoom, zoomexp, rot, warp, cx, cy, dx, dy, sx and sy, the same order
        // BuildMesh reads back.
        _pixelWarp = Indices(_pixel, FrameVariables.Take(10).Select(v => v.ProjectM));
        _pixelQ = Indices(_pixel, Enumerable.Range(1, QCount).Select(i => $"q{i}"));
        _pixelX = _pixel.Index("x");
        _pixelY = _pixel.Index("y");
        _pixelRad = _pixel.Index("rad");
        _pixelAng = _pixel.Index("ang");
        // With no per-pixel text _perPixel stays null, and BuildMesh then skips the per-vertex
        // equation runs entirely.
        if (!string.IsNullOrWhiteSpace(preset.PerPixel))
            _perPixel = CompileBlock(preset.PerPixel, _pixel, "Per-pixel equations");

        // Waves whose enabled value is 0 or missing get no runner.
        foreach (var wave in preset.Waves.Where(wave => wave.Value("enabled", 0) != 0))
            _waves.Add(new WaveRunner(this, wave, globals));
        foreach (var shape in preset.Shapes.Where(shape => shape.Value("enabled", 0) != 0))
            _shapes.Add(new ShapeRunner(this, shape, globals));
    }

    /// <summary>Starts the preset again from the beginning.</summary>
    public void Restart()
    {
        // With _started false, the next Render runs the init equations again before the per-frame
        // ones.
        _started = false;
        _frameNumber = 0;
        // Resetting the schedule makes the next StepDue call step at once, with StepDelta 1/60.
        _nextStep = double.NegativeInfinity;
        _lastStep = double.NaN;
        // Clearing the context values drops every variable the equations kept, so a restarted
        // preset does not see the last run's state.
        Array.Clear(_frame.Values);
        Array.Clear(_pixel.Values);
        foreach (var wave in _waves) wave.Clear();
        foreach (var shape in _shapes) shape.Clear();
    }

    /// <summary>
    /// Whether a new frame should be simulated and drawn, following the preset's frame rate.
    /// The time has to keep increasing between calls; Restart resets it.
    /// </summary>
    public bool StepDue(double time, bool force = false)
    {
        // Time going backwards starts the schedule over.
        if (time < _lastStep)
        {
            _nextStep = double.NegativeInfinity;
            _lastStep = double.NaN;
        }

        // Unless forced, nothing steps before _nextStep. The next line advances the schedule by
        // 1/60 but never below time − 1/120, so lost time is skipped and not replayed: with
        // _nextStep 1.0167 and a call at 2.0, it becomes max(1.0333, 1.9917) = 1.9917.
        if (!force && time < _nextStep) return false;

        // The schedule never falls more than half a frame behind the time.
        _nextStep = Math.Max(_nextStep + 1 / FramesPerSecond, time - 0.5 / FramesPerSecond);
        // A 2-second stall gives StepDelta 0.1, and a repeated time gives 0.
        StepDelta = double.IsNaN(_lastStep) ? 1 / FramesPerSecond : Math.Clamp(time - _lastStep, 0, 0.1);
        // Recording the time lets the next call detect time running backwards.
        _lastStep = time;
        return true;
    }

    /// <summary>Simulates one frame and rebuilds the mesh, waves and shapes.</summary>
    public void Render(MilkFrameInput input, MilkAudio audio)
    {
        // At least 1 pixel each way, so the aspect ratios and the 1/width and 1/height constants
        // never divide by zero.
        int width = Math.Max(1, input.Width);
        int height = Math.Max(1, input.Height);
        _aspectX = height > width ? width / (double)height : 1;
        _aspectY = width > height ? height / (double)width : 1;

        // Moves the estimate a tenth of the way toward the instant rate: at 60 with a delta of
        // 1/30, it becomes 60 + (30 − 60) × 0.1 = 57. A zero or negative delta leaves it
        // unchanged.
        if (input.DeltaTime > 0)
            _fps += (1 / input.DeltaTime - _fps) * 0.1;

        // Inputs are filled before Start, so the init equations already see this frame's time and
        // audio.
        SetInputs(input, audio, width, height);

        if (!_started) Start();

        var values = _frame.Values;
        // Inputs, then base values, then the init q values: the per-frame equations start from the
        // same q values every frame, and only their own extra variables carry over.
        Write(values, _frameInputs, _inputs);
        Write(values, _frameSlots, _base);
        Write(values, _frameQ, _qAfterInit);

        _perFrame.Run();

        values = _frame.Values;
        // A non-finite result falls back to the base value; for example, zoom set to 1/0 keeps the
        // file's zoom.
        for (int i = 0; i < _frameSlots.Length; i++)
            _values[i] = Safe(values[_frameSlots[i]], _base[i]);
        // Non-finite q values become 0.
        for (int i = 0; i < QCount; i++)
            _q[i] = Safe(values[_frameQ[i]], 0);

        // The mesh is built after the per-frame run, so the per-pixel equations see this frame's
        // values and q.
        BuildMesh(input);

        Geometry.Clear(width, height);
        // Drawing order sets stacking: motion vectors first, then shapes, custom waves, the main
        // wave, the darkened center and the borders on top.
        DrawMotionVectors();

        // Shapes draw before the waves, so the waves end up on top.
        foreach (var shape in _shapes) shape.Draw();
        foreach (var wave in _waves) wave.Draw(audio);

        DrawWave(input.Time, audio);
        DrawDarkenCenter();
        DrawBorders();
        Geometry.Flush();

        // Constants are written after the frame counter has been used and before it increments, so
        // the first frame reports frame 0 everywhere.
        WriteConstants(input, audio, width, height);
        _frameNumber++;
    }

    private void Start()
    {
        // Inputs and base values are written before init, but the q slots are not, so init sees
        // the context's current q values, which Restart clears to zero.
        _started = true;
        var values = _frame.Values;
        Write(values, _frameInputs, _inputs);
        Write(values, _frameSlots, _base);

        _frameInit.Run();

        values = _frame.Values;
        for (int i = 0; i < QCount; i++)
            _qAfterInit[i] = _q[i] = Safe(values[_frameQ[i]], 0);

        // Wave and shape init blocks run after _qAfterInit is known, so they receive the init q
        // values.
        foreach (var wave in _waves) wave.Start();
        foreach (var shape in _shapes) shape.Start();
    }

    private void SetInputs(MilkFrameInput input, MilkAudio audio, int width, int height)
    {
        // Indices follow InputNames, whose order must stay in step with these assignments.
        _inputs[0] = input.Time;
        _inputs[1] = _fps;
        _inputs[2] = _frameNumber;
        // Progress is clamped to [0, 1] here and again in constant register 2.
        _inputs[3] = Math.Clamp(input.Progress, 0, 1);
        _inputs[4] = audio.Bass;
        _inputs[5] = audio.Mid;
        _inputs[6] = audio.Treb;
        _inputs[7] = audio.BassAtt;
        _inputs[8] = audio.MidAtt;
        _inputs[9] = audio.TrebAtt;
        _inputs[10] = audio.Vol;
        _inputs[11] = audio.VolAtt;
        // These are the requested mesh sizes; BuildMesh clamps its own copies, and register 23
        // reports the clamped layout size.
        _inputs[12] = input.MeshWidth;
        _inputs[13] = input.MeshHeight;
        _inputs[14] = width;
        _inputs[15] = height;
        _inputs[16] = _aspectX;
        _inputs[17] = _aspectY;
    }

    /// <summary>
    /// One member per FrameVariables entry in the same order, so (int)V indexes _values, _base and
    /// _frameSlots directly; adding a variable means changing both in step.
    /// </summary>
    private enum V
    {
        Zoom, ZoomExp, Rot, Warp, Cx, Cy, Dx, Dy, Sx, Sy,
        Decay, Gamma, EchoZoom, EchoAlpha, EchoOrient,
        WaveMode, WaveAdditive, WaveUseDots, WaveThick, ModWaveAlphaByVolume, WaveBrighten,
        Wrap, DarkenCenter, RedBlue, Brighten, Darken, Solarize, Invert,
        WaveA, WaveScale, WaveSmoothing, WaveMystery, ModWaveAlphaStart, ModWaveAlphaEnd,
        WarpAnimSpeed, WarpScale, FShader,
        WaveR, WaveG, WaveB, WaveX, WaveY,
        ObSize, ObR, ObG, ObB, ObA, IbSize, IbR, IbG, IbB, IbA,
        MvX, MvY, MvDx, MvDy, MvL, MvR, MvG, MvB, MvA,
        B1n, B2n, B3n, B1x, B2x, B3x, B1ed,
    }

    /// <summary>
    /// Reads this frame's per-frame result, after non-finite values have been replaced.
    /// </summary>
    private double this[V variable] => _values[(int)variable];

    /// <summary>
    /// Rebuilds the mesh. Each vertex is sampled at a position slightly different from the
    /// previous frame's, which is how the previous frame gets transformed.
    /// </summary>
    private void BuildMesh(MilkFrameInput input)
    {
        // The mesh stays between 8×6 and 192×144 cells; a new size or aspect triggers a new layout
        // before sampling.
        int width = Math.Clamp(input.MeshWidth, 8, 192);
        int height = Math.Clamp(input.MeshHeight, 6, 144);
        if (width != _meshWidth || height != _meshHeight ||
            _aspectX != _layoutAspectX || _aspectY != _layoutAspectY)
            LayOutMesh(width, height);

        double time = input.Time;
        double animSpeed = time * _values[(int)V.WarpAnimSpeed];
        // Warp scale acts as a divisor; a magnitude below 0.001 is treated as 1/0.001 = 1000 to
        // avoid dividing by zero.
        double warpScale = Math.Abs(_values[(int)V.WarpScale]) < 1e-3 ? 1000 : 1 / _values[(int)V.WarpScale];

        // These are the frequencies given to the distortion function.
        double f0 = 11.68 + 4.00 * Math.Cos(time * 1.413 + 10);
        double f1 = 8.77 + 3.00 * Math.Cos(time * 1.113 + 7);
        double f2 = 10.54 + 3.00 * Math.Cos(time * 1.233 + 3);
        double f3 = 11.49 + 4.00 * Math.Cos(time * 0.933 + 5);

        // The per-pixel context receives the frame inputs and q once per frame; per vertex only
        // the position, radius, angle and the ten warp variables are rewritten.
        var pixelValues = _perPixel == null ? null : _pixel.Values;
        if (pixelValues != null)
        {
            Write(pixelValues, _pixelInputs, _inputs);
            Write(pixelValues, _pixelQ, _q);
        }

        double aspectX = _aspectX, aspectY = _aspectY;
        var mesh = Mesh;
        int count = _meshX.Length;
        for (int vertex = 0; vertex < count; vertex++)
        {
            double x = _meshX[vertex], y = _meshY[vertex], rad = _meshRad[vertex];
            // Each vertex starts again from this frame's values, so one vertex's per-pixel changes
            // do not carry into the next one's locals.
            double zoom = _values[(int)V.Zoom], zoomExp = _values[(int)V.ZoomExp], rot = _values[(int)V.Rot], warp = _values[(int)V.Warp];
            double cx = _values[(int)V.Cx], cy = _values[(int)V.Cy], dx = _values[(int)V.Dx], dy = _values[(int)V.Dy];
            double sx = _values[(int)V.Sx], sy = _values[(int)V.Sy];

            if (pixelValues != null)
            {
                // Position goes to the equations as 0..1 coordinates with y flipped: the top edge,
                // clip y = 1, becomes y = 0.
                pixelValues[_pixelX] = x * 0.5 + 0.5;
                pixelValues[_pixelY] = -y * 0.5 + 0.5;
                pixelValues[_pixelRad] = rad;
                pixelValues[_pixelAng] = _meshAng[vertex];
                // All ten warp variables are rewritten for every vertex, overwriting what the
                // previous vertex's equations left there.
                for (int i = 0; i < _pixelWarp.Length; i++)
                    pixelValues[_pixelWarp[i]] = _values[i];

                _perPixel!.Run();
                // A non-finite per-pixel result keeps the per-frame value for that vertex.
                zoom = Safe(pixelValues[_pixelWarp[0]], zoom);
                zoomExp = Safe(pixelValues[_pixelWarp[1]], zoomExp);
                rot = Safe(pixelValues[_pixelWarp[2]], rot);
                warp = Safe(pixelValues[_pixelWarp[3]], warp);
                cx = Safe(pixelValues[_pixelWarp[4]], cx);
                cy = Safe(pixelValues[_pixelWarp[5]], cy);
                dx = Safe(pixelValues[_pixelWarp[6]], dx);
                dy = Safe(pixelValues[_pixelWarp[7]], dy);
                sx = Safe(pixelValues[_pixelWarp[8]], sx);
                sy = Safe(pixelValues[_pixelWarp[9]], sy);
            }

            // The zoom is raised to zoomExp^(2·rad − 1), so zoomExp bends the zoom across the
            // radius. With zoom 1.1 and zoomExp 1 the weight is 1.1 everywhere; a zero zoom is
            // replaced by 1e-6.
            double weight = Math.Pow(Math.Abs(zoom) < 1e-6 ? 1e-6 : zoom, Math.Pow(zoomExp, rad * 2 - 1));
            // Sampling nearer the center (invert ≈ 0.909 for zoom 1.1) makes the previous image
            // grow; a non-finite or tiny weight disables zoom for that vertex.
            double invert = double.IsFinite(weight) && Math.Abs(weight) > 1e-6 ? 1 / weight : 1;

            // Moves into texture space with the aspect applied, so zoom, stretch, warp and
            // rotation act in screen-proportional units around the center.
            double sampleX = x * 0.5 * aspectX * invert + 0.5;
            double sampleY = -y * 0.5 * aspectY * invert + 0.5;
            // The center cx, cy is carried into the same aspect-scaled space as the sample point.
            double centerX = (cx - 0.5) * aspectX + 0.5;
            double centerY = (cy - 0.5) * aspectY + 0.5;
            // Stretch divides the distance from the center, so sx 2 samples half as far out and
            // widens the image; a near-zero stretch becomes 1e-6.
            sampleX = (sampleX - centerX) / (Math.Abs(sx) < 1e-6 ? 1e-6 : sx) + centerX;
            sampleY = (sampleY - centerY) / (Math.Abs(sy) < 1e-6 ? 1e-6 : sy) + centerY;

            // Four sinusoids with time-varying frequencies displace the sample, each by up to warp
            // × 0.0035; warp 1 moves a point by at most 0.007 per axis.
            if (warp != 0)
            {
                double amount = warp * 0.0035;
                sampleX += amount * Math.Sin(animSpeed * 0.333 + warpScale * (x * f0 - y * f3));
                sampleY += amount * Math.Cos(animSpeed * 0.375 - warpScale * (x * f2 + y * f1));
                sampleX += amount * Math.Cos(animSpeed * 0.753 - warpScale * (x * f1 - y * f2));
                sampleY += amount * Math.Sin(animSpeed * 0.825 + warpScale * (x * f0 + y * f3));
            }

            // Rotates the sample by rot radians about the center, still in aspect-scaled space.
            if (rot != 0)
            {
                double cos = Math.Cos(rot), sin = Math.Sin(rot);
                double relX = sampleX - centerX, relY = sampleY - centerY;
                sampleX = relX * cos - relY * sin + centerX;
                sampleY = relX * sin + relY * cos + centerY;
            }

            // Undoes the aspect scaling and subtracts the translation, so a positive dx samples
            // further left and the image drifts right.
            sampleX = (sampleX - 0.5) / aspectX + 0.5 - dx;
            sampleY = (sampleY - 0.5) / aspectY + 0.5 - dy;

            // Only the displaced coordinates at offsets 2 and 3 change per frame; the other six
            // floats come from LayOutMesh.
            int o = vertex * MeshFloatsPerVertex;
            // A non-finite sample falls back to the undisplaced coordinate, leaving that vertex
            // unmoved.
            mesh[o + 2] = (float)(double.IsFinite(sampleX) ? sampleX : x * 0.5 + 0.5);
            mesh[o + 3] = (float)(double.IsFinite(sampleY) ? sampleY : -y * 0.5 + 0.5);
        }
    }

    /// <summary>
    /// Lays out (w + 1) × (h + 1) vertices row by row from the top, for example 8×6 cells give 63
    /// vertices and 504 floats.
    /// </summary>
    private void LayOutMesh(int meshWidth, int meshHeight)
    {
        _meshWidth = meshWidth;
        _meshHeight = meshHeight;
        _layoutAspectX = _aspectX;
        _layoutAspectY = _aspectY;

        int count = (meshWidth + 1) * (meshHeight + 1);
        _meshX = new double[count];
        _meshY = new double[count];
        _meshRad = new double[count];
        _meshAng = new double[count];
        Mesh = new float[count * MeshFloatsPerVertex];

        for (int y = 0; y <= meshHeight; y++)
        {
            for (int x = 0; x <= meshWidth; x++)
            {
                int vertex = y * (meshWidth + 1) + x;
                // px runs −1 to 1 left to right, py 1 to −1 top to bottom.
                double px = x / (double)meshWidth * 2 - 1;
                double py = 1 - y / (double)meshHeight * 2;
                _meshX[vertex] = px;
                _meshY[vertex] = py;
                // Aspect-corrected distance from the center times 1/√2, so at aspect 1 a corner
                // has radius √2 × 0.7071 ≈ 1.
                _meshRad[vertex] = Math.Sqrt(px * px * _aspectX * _aspectX + py * py * _aspectY * _aspectY) * 0.7071067;
                // Angle measured in the same aspect-corrected space as the radius.
                _meshAng[vertex] = Math.Atan2(py * _aspectY, px * _aspectX);

                // Position, undisplaced texture coordinates, radius and angle.
                int o = vertex * MeshFloatsPerVertex;
                Mesh[o] = (float)px;
                Mesh[o + 1] = (float)py;
                Mesh[o + 4] = (float)(px * 0.5 + 0.5);
                Mesh[o + 5] = (float)(-py * 0.5 + 0.5);
                Mesh[o + 6] = (float)_meshRad[vertex];
                Mesh[o + 7] = (float)_meshAng[vertex];
            }
        }
    }

    /// <summary>
    /// Bilinearly interpolates the displaced texture coordinates at a 0..1 point. With an
    /// 8-cell-wide mesh, x = 0.3 gives 2.4, so corner 2 with fraction 0.4. The corner is capped at
    /// width − 1, so x = 1 uses the last cell with fraction 1 rather than reading past the row.
    /// </summary>
    private (double X, double Y) SourceAt(double x, double y)
    {
        double sampleX = Math.Clamp(x, 0, 1) * _meshWidth;
        double sampleY = Math.Clamp(y, 0, 1) * _meshHeight;
        int cornerX = Math.Min((int)sampleX, _meshWidth - 1);
        int cornerY = Math.Min((int)sampleY, _meshHeight - 1);
        double fractionX = sampleX - cornerX;
        double fractionY = sampleY - cornerY;
        int topLeft = cornerY * (_meshWidth + 1) + cornerX;
        // topLeft+1 is the next vertex in the same row, and bottomLeft is the same column in the
        // next row.
        int topRight = topLeft + 1, bottomLeft = topLeft + _meshWidth + 1, bottomRight = bottomLeft + 1;

        // Reads one float of a vertex: offset 2 is the displaced u, offset 3 the displaced v.
        double Read(int vertex, int offset) => Mesh[vertex * MeshFloatsPerVertex + offset];

        double sourceX =
            (Read(topLeft, 2) * (1 - fractionX) + Read(topRight, 2) * fractionX) * (1 - fractionY) +
            (Read(bottomLeft, 2) * (1 - fractionX) + Read(bottomRight, 2) * fractionX) * fractionY;
        double sourceY =
            (Read(topLeft, 3) * (1 - fractionX) + Read(topRight, 3) * fractionX) * (1 - fractionY) +
            (Read(bottomLeft, 3) * (1 - fractionX) + Read(bottomRight, 3) * fractionX) * fractionY;
        return (sourceX, sourceY);
    }

    /// <summary>Arrows showing the direction the previous frame appears to come from.</summary>
    private void DrawMotionVectors()
    {
        double a = this[V.MvA];
        // The counts are limited so a bad value cannot make the buffers enormous.
        int columns = (int)Math.Min(this[V.MvX], 64), rows = (int)Math.Min(this[V.MvY], 48);
        // Nothing is drawn when alpha is at most 0.001 or either count truncates below 1, for
        // example mv_x 0.8.
        if (a <= 0.001 || columns < 1 || rows < 1) return;

        var color = MilkColor.From(this[V.MvR], this[V.MvG], this[V.MvB], a);
        double length = this[V.MvL];
        // Motion vectors blend normally, not additively.
        Geometry.Use(false);
        for (int y = 0; y < rows; y++)
        for (int x = 0; x < columns; x++)
        {
            // Tails sit a quarter cell into each grid cell, shifted by mv_dx and mv_dy; with 12
            // columns the first tail is at x = 0.0208. Tails pushed outside 0..1 are skipped.
            double tailX = (x + 0.25) / columns + this[V.MvDx];
            double tailY = (y + 0.25) / rows + this[V.MvDy];
            if (tailX < 0 || tailX > 1 || tailY < 0 || tailY > 1) continue;

            // Where the previous frame comes from is the source of the vertex near that point.
            var (sourceX, sourceY) = SourceAt(tailX, tailY);
            // Converts the tail from texture space to clip space, flipping y.
            double x1 = tailX * 2 - 1, y1 = 1 - tailY * 2;
            // The arrow follows the displacement between the point and where the mesh samples it
            // from, doubled into clip units and scaled by mv_l; y is subtracted because clip y
            // points up.
            double x2 = x1 + (tailX - sourceX) * 2 * length;
            double y2 = y1 - (tailY - sourceY) * 2 * length;
            Geometry.Line((float)x1, (float)y1, color, (float)x2, (float)y2, color, Geometry.LineWidth);
        }
    }

    private void DrawWave(double time, MilkAudio audio)
    {
        // With volume modulation, alpha scales linearly from 0 at the start volume to 1 at the end
        // volume: start 0.75, end 0.95 and vol 0.85 halve it. The span is floored at 0.001.
        double alpha = _values[(int)V.WaveA];
        if (_values[(int)V.ModWaveAlphaByVolume] != 0)
        {
            double start = _values[(int)V.ModWaveAlphaStart], end = _values[(int)V.ModWaveAlphaEnd];
            alpha *= Math.Clamp((audio.Vol - start) / Math.Max(end - start, 0.001), 0, 1);
        }

        // The mode is truncated, taken as absolute and wrapped into 0..7: −3 gives 3, 9 gives 1
        // and 2.7 gives 2.
        int mode = (int)Math.Abs(_values[(int)V.WaveMode]) % 8;
        // Mode 3 fades with treble: treb 1 gives half alpha, and treb √2 or more gives full alpha.
        if (mode == 3) alpha *= Math.Clamp(audio.Treb * audio.Treb * 0.5, 0, 1);
        if (alpha < 0.001) return;

        double r = Math.Clamp(_values[(int)V.WaveR], 0, 1);
        double g = Math.Clamp(_values[(int)V.WaveG], 0, 1);
        double b = Math.Clamp(_values[(int)V.WaveB], 0, 1);
        // Brightening scales the color so its largest channel is 1: (0.2, 0.4, 0.1) becomes (0.5,
        // 1, 0.25). Near-black colors are left alone.
        if (_values[(int)V.WaveBrighten] != 0)
        {
            double peak = Math.Max(r, Math.Max(g, b));
            if (peak > 0.01) { r /= peak; g /= peak; b /= peak; }
        }
        var color = MilkColor.From(r, g, b, alpha);

        double scale = _values[(int)V.WaveScale];
        // Smoothing stops at 0.98, where each output still takes 2% of its new sample.
        double smoothing = Math.Clamp(_values[(int)V.WaveSmoothing], 0, 0.98);
        const int sampleCount = 576;
        // Smooth reads and writes the first 576 samples of each channel.
        Smooth(audio.WaveLeft, _waveL, sampleCount, scale, smoothing);
        Smooth(audio.WaveRight, _waveR, sampleCount, scale, smoothing);

        // wave_x and wave_y are 0..1 positions mapped to clip-space offsets from −1 to 1.
        double dx = _values[(int)V.WaveX] * 2 - 1;
        double dy = _values[(int)V.WaveY] * 2 - 1;
        double mystery = _values[(int)V.WaveMystery];
        double aspectX = _aspectX, aspectY = _aspectY;
        int count = 0;
        bool loop = false;

        switch (mode)
        {
            // Mode 0 draws a closed ring of 288 points with its radius driven by the right
            // channel. Over the first 28 points the radius blends from the sample half a buffer
            // later, so point 0 uses sample 288, which follows sample 287 at the end of the ring
            // and hides the seam.
            case 0:
                count = sampleCount / 2;
                loop = true;
                for (int i = 0; i < count; i++)
                {
                    double radius = 0.5 + 0.4 * _waveR[i] + mystery;
                    int edge = count / 10;
                    if (i < edge)
                    {
                        double blend = 0.5 - 0.5 * Math.Cos(i / (double)edge * Math.PI);
                        radius = (0.5 + 0.4 * _waveR[i + count] + mystery) * (1 - blend) + radius * blend;
                    }
                    // The ring turns slowly with time, at 0.2 radians per second.
                    double angle = (double)i / count * Math.PI * 2 + time * 0.2;
                    // x takes aspectY and y takes aspectX, so the ring stays round on a wide or
                    // tall screen.
                    _xs[i] = (float)(radius * Math.Cos(angle) * aspectY + dx);
                    _ys[i] = (float)(radius * Math.Sin(angle) * aspectX + dy);
                }
                break;
            // Mode 1 draws an open curve of 288 points: radius from the right channel and angle
            // from the left channel 32 samples later, spun by time.
            case 1:
                count = sampleCount / 2;
                for (int i = 0; i < count; i++)
                {
                    double radius = 0.53 + 0.43 * _waveR[i] + mystery;
                    double angle = _waveL[i + 32] * Math.PI * 0.5 + time * 2.3;
                    _xs[i] = (float)(radius * Math.Cos(angle) * aspectY + dx);
                    _ys[i] = (float)(radius * Math.Sin(angle) * aspectX + dy);
                }
                break;
            // Modes 2 and 3 plot the right channel against the left channel 32 samples later, 544
            // points; mode 3 only differs in its treble-faded alpha.
            case 2:
            case 3:
                count = sampleCount - 32;
                for (int i = 0; i < count; i++)
                {
                    _xs[i] = (float)(_waveR[i] * aspectY + dx);
                    _ys[i] = (float)(_waveL[i + 32] * aspectX + dy);
                }
                break;
            // Mode 4 draws 551 points across the screen. From the third point on, each is blended
            // toward a straight-line continuation of the previous two, by 0.7 at mystery 0, 0.45
            // at −1 and 0.95 at 1.
            case 4:
                count = sampleCount - 25;
                double blendTo = 0.45 + 0.5 * (mystery * 0.5 + 0.5);
                double blendFrom = 1 - blendTo;
                for (int i = 0; i < count; i++)
                {
                    double sampleX = -1 + 2.0 * i / count + _waveL[i + 25] * 0.44;
                    double sampleY = _waveL[i] * 0.47 + dy;
                    if (i > 1)
                    {
                        sampleX = sampleX * blendFrom + blendTo * (_xs[i - 1] * 2.0 - _xs[i - 2]);
                        sampleY = sampleY * blendFrom + blendTo * (_ys[i - 1] * 2.0 - _ys[i - 2]);
                    }
                    _xs[i] = (float)sampleX;
                    _ys[i] = (float)sampleY;
                }
                break;
            // Mode 5 draws 544 points built from products of the two channels, rotated by the
            // angle time × 0.3; rotation and phase hold its cosine and sine.
            case 5:
                count = sampleCount - 32;
                double rotation = Math.Cos(time * 0.3), phase = Math.Sin(time * 0.3);
                for (int i = 0; i < count; i++)
                {
                    float sampleX = (float)(_waveR[i] * _waveL[i + 32] + _waveL[i] * _waveR[i + 32]);
                    float sampleY = (float)(_waveR[i] * _waveR[i] - _waveL[i + 32] * _waveL[i + 32]);
                    _xs[i] = (float)((sampleX * rotation - sampleY * phase) * aspectY + dx);
                    _ys[i] = (float)((sampleX * phase + sampleY * rotation) * aspectX + dy);
                }
                break;
            // Modes 6 and 7 draw straight lines of 256 points per channel: mode 6 one line from
            // the left channel, mode 7 left and right lines offset by plus and minus wave_y × 0.5.
            // Each line is its own strip, so this case draws and returns instead of reaching the
            // shared strip below.
            default:
            {
                // The line runs across the screen, displaced by the samples, then turned by
                // the mystery angle.
                count = 256;
                // mystery 1 turns the line by 90 degrees, making it vertical.
                double angle = mystery * Math.PI * 0.5;
                double cos = Math.Cos(angle), sin = Math.Sin(angle);
                int lines = mode == 7 ? 2 : 1;
                for (int line = 0; line < lines; line++)
                {
                    float[] samples = line == 0 ? _waveL : _waveR;
                    double offset = mode == 7 ? (line == 0 ? 1 : -1) * (_values[(int)V.WaveY] * 0.5) : 0;
                    // The base point moves along the line's normal, so wave_x shifts the line
                    // sideways relative to its own direction.
                    double baseX = -sin * (dx + offset), baseY = cos * (dx + offset);

                    for (int i = 0; i < count; i++)
                    {
                        // Points span −1.5 to 1.5, so the line runs past both screen edges at any
                        // angle.
                        double across = (i / (double)(count - 1) * 2 - 1) * 1.5;
                        double rise = samples[i] * 0.25;
                        _xs[i] = (float)(baseX + cos * across - sin * rise);
                        _ys[i] = (float)(baseY + sin * across + cos * rise);
                        _colors[i] = color;
                    }

                    Geometry.Use(_values[(int)V.WaveAdditive] != 0);
                    Geometry.Strip(_xs, _ys, _colors, count, false,
                        _values[(int)V.WaveUseDots] != 0, _values[(int)V.WaveThick] != 0);
                }
                return;
            }
        }

        // Every remaining mode draws one strip in the wave's single color; only mode 0 closes it
        // into a loop.
        for (int i = 0; i < count; i++) _colors[i] = color;
        Geometry.Use(_values[(int)V.WaveAdditive] != 0);
        Geometry.Strip(_xs, _ys, _colors, count, loop,
            _values[(int)V.WaveUseDots] != 0, _values[(int)V.WaveThick] != 0);
    }

    /// <summary>Exponential smoothing of the scaled samples.</summary>
    private static void Smooth(float[] source, float[] destination, int count, double scale, double smoothing)
    {
        // Seeding with the first scaled sample starts the output there instead of ramping up from
        // zero. Each source[i] is read before destination[i] is written, so the same array can be
        // both, as WaveRunner does. With smoothing 0.75, each output is 0.75 of the previous one
        // plus 0.25 of the new scaled sample.
        double smoothed = source[0] * scale;
        for (int i = 0; i < count; i++)
        {
            smoothed = smoothed * smoothing + source[i] * scale * (1 - smoothing);
            destination[i] = (float)smoothed;
        }
    }

    /// <summary>A faint dark spot at the center.</summary>
    private void DrawDarkenCenter()
    {
        // A 24-triangle fan of radius 0.05, aspect-corrected, fading from alpha 0.09375 at the
        // center to 0 at the rim.
        if (_values[(int)V.DarkenCenter] == 0) return;

        var inner = new MilkColor(0, 0, 0, 0.09375f);
        var outer = new MilkColor(0, 0, 0, 0);
        Geometry.Use(false);
        const int sides = 24;
        for (int i = 0; i < sides; i++)
        {
            double a1 = i / (double)sides * Math.PI * 2;
            double a2 = (i + 1) / (double)sides * Math.PI * 2;
            Geometry.Triangle(0, 0, inner,
                (float)(Math.Cos(a1) * 0.05 * _aspectY), (float)(Math.Sin(a1) * 0.05 * _aspectX), outer,
                (float)(Math.Cos(a2) * 0.05 * _aspectY), (float)(Math.Sin(a2) * 0.05 * _aspectX), outer);
        }
    }

    private void DrawBorders()
    {
        // Sizes are clamped to [0, 0.5] and doubled into clip units. ob_size 0.01 gives an outer
        // band from 1 in to 0.98, and ib_size 0.01 an inner band from 0.98 in to 0.96.
        double outer = Math.Clamp(this[V.ObSize], 0, 0.5) * 2;
        double inner = Math.Clamp(this[V.IbSize], 0, 0.5) * 2;
        Border(1, 1 - outer, MilkColor.From(this[V.ObR], this[V.ObG], this[V.ObB], this[V.ObA]));
        Border(1 - outer, 1 - outer - inner, MilkColor.From(this[V.IbR], this[V.IbG], this[V.IbB], this[V.IbA]));
    }

    /// <summary>
    /// Draws a square ring: top and bottom strips span the full width, and the side strips fill the
    /// gap between them. Nothing is drawn for a nearly transparent color or a ring thinner than
    /// 1e-5, and a negative inner edge is raised to 0 so the ring can cover the whole screen.
    /// </summary>
    private void Border(double outside, double inside, MilkColor color)
    {
        if (color.A < 0.001 || outside - inside < 0.00001) return;
        inside = Math.Max(inside, 0);
        float outer = (float)outside, inn = (float)inside;
        Geometry.Use(false);
        Geometry.Rectangle(-outer, inn, outer, outer, color);
        Geometry.Rectangle(-outer, -outer, outer, -inn, color);
        Geometry.Rectangle(-outer, -inn, -inn, inn, color);
        Geometry.Rectangle(inn, -inn, outer, inn, color);
    }

    /// <summary>Fills the shader constants for this frame.</summary>
    private void WriteConstants(MilkFrameInput input, MilkAudio audio, int width, int height)
    {
        // Register map: 0 aspect, 1 pixel size, 2 time, fps, frame and progress, 3 and 4 audio, 5
        // fresh random values, 6 per-runner random values, 7 to 10 roaming values, 11 to 18 q, 19
        // to 23 blur, post-processing and mesh values, 24 to 27 colors and 28 to 123 rotations.
        var constants = Constants;
        double time = input.Time;

        // The reciprocals are finite because both aspects lie in (0, 1], since width and height
        // are at least 1.
        Set(constants, 0, _aspectX, _aspectY, 1 / _aspectX, 1 / _aspectY);
        Set(constants, 1, width, height, 1.0 / width, 1.0 / height);
        Set(constants, 2, time, _fps, _frameNumber, Math.Clamp(input.Progress, 0, 1));
        Set(constants, 3, audio.Bass, audio.Mid, audio.Treb, audio.Vol);
        Set(constants, 4, audio.BassAtt, audio.MidAtt, audio.TrebAtt, audio.VolAtt);
        // Register 5 changes every frame, whereas register 6 holds the values picked once when the
        // runner was created.
        Set(constants, 5, _random.NextDouble(), _random.NextDouble(), _random.NextDouble(), _random.NextDouble());
        Set(constants, 6, _randPreset[0], _randPreset[1], _randPreset[2], _randPreset[3]);

        // Registers 7 and 8 use the same speeds and phases with cosine and sine, so paired
        // components trace circles; registers 9 and 10 do the same at much slower speeds.
        Set(constants, 7,
            Roam(Math.Cos, time, 0.329, 1.2), Roam(Math.Cos, time, 1.293, 3.9),
            Roam(Math.Cos, time, 5.070, 2.5), Roam(Math.Cos, time, 20.051, 5.4));
        Set(constants, 8,
            Roam(Math.Sin, time, 0.329, 1.2), Roam(Math.Sin, time, 1.293, 3.9),
            Roam(Math.Sin, time, 5.070, 2.5), Roam(Math.Sin, time, 20.051, 5.4));
        Set(constants, 9,
            Roam(Math.Cos, time, 0.005, 1.2), Roam(Math.Cos, time, 0.008, 3.9),
            Roam(Math.Cos, time, 0.013, 2.5), Roam(Math.Cos, time, 0.022, 5.4));
        Set(constants, 10,
            Roam(Math.Sin, time, 0.005, 1.2), Roam(Math.Sin, time, 0.008, 3.9),
            Roam(Math.Sin, time, 0.013, 2.5), Roam(Math.Sin, time, 0.022, 5.4));

        // Four q values per register: q1 to q4 land in register 11 and q29 to q32 in register 18.
        for (int i = 0; i < QCount; i += 4)
            Set(constants, 11 + i / 4, _q[i], _q[i + 1], _q[i + 2], _q[i + 3]);

        var (blur1Min, blur1Max) = BlurRange(V.B1n, V.B1x);
        var (blur2Min, blur2Max) = BlurRange(V.B2n, V.B2x);
        var (blur3Min, blur3Max) = BlurRange(V.B3n, V.B3x);
        Set(constants, 19, blur1Min, blur1Max, blur2Min, blur2Max);
        Set(constants, 20, blur3Min, blur3Max,
            Math.Clamp(this[V.Decay], 0, 1), Math.Max(this[V.Gamma], 0));
        Set(constants, 21,
            Math.Abs(this[V.EchoZoom]) < 0.001 ? 1 : this[V.EchoZoom],
            Math.Clamp(this[V.EchoAlpha], 0, 1),
            (int)Math.Abs(this[V.EchoOrient]) % 4, this[V.FShader]);
        Set(constants, 22,
            this[V.Brighten] != 0 ? 1 : 0, this[V.Darken] != 0 ? 1 : 0,
            this[V.Solarize] != 0 ? 1 : 0, this[V.Invert] != 0 ? 1 : 0);
        // These mesh sizes are the clamped layout sizes, unlike the requested meshx and meshy
        // inputs.
        Set(constants, 23, Wrap ? 1 : 0, _meshWidth, _meshHeight, this[V.B1ed]);

        // Colors that move along together.
        for (int i = 0; i < 4; i++)
        {
            // Each channel swings between 0.3 and 0.9. Dividing by the largest channel and mapping
            // through 0.5 + 0.5x keeps the strongest channel at 1 and the others between about
            // 0.67 and 1.
            double red = 0.6 + 0.3 * Math.Sin(time * 30 * 0.0143 + 3 + i * 21 + _randStart[3]);
            double green = 0.6 + 0.3 * Math.Sin(time * 30 * 0.0107 + 1 + i * 13 + _randStart[1]);
            double blue = 0.6 + 0.3 * Math.Sin(time * 30 * 0.0129 + 6 + i * 9 + _randStart[2]);
            double peak = Math.Max(red, Math.Max(green, blue));
            Set(constants, 24 + i, 0.5 + 0.5 * red / peak, 0.5 + 0.5 * green / peak, 0.5 + 0.5 * blue / peak, 1);
        }

        WriteRotations(constants, time);
    }

    /// <summary>
    /// Both ends are clamped to [−10, 10], and a range narrower than 0.1 is widened around its
    /// midpoint. Min 0.5 and max 0.52 give 0.46 and 0.56, and an inverted min 1 and max 0 gives
    /// 0.45 and 0.55.
    /// </summary>
    private (double Min, double Max) BlurRange(V min, V max)
    {
        double low = Math.Clamp(this[min], -10, 10);
        double high = Math.Clamp(this[max], -10, 10);
        if (high - low < 0.1)
        {
            double middle = (low + high) * 0.5;
            low = middle - 0.05;
            high = middle + 0.05;
        }
        return (low, high);
    }

    /// <summary>A slowly wandering value in the range 0 to 1.</summary>
    private static double Roam(Func<double, double> wave, double time, double speed, double phase)
        => 0.5 + 0.5 * wave(time * speed + phase);

    /// <summary>
    /// Set s uses speed index s / 4: sets 0 to 3 stay fixed, sets 4 to 19 turn at 0.03, 0.12, 0.5
    /// and 2, and sets 20 to 23 are random every frame. Each set takes four registers from 28, so
    /// set 23 ends at register 123.
    /// </summary>
    private void WriteRotations(float[] c, double time)
    {
        // Four sets at each of five speeds, then four that change at random every frame.
        double[] speeds = { 0, 0.03, 0.12, 0.5, 2 };
        for (int set = 0; set < 24; set++)
        {
            int speed = set / 4;
            // Fractions 0 to 2 set the starting angles and 3 to 5 offset the speeds, so sets
            // sharing a speed still move differently.
            var phases = _rotationPhases.AsSpan(set * 6, 6);
            double xAngle, yAngle, zAngle, xSpeed, ySpeed, zSpeed;
            if (speed == 5)
            {
                xAngle = _random.NextDouble() * Math.PI * 2;
                yAngle = _random.NextDouble() * Math.PI * 2;
                zAngle = _random.NextDouble() * Math.PI * 2;
                xSpeed = _random.NextDouble() * 2 - 1;
                ySpeed = _random.NextDouble() * 2 - 1;
                zSpeed = _random.NextDouble() * 2 - 1;
            }
            else
            {
                double scaled = time * speeds[speed];
                xAngle = phases[0] * Math.PI * 2 + scaled * (0.5 + phases[3]);
                yAngle = phases[1] * Math.PI * 2 + scaled * (0.5 + phases[4]);
                zAngle = phases[2] * Math.PI * 2 + scaled * (0.5 + phases[5]);
                xSpeed = Math.Cos(scaled * (0.7 + phases[4]) + phases[0] * 6.28);
                ySpeed = Math.Cos(scaled * (0.7 + phases[5]) + phases[1] * 6.28);
                zSpeed = Math.Cos(scaled * (0.7 + phases[3]) + phases[2] * 6.28);
            }

            // The three registers below hold the combined rotation about the x, y and z axes for
            // these angles, one row per register with w = 0.
            double cx = Math.Cos(xAngle), sx = Math.Sin(xAngle);
            double cy = Math.Cos(yAngle), sy = Math.Sin(yAngle);
            double cz = Math.Cos(zAngle), sz = Math.Sin(zAngle);

            // The rotation matrix in three registers, the speeds in the fourth.
            int register = 28 + set * 4;
            Set(c, register, cy * cz, cy * sz, -sy, 0);
            Set(c, register + 1, sx * sy * cz - cx * sz, sx * sy * sz + cx * cz, sx * cy, 0);
            Set(c, register + 2, cx * sy * cz + sx * sz, cx * sy * sz - sx * cz, cx * cy, 0);
            // Each speed component lies in [−1, 1], from a cosine or from the random range.
            Set(c, register + 3, xSpeed, ySpeed, zSpeed, 0);
        }
    }

    /// <summary>
    /// Register r occupies floats 4r to 4r + 3, narrowed from double to float.
    /// </summary>
    private static void Set(float[] constants, int register, double x, double y, double z, double w)
    {
        int offset = register * 4;
        constants[offset] = (float)x;
        constants[offset + 1] = (float)y;
        constants[offset + 2] = (float)z;
        constants[offset + 3] = (float)w;
    }

    /// <summary>
    /// Compiles a block of equations, collecting the compiler's warnings. A block that fails
    /// to compile is left out and runs as an empty block.
    /// </summary>
    private EelCode CompileBlock(string code, EelContext context, string label)
    {
        // Empty or whitespace code gives an empty block and no warning. Repeated warnings are
        // collapsed and each is prefixed with the block label. Only EelException is caught; any
        // other exception from the compiler propagates to the caller.
        if (string.IsNullOrWhiteSpace(code)) return EelCode.Empty(context);
        var warnings = new List<string>();
        try
        {
            var block = EelCompiler.Compile(code, context, warnings);
            _warnings.AddRange(warnings.Distinct().Select(warning => $"{label}: {warning}"));
            return block;
        }
        catch (EelException exception)
        {
            _warnings.Add($"{label} were left out: {exception.Message}");
            return EelCode.Empty(context);
        }
    }

    /// <summary>
    /// Each name becomes one slot in the given context, in order, so the result stays parallel to
    /// the name list.
    /// </summary>
    private static int[] Indices(EelContext context, IEnumerable<string> names)
        => names.Select(context.Index).ToArray();

    /// <summary>
    /// slots and from are parallel; from must have at least as many entries as slots.
    /// </summary>
    private static void Write(double[] values, int[] slots, double[] from)
    {
        for (int i = 0; i < slots.Length; i++) values[slots[i]] = from[i];
    }

    /// <summary>
    /// NaN and both infinities give the fallback, so equation results never push non-finite numbers
    /// into the mesh, geometry or constants.
    /// </summary>
    private static double Safe(double value, double fallback) => double.IsFinite(value) ? value : fallback;

    /// <summary>
    /// The order must match the indices SetInputs writes.
    /// </summary>
    private static readonly string[] InputNames =
        { "time", "fps", "frame", "progress", "bass", "mid", "treb", "bass_att", "mid_att", "treb_att", "vol", "vol_att",
          "meshx", "meshy", "pixelsx", "pixelsy", "aspectx", "aspecty" };

    /// <summary>
    /// Per-frame variables: the name the equations use, the name a preset file may store the
    /// value under instead, and the default.
    /// </summary>
    private static readonly (string ProjectM, string Legacy, double Default)[] FrameVariables =
    {
        ("zoom", "zoom", 1), ("zoomexp", "fzoomexponent", 1), ("rot", "rot", 0),
        ("warp", "warp", 1), ("cx", "cx", 0.5), ("cy", "cy", 0.5), ("dx", "dx", 0), ("dy", "dy", 0),
        ("sx", "sx", 1), ("sy", "sy", 1),

        ("decay", "fdecay", 0.98), ("gamma", "fgammaadj", 2),
        ("echo_zoom", "fvideoechozoom", 2), ("echo_alpha", "fvideoechoalpha", 0),
        ("echo_orient", "nvideoechoorientation", 0),
        ("wave_mode", "nwavemode", 0), ("wave_additive", "badditivewaves", 0),
        ("wave_usedots", "bwavedots", 0), ("wave_thick", "bwavethick", 0),
        ("modwavealphabyvolume", "bmodwavealphabyvolume", 0), ("wave_brighten", "bmaximizewavecolor", 1),
        ("wrap", "btexwrap", 1), ("darken_center", "bdarkencenter", 0),
        ("red_blue", "bredbluestereo", 0), ("brighten", "bbrighten", 0), ("darken", "bdarken", 0),
        ("solarize", "bsolarize", 0), ("invert", "binvert", 0),

        ("wave_a", "fwavealpha", 0.8), ("wave_scale", "fwavescale", 1),
        ("wave_smoothing", "fwavesmoothing", 0.75), ("wave_mystery", "fwaveparam", 0),
        ("modwavealphastart", "fmodwavealphastart", 0.75), ("modwavealphaend", "fmodwavealphaend", 0.95),
        ("warpanimspeed", "fwarpanimspeed", 1), ("warpscale", "fwarpscale", 1),
        ("fshader", "fshader", 0),

        ("wave_r", "wave_r", 1), ("wave_g", "wave_g", 1), ("wave_b", "wave_b", 1),
        ("wave_x", "wave_x", 0.5), ("wave_y", "wave_y", 0.5),

        ("ob_size", "ob_size", 0.01), ("ob_r", "ob_r", 0), ("ob_g", "ob_g", 0), ("ob_b", "ob_b", 0), ("ob_a", "ob_a", 0),
        ("ib_size", "ib_size", 0.01), ("ib_r", "ib_r", 0.25), ("ib_g", "ib_g", 0.25), ("ib_b", "ib_b", 0.25), ("ib_a", "ib_a", 0),

        ("mv_x", "nmotionvectorsx", 12), ("mv_y", "nmotionvectorsy", 9), ("mv_dx", "mv_dx", 0), ("mv_dy", "mv_dy", 0),
        ("mv_l", "mv_l", 0.9), ("mv_r", "mv_r", 1), ("mv_g", "mv_g", 1), ("mv_b", "mv_b", 1), ("mv_a", "mv_a", 0),

        ("b1n", "b1n", 0), ("b2n", "b2n", 0), ("b3n", "b3n", 0),
        ("b1x", "b1x", 1), ("b2x", "b2x", 1), ("b3x", "b3x", 1), ("b1ed", "b1ed", 0.25),
    };

    /// <summary>
    /// Shape values are looked up only under the file name, and the order matches the indices
    /// DrawOne reads: 0 to 9 geometry and flags, 10 to 13 the center color, 14 to 17 the rim color
    /// and 18 to 21 the border color.
    /// </summary>
    private static readonly (string Name, string Legacy, double Default)[] ShapeVariables =
    {
        ("x", "x", 0.5), ("y", "y", 0.5), ("rad", "rad", 0.1), ("ang", "ang", 0),
        ("tex_ang", "tex_ang", 0), ("tex_zoom", "tex_zoom", 1), ("sides", "sides", 4),
        ("textured", "textured", 0), ("additive", "additive", 0), ("thick", "thickoutline", 0),
        ("r", "r", 1), ("g", "g", 0), ("b", "b", 0), ("a", "a", 1),
        ("r2", "r2", 0), ("g2", "g2", 1), ("b2", "b2", 0), ("a2", "a2", 0),
        ("border_r", "border_r", 1), ("border_g", "border_g", 1), ("border_b", "border_b", 1),
        ("border_a", "border_a", 0.1),
    };

    /// <summary>The equations of a custom wave, with their own context, run once per frame.</summary>
    private sealed class WaveRunner
    {
        /// <summary>
        /// Each wave runner reaches into its owner for the inputs, q values, point scratch and
        /// Geometry, so it only works inside its own MilkPresetRunner.
        /// </summary>
        private readonly MilkPresetRunner _owner;
        private readonly MilkCustomWave _wave;
        private readonly EelContext _context;
        private readonly EelCode _init, _perFrame, _perPoint;
        private readonly int[] _inputs, _q, _t;
        private readonly int _r, _g, _b, _a, _samples, _sample, _value1, _value2, _x, _y;
        /// <summary>
        /// t values as init left them, restored before every per-frame run.
        /// </summary>
        private readonly double[] _tAfterInit = new double[TCount];
        /// <summary>
        /// Per-point values for up to 512 samples, smoothed in place before the per-point equations
        /// see them.
        /// </summary>
        private readonly float[] _data1 = new float[512], _data2 = new float[512];

        public WaveRunner(MilkPresetRunner owner, MilkCustomWave wave, EelGlobals globals)
        {
            _owner = owner;
            _wave = wave;
            _context = new EelContext(globals);
            _inputs = Indices(_context, InputNames);
            _q = Indices(_context, Enumerable.Range(1, QCount).Select(i => $"q{i}"));
            _t = Indices(_context, Enumerable.Range(1, TCount).Select(i => $"t{i}"));
            _r = _context.Index("r");
            _g = _context.Index("g");
            _b = _context.Index("b");
            _a = _context.Index("a");
            _samples = _context.Index("samples");
            _sample = _context.Index("sample");
            _value1 = _context.Index("value1");
            _value2 = _context.Index("value2");
            _x = _context.Index("x");
            _y = _context.Index("y");

            // Labels number waves from one, using the wave's own index, so skipped disabled waves
            // keep their numbers.
            string label = $"Custom wave {wave.Index + 1}";
            _init = owner.CompileBlock(wave.Init, _context, $"{label} init equations");
            _perFrame = owner.CompileBlock(wave.PerFrame, _context, $"{label} per-frame equations");
            // With no per-point text _perPoint stays null and Draw keeps the default point
            // positions.
            if (!string.IsNullOrWhiteSpace(wave.PerPoint))
                _perPoint = owner.CompileBlock(wave.PerPoint, _context, $"{label} per-point equations");
        }

        public void Clear() => Array.Clear(_context.Values);

        /// <summary>The wave's own init block, run once when the preset starts.</summary>
        public void Start()
        {
            // Init sees the frame inputs, the init q values and the file's color and sample count,
            // and its t results are kept for every later frame.
            SetCommon(_owner._qAfterInit);
            _init.Run();

            var values = _context.Values;
            for (int i = 0; i < TCount; i++) _tAfterInit[i] = Safe(values[_t[i]], 0);
        }

        /// <summary>
        /// Color and sample count are reset to the file values on every call, so the equations
        /// start from them each time rather than from last frame's results; both default to 1 and
        /// 512.
        /// </summary>
        private void SetCommon(double[] q)
        {
            double[] values = _context.Values;
            Write(values, _inputs, _owner._inputs);
            Write(values, _q, q);
            values[_r] = _wave.Value("r", 1);
            values[_g] = _wave.Value("g", 1);
            values[_b] = _wave.Value("b", 1);
            values[_a] = _wave.Value("a", 1);
            values[_samples] = _wave.Value("samples", 512);
        }

        public void Draw(MilkAudio audio)
        {
            // Per-frame equations get the current q values, then the t values from init.
            SetCommon(_owner._q);
            Write(_context.Values, _t, _tAfterInit);
            _perFrame.Run();

            var values = _context.Values;
            // The sample count comes from the per-frame equations, clamped to 0..512 with
            // non-finite values treated as 0. Fewer than 2 samples draw nothing, which also keeps
            // the samples − 1 divisor below from being zero.
            int samples = (int)Math.Clamp(Safe(values[_samples], 0), 0, 512);
            if (samples < 2) return;

            bool spectrum = _wave.Value("bspectrum", 0) != 0;
            int sep = (int)Math.Clamp(_wave.Value("sep", 0), 0, MaxWavePoints);
            // Waveform data is halved and spectrum data is not, before the file's scaling is
            // applied.
            double scale = _wave.Value("scaling", 1) * (spectrum ? 1 : 0.5);
            double smoothing = Math.Clamp(_wave.Value("smoothing", 0.5), 0, 0.98);
            for (int i = 0; i < samples; i++)
            {
                if (spectrum)
                {
                    // Spectrum samples spread over the first 512 − sep bins, and the second value
                    // reads sep bins further on, capped at bin 511. With 256 samples and sep 0,
                    // sample 128 reads bin 256.
                    int index = (int)(i / (double)samples * (MaxWavePoints - sep));
                    _data1[i] = audio.Spectrum[Math.Min(index, 511)];
                    _data2[i] = audio.Spectrum[Math.Min(index + sep, 511)];
                }
                else
                {
                    // Waveform mode pairs left sample i with right sample i + sep, capped at 575.
                    _data1[i] = audio.WaveLeft[i];
                    _data2[i] = audio.WaveRight[Math.Min(i + sep, 575)];
                }
            }
            MilkPresetRunner.Smooth(_data1, _data1, samples, scale, smoothing);
            MilkPresetRunner.Smooth(_data2, _data2, samples, scale, smoothing);

            // The color left by the per-frame equations is restored before every point, so one
            // point's per-point changes do not carry to the next.
            double r = values[_r], g = values[_g], b = values[_b], a = values[_a];
            var xs = _owner._xs;
            var ys = _owner._ys;
            var colors = _owner._colors;
            for (int i = 0; i < samples; i++)
            {
                // sample runs from 0 at the first point to exactly 1 at the last.
                values[_sample] = i / (double)(samples - 1);
                values[_value1] = _data1[i];
                values[_value2] = _data2[i];
                // Points default to 0.5 plus their values in 0..1 coordinates, converted to clip
                // space after the per-point run.
                values[_x] = 0.5 + _data1[i];
                values[_y] = 0.5 + _data2[i];
                values[_r] = r;
                values[_g] = g;
                values[_b] = b;
                values[_a] = a;
                _perPoint?.Run();
                // A non-finite coordinate falls back to 0.5, which maps to the screen center.
                xs[i] = (float)(Safe(values[_x], 0.5) * 2 - 1);
                ys[i] = (float)(Safe(values[_y], 0.5) * 2 - 1);
                colors[i] = MilkColor.From(values[_r], values[_g], values[_b], values[_a]);
            }

            var geometry = _owner.Geometry;
            // Blending, dots and thickness come from the file's values, not from the equations.
            geometry.Use(_wave.Value("badditive", 0) != 0);
            geometry.Strip(xs, ys, colors, samples, false,
                _wave.Value("busedots", 0) != 0, _wave.Value("bdrawthick", 0) != 0);
        }
    }

    /// <summary>
    /// The equations of a custom shape, with their own context, run once per instance every frame.
    /// </summary>
    private sealed class ShapeRunner
    {
        private readonly MilkPresetRunner _owner;
        private readonly MilkCustomShape _shape;
        private readonly EelContext _context;
        private readonly EelCode _init, _perFrame;
        /// <summary>
        /// _slots and _base run parallel to ShapeVariables.
        /// </summary>
        private readonly int[] _inputs, _q, _t, _slots;
        private readonly double[] _base;
        private readonly int _instance, _instances;
        private readonly double[] _tAfterInit = new double[TCount];

        public ShapeRunner(MilkPresetRunner owner, MilkCustomShape shape, EelGlobals globals)
        {
            _owner = owner;
            _shape = shape;
            _context = new EelContext(globals);
            _inputs = Indices(_context, InputNames);
            _q = Indices(_context, Enumerable.Range(1, QCount).Select(i => $"q{i}"));
            _t = Indices(_context, Enumerable.Range(1, TCount).Select(i => $"t{i}"));
            _slots = Indices(_context, ShapeVariables.Select(v => v.Name));
            _base = ShapeVariables.Select(v => shape.Value(v.Legacy, v.Default)).ToArray();
            _instance = _context.Index("instance");
            _instances = _context.Index("num_inst");

            string label = $"Custom shape {shape.Index + 1}";
            _init = owner.CompileBlock(shape.Init, _context, $"{label} init equations");
            _perFrame = owner.CompileBlock(shape.PerFrame, _context, $"{label} per-frame equations");
        }

        /// <summary>
        /// The instance count comes from the file, clamped to 1..1024; the equations cannot change
        /// it.
        /// </summary>
        private int Instances => (int)Math.Clamp(_shape.Value("num_inst", 1), 1, 1024);

        public void Clear() => Array.Clear(_context.Values);

        /// <summary>
        /// Init runs once for the whole shape with instance set to 0, not once per instance, and
        /// its t results seed every instance of every frame.
        /// </summary>
        public void Start()
        {
            var values = _context.Values;
            Write(values, _inputs, _owner._inputs);
            Write(values, _q, _owner._qAfterInit);
            Write(values, _slots, _base);
            values[_instance] = 0;
            values[_instances] = Instances;

            _init.Run();

            values = _context.Values;
            for (int i = 0; i < TCount; i++) _tAfterInit[i] = Safe(values[_t[i]], 0);
        }

        public void Draw()
        {
            // Each instance resets inputs, q, t, base values and its index before the per-frame
            // run, so only the equations' own extra variables carry over between instances and
            // frames.
            int instances = Instances;
            for (int instance = 0; instance < instances; instance++)
            {
                var values = _context.Values;
                Write(values, _inputs, _owner._inputs);
                Write(values, _q, _owner._q);
                Write(values, _t, _tAfterInit);
                Write(values, _slots, _base);
                values[_instance] = instance;
                values[_instances] = instances;

                _perFrame.Run();
                DrawOne(_context.Values);
            }
        }

        /// <summary>
        /// A non-finite result falls back to the shape's base value for that variable.
        /// </summary>
        private double Read(double[] values, int variable) => Safe(values[_slots[variable]], _base[variable]);
        /// <summary>
        /// A flag counts as on only at magnitude 1 or more, so 0.5 is off.
        /// </summary>
        private static bool IsOn(double value) => Math.Abs(value) >= 1;

        private void DrawOne(double[] values)
        {
            // x and y are 0..1 positions mapped to clip space.
            double x = Read(values, 0) * 2 - 1, y = Read(values, 1) * 2 - 1;
            double radius = Read(values, 2), angle = Read(values, 3), texAngle = Read(values, 4), texZoom = Read(values, 5);
            // Sides are clamped to 3..100, so the sides + 1 outline points fit the 102-float
            // scratch.
            int sides = (int)Math.Clamp(Read(values, 6), 3, 100);
            bool textured = IsOn(Read(values, 7)), additive = IsOn(Read(values, 8)), thick = IsOn(Read(values, 9));

            var fill = MilkColor.From(Read(values, 10), Read(values, 11), Read(values, 12), Read(values, 13));
            var tex = MilkColor.From(Read(values, 14), Read(values, 15), Read(values, 16), Read(values, 17));
            var border = MilkColor.From(Read(values, 18), Read(values, 19), Read(values, 20), Read(values, 21));
            // Nothing is drawn when the center, rim and border colors are all nearly transparent.
            if (fill.A < 0.001 && tex.A < 0.001 && border.A < 0.001) return;

            double aspectX = _owner._aspectX, aspectY = _owner._aspectY;
            var outerXs = _owner._shapeX;
            var outerYs = _owner._shapeY;
            double texZoomSafe = Math.Abs(texZoom) < 0.0001 ? 0.0001 : texZoom;
            var geometry = _owner.Geometry;
            for (int i = 0; i <= sides; i++)
            {
                // The π/4 offset puts corners at 45 degrees, so 4 sides at angle 0 give an
                // axis-aligned square; aspectY on x and aspectX on y keep it square on a
                // non-square screen.
                double a = (double)i / sides * Math.PI * 2 + angle + Math.PI / 4;
                outerXs[i] = (float)(x + radius * Math.Cos(a) * aspectY);
                outerYs[i] = (float)(y + radius * Math.Sin(a) * aspectX);
            }

            // Fill is a triangle fan from the center to the rim, colored from the first color at
            // the center to the second color at the rim.
            if (fill.A >= 0.001 || tex.A >= 0.001)
            {
                geometry.Use(additive, textured);
                for (int i = 0; i < sides; i++)
                {
                    if (textured)
                    {
                        // Texture coordinates sit on a circle around 0.5, 0.5 of radius 0.5 /
                        // tex_zoom, turned by tex_ang and flipped in v; a near-zero tex_zoom
                        // becomes 0.0001.
                        double angle1 = (double)i / sides * Math.PI * 2 + angle + Math.PI / 4 + texAngle;
                        double angle2 = (double)(i + 1) / sides * Math.PI * 2 + angle + Math.PI / 4 + texAngle;
                        geometry.TexturedTriangle(
                            (float)x, (float)y, 0.5f, 0.5f, fill,
                            outerXs[i], outerYs[i],
                            (float)(0.5 + 0.5 * Math.Cos(angle1) / texZoomSafe * aspectY),
                            (float)(0.5 - 0.5 * Math.Sin(angle1) / texZoomSafe), tex,
                            outerXs[i + 1], outerYs[i + 1],
                            (float)(0.5 + 0.5 * Math.Cos(angle2) / texZoomSafe * aspectY),
                            (float)(0.5 - 0.5 * Math.Sin(angle2) / texZoomSafe), tex);
                    }
                    else
                    {
                        geometry.Triangle(
                            (float)x, (float)y, fill,
                            outerXs[i], outerYs[i], tex,
                            outerXs[i + 1], outerYs[i + 1], tex);
                    }
                }
            }

            // The border is a closed strip through the sides outline points; closing the loop
            // makes the repeated last point unnecessary.
            if (border.A >= 0.001)
            {
                var colors = _owner._shapeColors;
                for (int i = 0; i < sides; i++) colors[i] = border;
                geometry.Use(additive);
                geometry.Strip(outerXs, outerYs, colors, sides, true, false, thick);
            }
        }
    }
}
