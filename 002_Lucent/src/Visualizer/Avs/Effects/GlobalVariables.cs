/*
 * Runs three user scripts, init, frame and beat, in one expression context, without touching any
 * pixels, and Render always returns 0. Load reads the flags and the script texts from the preset.
 * On first use Render compiles the scripts, then writes the frame size and beat flag into the
 * context on each call. It runs init once, frame on every call and beat only on beats. Restart
 * arms init to run again on the next Render.
 */
using Lucent.Visualizer.MilkDrop;

namespace Lucent.Visualizer.Avs.Effects;

[AvsEffect("Vexmoor: Global")]
public sealed class GlobalVariables : AvsEffect
{
    private string _init = string.Empty;
    private string _frame = string.Empty;
    private string _beat = string.Empty;
    private Compiled? _compiled;

    public GlobalVariables(AvsShared shared)
        : base(shared)
    {
    }

    /// <summary>
    /// Holds the compiled scripts and the context slots for w, h, b, load and save. All three
    /// scripts are compiled into the same context, so a variable set by init is still there for
    /// frame and beat.
    /// </summary>
    private sealed class Compiled
    {
        private readonly EelContext _context;

        public Compiled(GlobalVariables effect)
        {
            _context = AvsScript.NewContext(effect.Shared);
            W = _context.Index("w");
            H = _context.Index("h");
            B = _context.Index("b");
            Load = _context.Index("load");
            Save = _context.Index("save");
            Init = effect.Compile(_context, effect._init, "Global Variables' init code");
            Frame = effect.Compile(_context, effect._frame, "Global Variables' frame code");
            Beat = effect.Compile(_context, effect._beat, "Global Variables' beat code");
        }

        public EelCode Init { get; }

        public EelCode Frame { get; }

        public EelCode Beat { get; }

        public int W { get; }

        public int H { get; }

        public int B { get; }

        public int Load { get; }

        public int Save { get; }

        public bool Initialised { get; set; }

        public double[] Values => _context.Values;
    }

    public override void Load(AvsConfigReader config)
    {
        int flags = config.ReadInt(0);
        // Skips to byte 28, past the first seven four-byte fields. The position is clamped to the
        // data's length, so a short preset leaves nothing to read instead of failing.
        config.Position = Math.Min(config.Length, 4 * 7);

        _init = ReadCode(config);
        _frame = ReadCode(config);
        _beat = ReadCode(config);

        // The flags and the fourth string concern a file of saved values, which the code starts without.
        string saved = ReadCode(config);
        if (saved.Length > 0)
        {
            Warn("Global Variables can't load or save its file of values (\"" + saved + "\") in Lucent, so the code starts without them.");
        }
        else if (flags != 0)
        {
            Warn("Global Variables can't load or save files of values in Lucent, so the code starts without them.");
        }
    }

    /// <summary>
    /// A missing string reads as empty, so a preset that ends early still loads with blank scripts.
    /// </summary>
    private static string ReadCode(AvsConfigReader config) =>
        config.Remaining > 0 ? config.ReadTerminatedString(int.MaxValue) : string.Empty;

    public override void Restart()
    {
        if (_compiled is not null)
        {
            // Only the flag is cleared. The compiled scripts and the values they left behind stay,
            // so init runs again next frame over the old variables.
            _compiled.Initialised = false;
        }
    }

    public override int Render(AvsRenderContext context, int[] framebuffer, int[] fbout)
    {
        // Compiled on the first render and kept afterwards.
        Compiled compiled = _compiled ??= new Compiled(this);
        double[] values = compiled.Values;

        values[compiled.W] = context.Width;
        values[compiled.H] = context.Height;
        values[compiled.B] = context.IsBeat ? 1.0 : 0.0;

        // Loading and saving are cleared every frame.
        values[compiled.Load] = 0.0;
        values[compiled.Save] = 0.0;

        // Init runs before frame in the same call, so frame already sees what init set.
        if (!compiled.Initialised)
        {
            compiled.Init.Run();
            compiled.Initialised = true;
        }

        compiled.Frame.Run();

        if (context.IsBeat)
        {
            compiled.Beat.Run();
        }

        return 0;
    }
}
