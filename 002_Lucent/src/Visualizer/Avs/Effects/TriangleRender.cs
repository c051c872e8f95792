/*
 * Runs four user scripts that share one variable context (init once, per frame, on beat, and once
 * per triangle) and fills each triangle the per-triangle run describes into the framebuffer.
 * Render writes frame size, the counter i and default vertex values into the script variables,
 * reads back n, the coordinates, colour and depth, and passes them to Draw. Draw sorts the
 * vertices by Y and fills one scanline at a time through Span. The optional depth buffer is kept
 * per AvsShared instance, so every Triangle effect built on the same AvsShared tests against the
 * same depths.
 */
using System;
using System.Runtime.CompilerServices;
using Lucent.Visualizer.MilkDrop;

namespace Lucent.Visualizer.Avs.Effects;

/// <summary>
/// Triangle Render (<c>r_triangle</c>) — draws triangles with a depth buffer.
/// </summary>
[AvsEffect("Render: Triangle")]
public sealed class TriangleRender : AvsEffect
{
    /// <summary>
    /// Depths above MaxZ all map to 4,000,000,000, which is MaxZ × ZResolution and still fits in a
    /// uint; ZResolution turns a script depth into an integer, e.g. z1 = 1.5 becomes 150000.
    /// </summary>
    private const double MaxZ = 40000.0;
    private const double ZResolution = 100000.0;

    private sealed class DepthBuffer
    {
        public uint[] Buffer { get; private set; } = Array.Empty<uint>();

        /// <summary>
        /// A size change allocates a new, already zeroed buffer and returns, so clear only matters
        /// when the size is unchanged.
        /// </summary>
        public void ResetIfNeeded(int w, int h, bool clear)
        {
            if (Buffer.Length != w * h) { Buffer = new uint[w * h]; return; }
            if (clear) Array.Clear(Buffer);
        }
    }

    /// <summary>
    /// Keyed weakly by AvsShared, so a buffer lives only as long as that shared state.
    /// </summary>
    private static readonly ConditionalWeakTable<AvsShared, DepthBuffer> DepthBuffers = new();

    /// <summary>
    /// Holds the init, per frame, on beat and per triangle scripts, in the order Load reads them
    /// and Compiled compiles them.
    /// </summary>
    private readonly string[] _code = { string.Empty, string.Empty, string.Empty, string.Empty };
    private Compiled? _compiled;
    private readonly Vertex[] _vertices = new Vertex[3];

    public TriangleRender(AvsShared shared) : base(shared) { }

    public override void Load(AvsConfigReader config)
    {
        for (int i = 0; i < 4; i++) _code[i] = config.ReadTerminatedString(int.MaxValue);
        // Dropping the compiled scripts makes the next Render compile the code just read.
        _compiled = null;
    }

    public override void Restart()
    {
        // Only clears the flag; the init script runs again at the start of the next Render.
        if (_compiled is not null) _compiled.Initialised = false;
    }

    public override int Render(AvsRenderContext context, int[] framebuffer, int[] fbout)
    {
        var comp = _compiled ?? (_compiled = new Compiled(this));
        int w = context.Width, h = context.Height;
        var values = comp.Values;

        if (!comp.Initialised)
        {
            // n is zeroed before init so a script that never sets it draws no triangles.
            values[comp.N] = 0.0;
            comp.Init.Run();
            comp.Initialised = true;
        }

        values = comp.Values;
        values[comp.W] = w;
        values[comp.H] = h;
        // Coordinates and colours are reset to 0 and 1 before the per frame script, so values it
        // leaves alone start there every frame.
        values[comp.X1] = values[comp.Y1] = values[comp.X2] = values[comp.Y2] = values[comp.X3] = values[comp.Y3] = 0.0;
        values[comp.Red1] = values[comp.Green1] = values[comp.Blue1] = 1.0;
        values[comp.Red2] = values[comp.Green2] = values[comp.Blue2] = 1.0;
        values[comp.Red3] = values[comp.Green3] = values[comp.Blue3] = 1.0;
        comp.Frame.Run();

        if (context.IsBeat) comp.Beat.Run();

        values = comp.Values;

        // The shared depth buffer is created lazily so another Triangle effect can
        // reuse it.
        var depthBuffer = DepthBuffers.GetValue(Shared, _ => new DepthBuffer());
        depthBuffer.ResetIfNeeded(w, h, values[comp.ZbClear] != 0.0);

        // n is rounded and clamped into int range before the cast; zero or negative draws nothing.
        int n = (int)Math.Clamp(Math.Round(values[comp.N]), int.MinValue, int.MaxValue);
        if (n <= 0) return 0;

        // i runs from 0 to 1 across the triangles: n = 5 gives steps of 0.25 (0, 0.25, 0.5, 0.75,
        // 1); a single triangle gets i = 0.
        double di = n > 1 ? 1.0 / (n - 1.0) : 1.0;
        double i = 0.0;

        // Maps script coordinates -1..1 onto pixels 0..w-1, e.g. w = 640 gives halfW = 319.5, so x
        // = 0 lands on column 319.
        double halfW = (w - 1) / 2.0;
        double halfH = (h - 1) / 2.0;

        values = comp.Values;
        values[comp.I] = i;

        int blendMode = Shared.LineBlendMode;

        for (int k = 0; k < n; k++)
        {
            values = comp.Values;
            // skip is cleared before each per triangle run; a nonzero value afterwards still
            // advances i but draws nothing.
            values[comp.Skip] = 0.0;
            comp.Point.Run();
            values = comp.Values;

            if (values[comp.Skip] != 0.0)
            {
                i += di;
                comp.Values[comp.I] = i;
                continue;
            }

            // The whole triangle takes its depth from z1 and its colour from red1, green1 and
            // blue1.
            uint z = ToDepth(values[comp.Z1]);

            _vertices[0] = new Vertex(ToScreen(values[comp.X1], halfW), ToScreen(values[comp.Y1], halfH));
            _vertices[1] = new Vertex(ToScreen(values[comp.X2], halfW), ToScreen(values[comp.Y2], halfH));
            _vertices[2] = new Vertex(ToScreen(values[comp.X3], halfW), ToScreen(values[comp.Y3], halfH));

            // Colours are packed BGR, as the framebuffer expects.
            int colour = ToByte(values[comp.Blue1]) | (ToByte(values[comp.Green1]) << 8) | (ToByte(values[comp.Red1]) << 16);

            // Depth testing happens only when the script sets zbuf; otherwise the line blend mode
            // applies.
            Draw(framebuffer, w, h, z, values[comp.ZBuf] != 0.0 ? depthBuffer.Buffer : null, colour, blendMode);

            i += di;
            comp.Values[comp.I] = i;
        }

        return 0;
    }

    /// <summary>
    /// Scales a 0..1 channel to 0..255, clamping and truncating, e.g. 0.5 becomes 127.
    /// </summary>
    private static int ToByte(double value) => (int)Math.Max(0.0, Math.Min(255.0, value * 255.0));

    private static long ToScreen(double value, double half)
    {
        double p = (value + 1.0) * half;
        // NaN becomes 0, and the ±1e9 clamp keeps the edge products in Draw, at most about 2e9
        // times 1e9, within long range.
        return double.IsNaN(p) ? 0 : (long)Math.Clamp(p, -1_000_000_000.0, 1_000_000_000.0);
    }

    private static uint ToDepth(double z) => z switch
    {
        > MaxZ => 4_000_000_000u,
        > 0.0 => (uint)(z * ZResolution),
        _ => 0
    };

    private readonly record struct Vertex(long X, long Y);

    private void Draw(int[] framebuffer, int w, int h, uint z, uint[]? depth, int colour, int blend)
    {
        // Insertion sort on Y, so v1 is the top vertex and v3 the bottom.
        for (int j = 1; j < 3; j++)
            for (int i = j; i > 0 && _vertices[i - 1].Y > _vertices[i].Y; i--)
                (_vertices[i], _vertices[i - 1]) = (_vertices[i - 1], _vertices[i]);

        var v1 = _vertices[0];
        var v2 = _vertices[1];
        var v3 = _vertices[2];

        long y = Math.Max(0L, Math.Min(h, v1.Y));
        // Starting below v1's row keeps y above v1.Y, and the lower loop only sees rows above
        // v2.Y, so every edge divisor below is positive; v2's row is drawn, v3's is not.
        if (y == v1.Y) y++;
        long upperEnd = Math.Max(-1L, Math.Min((long)h - 1, v2.Y));
        long lowerEnd = Math.Max(-1L, Math.Min((long)h, v3.Y));

        for (; y <= upperEnd; y++)
        {
            // Integer interpolation along edges v1–v2 and v1–v3; the division truncates toward
            // zero.
            long xl = (v2.X - v1.X) * (y - v1.Y) / (v2.Y - v1.Y) + v1.X;
            long xr = (v3.X - v1.X) * (y - v1.Y) / (v3.Y - v1.Y) + v1.X;
            Span(framebuffer, (int)y * w, xl, xr, z, w, depth, colour, blend);
        }

        for (; y < lowerEnd; y++)
        {
            long xl = (v3.X - v2.X) * (y - v2.Y) / (v3.Y - v2.Y) + v2.X;
            long xr = (v3.X - v1.X) * (y - v1.Y) / (v3.Y - v1.Y) + v1.X;
            Span(framebuffer, (int)y * w, xl, xr, z, w, depth, colour, blend);
        }
    }

    private static void Span(int[] framebuffer, int row, long start, long end, uint z, int w, uint[]? depth, int colour, int blend)
    {
        if (start > end) (start, end) = (end, start);
        // Spans wholly left or right of the frame draw nothing; the rest are clipped, and the end
        // column is excluded.
        if (end < 0 || start >= w) return;

        int x = row + (int)Math.Max(start, 0L);
        int to = row + (int)Math.Min(end, (long)w - 1);

        if (depth is not null)
        {
            for (; x < to; x++)
            {
                // A greater or equal z wins and overwrites the stored depth; with a depth buffer
                // the blend mode is ignored.
                if (z >= depth[x])
                {
                    depth[x] = z;
                    framebuffer[x] = colour;
                }
            }
            return;
        }

        // A zero low byte of the blend mode means plain replacement, done as one fill.
        if ((blend & 0xFF) == 0)
        {
            framebuffer.AsSpan(x, Math.Max(0, to - x)).Fill(colour);
            return;
        }

        for (; x < to; x++) framebuffer[x] = AvsBlend.Line(framebuffer[x], colour, blend);
    }

    /// <summary>
    /// Binds the named script variables to indices in one context and compiles all four scripts
    /// into it, so they read and write the same variables.
    /// </summary>
    private sealed class Compiled
    {
        private readonly EelContext _context;

        public Compiled(TriangleRender triangle)
        {
            _context = triangle.NewContext();
            W = _context.Index("w");
            H = _context.Index("h");
            N = _context.Index("n");
            I = _context.Index("i");
            Skip = _context.Index("skip");
            X1 = _context.Index("x1");
            Y1 = _context.Index("y1");
            Red1 = _context.Index("red1");
            Green1 = _context.Index("green1");
            Blue1 = _context.Index("blue1");
            X2 = _context.Index("x2");
            Y2 = _context.Index("y2");
            Red2 = _context.Index("red2");
            Green2 = _context.Index("green2");
            Blue2 = _context.Index("blue2");
            X3 = _context.Index("x3");
            Y3 = _context.Index("y3");
            Red3 = _context.Index("red3");
            Green3 = _context.Index("green3");
            Blue3 = _context.Index("blue3");
            Z1 = _context.Index("z1");
            ZBuf = _context.Index("zbuf");
            ZbClear = _context.Index("zbclear");

            Init = triangle.Compile(_context, triangle._code[0], "The Triangle's init code");
            Frame = triangle.Compile(_context, triangle._code[1], "The Triangle's per frame code");
            Beat = triangle.Compile(_context, triangle._code[2], "The Triangle's on beat code");
            Point = triangle.Compile(_context, triangle._code[3], "The Triangle's per triangle code");
        }

        public bool Initialised { get; set; }
        public double[] Values => _context.Values; // re-read after every run, it may grow

        public int W { get; }
        public int H { get; }
        public int N { get; }
        public int I { get; }
        public int Skip { get; }

        public int X1 { get; }
        public int Y1 { get; }
        public int Red1 { get; }
        public int Green1 { get; }
        public int Blue1 { get; }

        public int X2 { get; }
        public int Y2 { get; }
        public int Red2 { get; }
        public int Green2 { get; }
        public int Blue2 { get; }

        public int X3 { get; }
        public int Y3 { get; }
        public int Red3 { get; }
        public int Green3 { get; }
        public int Blue3 { get; }

        public int Z1 { get; }

        public int ZBuf { get; }
        public int ZbClear { get; }

        public EelCode Init { get; }
        public EelCode Frame { get; }
        public EelCode Beat { get; }
        public EelCode Point { get; }
    }
}
