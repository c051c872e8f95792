/*
 * Recolours the frame through a per-channel lookup table filled by running the level script on 256
 * evenly spaced grey inputs. Load reads four scripts and the recompute flag and drops any compiled
 * state. The first Render afterwards compiles all four into one shared script context through
 * Compiled and runs the init script once. Every Render then runs the per frame script, and the on
 * beat script on beats, before refilling the table as needed and remapping every pixel.
 */
using Lucent.Visualizer.MilkDrop;

namespace Lucent.Visualizer.Avs.Effects;

/// <summary>
///     Effect 45 — Color Modifier. Runs scripted per channel transfer functions (code sample 0)
///     and applies the tabulated result to every pixel. red, green and blue run 0..1 both in
///     and out; beat is 1 on the beat.
/// </summary>
[AvsEffect(45)]
public sealed class ColorModifier : AvsEffect
{
    private readonly string[] _code = [string.Empty, string.Empty, string.Empty, string.Empty];
    private readonly byte[] _table = new byte[3 * 256];
    private Compiled? _compiled;
    private int _recompute = 1;
    private bool _tableValid;

    public ColorModifier(AvsShared shared) : base(shared)
    {
    }

    public override void Load(AvsConfigReader config)
    {
        // A first byte of 1 marks four strings read one after another from offset 1. Otherwise,
        // when at least 1024 bytes remain, the scripts sit in four fixed 256-byte fields and the
        // recompute flag follows at offset 1024.
        if (config[0] == 1)
        {
            config.Position = 1;
            for (var i = 0; i < 4; i++)
                _code[i] = config.ReadString();
        }
        else if (config.Remaining >= 1024)
        {
            for (var i = 0; i < 4; i++)
            {
                config.Position = i * 256;
                _code[i] = config.ReadTerminatedString(256);
            }

            config.Position = 1024;
        }

        // ReadInt is given the current flag as its default.
        _recompute = config.ReadInt(_recompute);
        _tableValid = false;
        // Clearing the compiled state makes the next Render compile the new scripts and run init
        // again.
        _compiled = null;
    }

    public override void Restart()
    {
        // Restart only re-arms the init script; the compiled scripts and their context are kept.
        if (_compiled != null)
            _compiled.Initialised = false;
    }

    public override int Render(AvsRenderContext context, int[] framebuffer, int[] fbout)
    {
        // Scripts compile on the first frame after each load.
        var scope = _compiled ??= new Compiled(this);
        var values = scope.Values;
        // beat is written before any script runs, so all four scripts see this frame's beat.
        values[scope.Beat] = context.IsBeat ? 1 : 0;

        if (!scope.Initialised)
        {
            scope.Init.Run();
            scope.Initialised = true;
        }

        scope.Frame.Run();
        if (context.IsBeat)
            scope.OnBeat.Run();

        // With recompute at 0, the table is filled once per load, using whatever variables the
        // scripts had set at that point.
        if (_recompute != 0 || !_tableValid)
        {
            for (var i = 0; i < 256; i++)
            {
                values = scope.Values;
                // Entry i feeds i / 255 into all three inputs, so entry 128 runs the level code
                // with about 0.502.
                values[scope.Red] = values[scope.Green] = values[scope.Blue] = i / 255.0;
                scope.Level.Run();
                values = scope.Values;
                // The red output fills the table for bits 16..23, green for bits 8..15 and blue
                // for the low byte.
                _table[512 + i] = ToByte(values[scope.Red]);
                _table[256 + i] = ToByte(values[scope.Green]);
                _table[i] = ToByte(values[scope.Blue]);
            }

            _tableValid = true;
        }

        var table = _table;
        var width = context.Width;
        context.ForEachRow(y =>
        {
            var i = y * width;
            var end = i + width;
            for (; i < end; i++)
            {
                var pixel = framebuffer[i];
                // The top byte of each pixel is dropped.
                framebuffer[i] = table[pixel & 0xFF] |
                                 (table[256 + ((pixel >> 8) & 0xFF)] << 8) |
                                 (table[512 + ((pixel >> 16) & 0xFF)] << 16);
            }
        });
        return 0;
    }

    /// <summary>
    ///     Scales a 0..1 value to a byte as value * 255 + 0.5 with a truncating conversion;
    ///     NaN falls through both guards and gives 0.
    /// </summary>
    private static byte ToByte(double v)
    {
        // For example, 0.5 gives 128.0 and so 128; 1.0 gives 255.5, capped at 255; anything below
        // 0.5 / 255, or negative, gives 0.
        var value = v * 255 + 0.5;
        if (value >= 255)
            return 255;
        return value >= 1 ? (byte)(int)value : (byte)0;
    }

    /// <summary>
    /// Holds the variable slots and the four compiled scripts for one load. All four share one
    /// context, so variables set by the init or per frame code are visible to the level code.
    /// </summary>
    private sealed class Compiled
    {
        private readonly MilkDrop.EelContext _context;

        public Compiled(ColorModifier effect)
        {
            _context = AvsScript.NewContext(effect.Shared);
            // Slot indices are looked up once, so Render indexes Values directly.
            Red = _context.Index("red");
            Green = _context.Index("green");
            Blue = _context.Index("blue");
            Beat = _context.Index("beat");
            // Code sample 0 is the level code, 1 per frame, 2 on beat and 3 init.
            Level = effect.Compile(_context, effect._code[0], "The Color Modifier's level code");
            Frame = effect.Compile(_context, effect._code[1], "The Color Modifier's per frame code");
            OnBeat = effect.Compile(_context, effect._code[2], "The Color Modifier's on beat code");
            Init = effect.Compile(_context, effect._code[3], "The Color Modifier's init code");
        }

        public int Red { get; }
        public int Green { get; }
        public int Blue { get; }
        public int Beat { get; }
        public EelCode Level { get; }
        public EelCode Frame { get; }
        public EelCode OnBeat { get; }
        public EelCode Init { get; }
        public bool Initialised { get; set; }
        public double[] Values => _context.Values;
    }
}
