/*
 * Shifts the whole frame by a script-controlled x and y, with optional fractional filtering and
 * blending. Render runs the init script on first use or after a size change, then the frame and
 * beat scripts, and reads x, y and alpha from the shared variables. ShiftWhole moves by whole
 * pixels and ShiftFiltered adds a bilinear fractional part. Both write fbout row by row and empty
 * any row or pixel whose source lies outside the frame.
 */
using System;
using Lucent.Visualizer.MilkDrop;

// Port of AVS r_dshift. Shifts the whole framebuffer horizontally
// and/or vertically by x and y (in whole or fractional pixels) each frame.

namespace Lucent.Visualizer.Avs.Effects;

[AvsEffect(AvsEffectKind.DynamicShift)]
public sealed class DynamicShift : AvsEffect
{
    private int _subpixel = 1;
    private int _blend;
    /// <summary>
    /// Script slots in order init, per frame, on beat; the defaults move along a circle of radius
    /// 1.4 pixels.
    /// </summary>
    private readonly string[] _code = { "d=0;", "x=sin(d)*1.4; y=1.4*cos(d); d=d+0.01;", "d=d+2.0" };
    /// <summary>
    /// Frame size at the last init, so a resize reruns init.
    /// </summary>
    private int _lastWidth;
    private int _lastHeight;
    private Compiled? _compiled;

    public DynamicShift(AvsShared shared) : base(shared) { }

    public override void Load(AvsConfigReader config)
    {
        // The first byte selects length-prefixed strings after it; otherwise three 256-byte fixed
        // strings are read only when at least 768 bytes remain.
        if (config[0] == 1)
        {
            config.Position = 1;
            for (var i = 0; i < 3; i++)
            {
                _code[i] = config.ReadString();
            }
        }
        else if (config.Remaining >= 768)
        {
            for (var i = 0; i < 3; i++)
            {
                _code[i] = config.ReadFixedString(256);
            }
        }

        _blend = config.ReadInt(_blend);
        _subpixel = config.ReadInt(_subpixel);
    }

    public override void Restart()
    {
        if (_compiled is not null)
        {
            _compiled.Initialised = false;
        }
    }

    public override int Render(AvsRenderContext context, int[] framebuffer, int[] fbout)
    {
        var code = _compiled ??= new Compiled(this);
        var w = context.Width;
        var h = context.Height;

        var values = code.Values;
        values[code.W] = w;
        values[code.H] = h;
        values[code.B] = context.IsBeat ? 1.0 : 0.0;

        if (code.HasInit)
        {
            // x, y and alpha are reset only before init; otherwise they keep the values the
            // scripts left them, frame to frame.
            if (!code.Initialised || _lastWidth != w || _lastHeight != h)
            {
                _lastWidth = w;
                _lastHeight = h;
                values[code.X] = 0.0;
                values[code.Y] = 0.0;
                values[code.Alpha] = 0.5;
                code.Init.Run();
                code.Initialised = true;
            }
        }

        // The scripts run even on frames too small to shift, so script state keeps advancing.
        code.Frame.Run();
        if (context.IsBeat)
        {
            code.Beat.Run();
        }

        if (w < 2 || h < 2)
        {
            return 0;
        }

        var doBlend = _blend != 0;
        // Used only when blending; without blend the value is passed but ignored.
        var alpha = 127;
        if (doBlend)
        {
            // alpha 0.5 gives 127; at 0 or below nothing is drawn, and at 255 or above blending is
            // skipped for a plain copy.
            alpha = (int)(values[code.Alpha] * 255);
            if (alpha <= 0)
            {
                return 0;
            }

            if (alpha >= 255)
            {
                // full alpha, just do a copy
                doBlend = false;
            }
        }

        var xd = values[code.X];
        var yd = values[code.Y];
        // The casts truncate toward zero, so -2.7 gives a whole shift of -2.
        var xa = (int)xd;
        var ya = (int)yd;
        if (_subpixel == 0)
        {
            ShiftWhole(context, framebuffer, fbout, xa, ya, doBlend, alpha);
        }
        else
        {
            ShiftFiltered(context, framebuffer, fbout, xd, yd, xa, ya, doBlend, alpha);
        }

        return 1;
    }

    /// <summary>
    /// Output pixel (x, y) takes source pixel (x-xa, y-ya). With ya=3, rows 0..2 are emptied; with
    /// ya=-3, endY is h-3, so the last three rows are emptied. Columns use endX the same way.
    /// </summary>
    private static void ShiftWhole(AvsRenderContext context, int[] framebuffer, int[] fbout, int xa, int ya, bool doBlend, int alpha)
    {
        var w = context.Width;
        var h = context.Height;
        var endY = Math.Min(h + ya, h);
        var endX = Math.Min(w + xa, w);
        // Capping at the frame size empties every row or column once the shift reaches it.
        ya = Math.Min(ya, h);
        xa = Math.Min(xa, w);
        context.ForEachRow(y =>
        {
            var to = y * w;
            if (y < ya || y >= endY)
            {
                Empty(framebuffer, fbout, to, w, doBlend, alpha);
                return;
            }

            var from = ((y - ya) * w) - xa;
            for (var x = 0; x < w; x++)
            {
                var colour = x >= xa && x < endX ? framebuffer[from + x] : 0;
                fbout[to] = doBlend ? AvsBlend.Adjust(colour, framebuffer[to], alpha) : colour;
                to++;
            }
        });
    }

    private static void ShiftFiltered(AvsRenderContext context, int[] framebuffer, int[] fbout, double vx, double vy, int xa, int ya, bool doBlend, int alpha)
    {
        var w = context.Width;
        var h = context.Height;
        // The fraction becomes a 0..255 weight. For vx=2.25, xa=2 and the weight 63 becomes xa=3
        // with 255-63=192; for vx=-2.25 xa stays -2 with weight 63.
        var xPart = (int)((vx - (int)vx) * 255.0);
        if (xPart < 0)
        {
            xPart = -xPart;
        }
        else
        {
            xa = xa + 1;
            xPart = 255 - xPart;
        }

        xPart = Math.Clamp(xPart, 0, 255);
        var yPart = (int)((vy - (int)vy) * 255.0);
        if (yPart < 0)
        {
            yPart = -yPart;
        }
        else
        {
            ya = ya + 1;
            yPart = 255 - yPart;
        }

        yPart = Math.Clamp(yPart, 0, 255);
        // With offsets clamped to one less than the frame size, endY and endX never exceed h-1 and
        // w-1, so the bottom row and the right column are always written as empty.
        ya = Math.Clamp(ya, 1 - h, h - 1);
        xa = Math.Clamp(xa, 1 - w, w - 1);
        var endY = Math.Max(Math.Min(h - 1 + ya, h - 1), 0);
        var endX = Math.Max(Math.Min(w - 1 + xa, w - 1), 0);

        context.ForEachRow(y =>
        {
            var to = y * w;
            if (y < ya || y >= endY)
            {
                Empty(framebuffer, fbout, to, w, doBlend, alpha);
                return;
            }

            var from = ((y - ya) * w) - xa;
            for (var x = 0; x < w; x++)
            {
                var colour = x >= xa && x < endX ? MoveHelpers.Bilinear(framebuffer, from + x, w, xPart, yPart) : 0;
                fbout[to] = doBlend ? AvsBlend.Adjust(colour, framebuffer[to], alpha) : colour;
                to++;
            }
        });
    }

    /// <summary>
    /// Fills one row of w pixels from at with black, or blends black over the framebuffer when
    /// blending.
    /// </summary>
    private static void Empty(int[] framebuffer, int[] fbout, int at, int w, bool doBlend, int alpha)
    {
        var end = at + w;
        while (at < end)
        {
            fbout[at] = doBlend ? AvsBlend.Adjust(0, framebuffer[at], alpha) : 0;
            at++;
        }
    }

    /// <summary>
    /// One script context with the variable slots Render reads and writes; the three scripts share
    /// it.
    /// </summary>
    private sealed class Compiled
    {
        private readonly EelContext _context;

        public Compiled(DynamicShift effect)
        {
            _context = AvsScript.NewContext(effect.Shared);
            X = _context.Index("x");
            Y = _context.Index("y");
            W = _context.Index("w");
            H = _context.Index("h");
            B = _context.Index("b");
            Alpha = _context.Index("alpha");
            Init = MoveHelpers.Compile(effect, _context, effect._code[0], "The Dynamic Shift's init code", out var hasInit);
            HasInit = hasInit;
            Frame = MoveHelpers.Compile(effect, _context, effect._code[1], "The Dynamic Shift's per frame code", out _);
            Beat = MoveHelpers.Compile(effect, _context, effect._code[2], "The Dynamic Shift's on beat code", out _);
        }

        public int X { get; }

        public int Y { get; }

        public int W { get; }

        public int H { get; }

        public int B { get; }

        public int Alpha { get; }

        public EelCode Init { get; }

        public EelCode Frame { get; }

        public EelCode Beat { get; }

        public bool HasInit { get; }

        public bool Initialised { get; set; }

        public double[] Values => _context.Values;
    }
}
