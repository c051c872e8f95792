/*
 * Warps the framebuffer through a coarse grid of source coordinates computed by user scripts.
 * Render compiles the scripts on first use, publishes w, h, b and alpha, and runs init once, then
 * the frame and beat scripts. FillGrid then runs the point script at every grid point and stores a
 * source position and alpha in 16.16 fixed point. Render maps each row to a grid cell,
 * interpolates the grid vertically per row and horizontally per pixel, and samples the input
 * buffer into fbout, wrapping or clamping coordinates. With no-move set it instead blends the
 * input buffer straight onto the framebuffer by the grid alpha.
 */
using System;
using Lucent.Visualizer.MilkDrop;

// Port of AVS r_dmove. Moves the framebuffer along a grid driven by per point
// code (or, with no move, blends a buffer onto it).

namespace Lucent.Visualizer.Avs.Effects;

[AvsEffect(AvsEffectKind.DynamicMovement)]
public sealed class DynamicMovement : AvsEffect
{
    private int _rectangular;
    private int _subpixel = 1;
    private int _blend;
    private int _wrap;
    /// <summary>
    /// 0 samples the framebuffer itself; any other value n samples shared buffer n-1.
    /// </summary>
    private int _buffer;
    /// <summary>
    /// Counts grid cells, not points: Render uses one more point per axis, clamped to 2..256
    /// points.
    /// </summary>
    private int _gridWidth = 16;
    private int _gridHeight = 16;
    private int _noMove;
    /// <summary>
    /// Built on the first Render from the scripts in _code; Restart only clears its Initialised
    /// flag so init runs again.
    /// </summary>
    private Compiled? _compiled;

    /// <summary>
    /// Script slots in the order Compiled reads them: point, frame, beat, init.
    /// </summary>
    private readonly string[] _code = { string.Empty, string.Empty, string.Empty, string.Empty };
    private int[] _grid = Array.Empty<int>(); // xCoord, yCoord, alpha (8.16) per grid point
    private int[] _rowCell = Array.Empty<int>(); // grid cell of each row
    private int[] _rowStep = Array.Empty<int>(); // row offset within its grid cell

    public DynamicMovement(AvsShared shared) : base(shared) { }

    public override void Load(AvsConfigReader config)
    {
        // A first byte of 1 marks length-prefixed strings that start after that byte. Otherwise
        // four fixed 256-byte strings are read only when at least 1024 bytes remain, and the
        // integers below follow in either case.
        if (config[0] == 1)
        {
            config.Position = 1;
            for (var i = 0; i < 4; i++)
            {
                _code[i] = config.ReadString();
            }
        }
        else if (config.Remaining >= 1024)
        {
            for (var i = 0; i < 4; i++)
            {
                _code[i] = config.ReadFixedString(256);
            }
        }

        // The integers come in this stored order, which differs from the field declaration order.
        _subpixel = config.ReadInt(_subpixel);
        _rectangular = config.ReadInt(_rectangular);
        _gridWidth = config.ReadInt(_gridWidth);
        _gridHeight = config.ReadInt(_gridHeight);
        _blend = config.ReadInt(_blend);
        _wrap = config.ReadInt(_wrap);
        _buffer = config.ReadInt(0);
        _noMove = config.ReadInt(0);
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
        // All four scripts share one Compiled context, so script variables persist between frames
        // and between scripts.
        var code = _compiled ??= new Compiled(this);
        var w = context.Width;
        var h = context.Height;
        // Frames smaller than 3x3 are left untouched.
        if (w < 3 || h < 3)
        {
            return 0;
        }

        var fbin = _buffer == 0 ? framebuffer : Shared.Buffer(_buffer - 1, w, h, false);
        if (fbin is null)
        {
            return 0;
        }

        // For example the default 16 gives 17 points per axis; the grid holds 3 ints (x, y, alpha)
        // per point and is reallocated only when that count changes.
        var xRes = Math.Clamp(_gridWidth + 1, 2, 256);
        var yRes = Math.Clamp(_gridHeight + 1, 2, 256);
        if (_grid.Length != (xRes * yRes) * 3)
        {
            _grid = new int[(xRes * yRes) * 3];
        }

        var subpixel = _subpixel != 0;
        // Largest source coordinate plus one, in 16.16; with subpixel on, w=640 gives 638<<16, so
        // clamped coordinates keep an integer part of at most 637.
        var wAdjust = (subpixel ? w - 2 : w - 1) << 16;
        var hAdjust = (subpixel ? h - 2 : h - 1) << 16;

        var values = code.Values;
        values[code.W] = w;
        values[code.H] = h;
        values[code.B] = context.IsBeat ? 1.0 : 0.0;
        // Alpha is reset to 0.5 every frame before the scripts run, so a script must set it each
        // frame to change it.
        values[code.Alpha] = 0.5;
        // Init runs once per compile or Restart, before the frame script of that frame.
        if (code.HasInit && !code.Initialised)
        {
            code.Init.Run();
            code.Initialised = true;
        }

        code.Frame.Run();
        if (context.IsBeat)
        {
            code.Beat.Run();
        }

        // Grid spacing in 16.16 pixels; w=640 with 17 points gives 640*65536/16 = 40<<16, one
        // point every 40 pixels.
        var xStep = ((w << 16) / (xRes - 1));
        var yStep = ((h << 16) / (yRes - 1));
        FillGrid(code, w, h, xRes, yRes, xStep, yStep, wAdjust, hAdjust);

        if (_rowCell.Length != h)
        {
            _rowCell = new int[h];
            _rowStep = new int[h];
        }

        // Assigns each row its grid cell and its offset into that cell. For h=480 and 17 points,
        // yStep is 30<<16, so row 45 lands in cell 1 with offset 15. The last cell runs to h so
        // that rounding leaves no row unassigned.
        for (var cell = 0; cell < yRes - 1; cell++)
        {
            var startP = (cell * yStep) >> 16;
            var endP = cell == yRes - 2 ? h : ((cell + 1) * yStep) >> 16;
            for (var y = Math.Max(0, startP); y < Math.Min(endP, h); y++)
            {
                _rowCell[y] = cell;
                _rowStep[y] = y - startP;
            }
        }

        var grid = _grid;
        var rowCell = _rowCell;
        var rowStep = _rowStep;
        var blend = _blend != 0;
        var wrap = _wrap != 0;
        var noMove = _noMove != 0;
        context.ForEachRow(y =>
        {
            // One row of interpolated points: at most 256*3 ints, so the stack buffer stays small.
            Span<int> rowCoords = stackalloc int[xRes * 3];
            var cell = rowCell[y];
            var step = rowStep[y];
            // Rows in the cell, at least 1 so the division below is never by zero.
            var cellHeight = Math.Max(1, ((cell + 1) * yStep >> 16) - ((cell * yStep) >> 16));
            var at1 = cell * xRes * 3;
            var at2 = at1 + (xRes * 3);
            // Linear interpolation of x, y and alpha from the cell's top grid row (at1) to its
            // bottom row (at2) by the row's offset in the cell.
            for (var i = 0; i < xRes * 3; i++)
            {
                var delta = (grid[at2 + i] - grid[at1 + i]) / cellHeight;
                rowCoords[i] = grid[at1 + i] + (step * delta);
            }

            var outAt = y * w;
            var left = w;
            var fract = 0;
            // Walks the cells along the row; fract accumulates xStep so each cell covers the
            // pixels between successive rounded positions.
            for (var cx = 0; cx < xRes - 1 && left > 0; cx++)
            {
                fract += xStep;
                var advance = (fract >> 16) - ((fract - xStep) >> 16);
                // The last cell takes all remaining pixels so the row is always filled out to w.
                var span = cx == xRes - 2 ? left : Math.Min(advance, left);
                if (span <= 0)
                {
                    continue;
                }

                // Kept at least 1 for the per-pixel step divisions below.
                advance = Math.Max(1, advance);
                var xCoord = rowCoords[cx * 3];
                var yCoord = rowCoords[(cx * 3) + 1];
                var alpha = rowCoords[(cx * 3) + 2];
                // Per-pixel increments toward the next grid point, which sits three ints further
                // on.
                var xd = (rowCoords[(cx * 3) + 3] - xCoord) / advance;
                var yd = (rowCoords[(cx * 3) + 4] - yCoord) / advance;
                var ad = (rowCoords[(cx * 3) + 5] - alpha) / advance;
                left -= span;
                // No-move mode writes the framebuffer directly and skips sampling; when the input
                // is the framebuffer itself, 0 is passed as the source colour.
                if (noMove)
                {
                    var end = outAt + span;
                    while (outAt < end)
                    {
                        framebuffer[outAt] = AvsBlend.Adjust(fbin != framebuffer ? fbin[outAt] : 0, framebuffer[outAt], Alpha(alpha));
                        alpha += ad;
                        outAt++;
                    }

                    continue;
                }

                if (wrap)
                {
                    // Brings the start coordinate into [0, wAdjust) once, so that inside the loop
                    // a single add or subtract keeps it in range.
                    xCoord %= wAdjust;
                    yCoord %= hAdjust;
                    if (xCoord < 0)
                    {
                        xCoord += wAdjust;
                    }

                    if (yCoord < 0)
                    {
                        yCoord += hAdjust;
                    }

                    // Limiting each step to less than one full width or height guarantees that one
                    // correction per pixel is enough.
                    xd = Math.Clamp(xd, -wAdjust + 1, wAdjust - 1);
                    yd = Math.Clamp(yd, -hAdjust + 1, hAdjust - 1);
                }

                var sourceEnd = outAt + span;
                while (outAt < sourceEnd)
                {
                    if (wrap)
                    {
                        if (xCoord < 0)
                        {
                            xCoord += wAdjust;
                        }
                        else if (xCoord >= wAdjust)
                        {
                            xCoord -= wAdjust;
                        }

                        if (yCoord < 0)
                        {
                            yCoord += hAdjust;
                        }
                        else if (yCoord >= hAdjust)
                        {
                            yCoord -= hAdjust;
                        }
                    }
                    else
                    {
                        // Without wrap, coordinates stick to the edges, at most wAdjust-1.
                        if (xCoord < 0)
                        {
                            xCoord = 0;
                        }
                        else if (xCoord >= wAdjust)
                        {
                            xCoord = wAdjust - 1;
                        }

                        if (yCoord < 0)
                        {
                            yCoord = 0;
                        }
                        else if (yCoord >= hAdjust)
                        {
                            yCoord = hAdjust - 1;
                        }
                    }

                    // The integer parts pick the source pixel, and bits 8..15 of each coordinate
                    // give the 0..255 filter fractions.
                    var inAt = (xCoord >> 16) + ((yCoord >> 16) * w);
                    var outColour = subpixel
                        ? MoveHelpers.Bilinear(fbin, inAt, w, (xCoord >> 8) & 255, (yCoord >> 8) & 255)
                        : fbin[inAt];
                    // Alpha advances across the span only when blending, because it is read only
                    // here.
                    if (blend)
                    {
                        outColour = AvsBlend.Adjust(outColour, framebuffer[outAt], Alpha(alpha));
                        alpha += ad;
                    }

                    fbout[outAt] = outColour;
                    xCoord += xd;
                    yCoord += yd;
                    outAt++;
                }
            }
        });

        // Returns 1 when output went to fbout and 0 in no-move mode, where the framebuffer was
        // changed in place.
        return noMove ? 0 : 1;
    }

    /// <summary>
    /// Converts 8.16 alpha to 0..255; the 0.5 default is stored as (int)(0.5*255*65536), which
    /// shifts back to 127.
    /// </summary>
    private static int Alpha(int alpha) => Math.Clamp(alpha >> 16, 0, 255);

    /// <summary>
    /// Runs the point script once per grid point, row by row, feeding it coordinates relative to
    /// the centre and turning its results back into 16.16 source coordinates in _grid.
    /// </summary>
    private void FillGrid(Compiled code, int w, int h, int xRes, int yRes, int xStep, int yStep, int wAdjust, int hAdjust)
    {
        var values = code.Values;
        // x and y are normalised so that the frame spans -1..1; xScale and yScale are the frame
        // centre in 16.16.
        var xScaleD = 2.0 / w;
        var yScaleD = 2.0 / h;
        var xScale = w * 32768.0;
        var yScale = h * 32768.0;
        // Half the diagonal, so d is 1 at a corner: for 640x480 it is 400, and the top-left point
        // with offsets (-320, -240) gives x=-1, y=-1, d=1.
        var dScale = Math.Sqrt((w * w) + (h * h)) * 0.5;
        var invDScale = 1.0 / dScale;
        dScale *= 65536.0;
        var rectangular = _rectangular != 0;
        var wrap = _wrap != 0;
        var grid = _grid;
        var at = 0;
        var yFract = 0;
        for (var yCoord = 0; yCoord < yRes; yCoord++)
        {
            var xFract = 0;
            for (var xCoord = 0; xCoord < xRes; xCoord++)
            {
                var xd = (xFract - xScale) * (1.0 / 65536.0);
                var yd = (yFract - yScale) * (1.0 / 65536.0);
                xFract += xStep;
                values[code.X] = xd * xScaleD;
                values[code.Y] = yd * yScaleD;
                values[code.D] = Math.Sqrt((xd * xd) + (yd * yd)) * invDScale;
                // r is measured with a quarter turn added, which the polar branch below takes off
                // again.
                values[code.R] = Math.Atan2(yd, xd) + (Math.PI * 0.5);
                code.Point.Run();

                double xOut;
                double yOut;
                // In polar mode only d and r matter; d is scaled back to 16.16 pixels and
                // converted around the centre.
                if (!rectangular)
                {
                    var d = values[code.D] * dScale;
                    var r = values[code.R] - (Math.PI * 0.5);
                    xOut = xScale + (Math.Cos(r) * d);
                    yOut = yScale + (Math.Sin(r) * d);
                }
                else
                {
                    // In rectangular mode x and y map -1..1 back to 0..w and 0..h in 16.16.
                    xOut = (values[code.X] + 1.0) * xScale;
                    yOut = (values[code.Y] + 1.0) * yScale;
                }

                var ix = (int)xOut;
                var iy = (int)yOut;
                // Only without wrap are points clamped here; with wrap Render folds them into
                // range per pixel.
                if (!wrap)
                {
                    ix = Math.Clamp(ix, 0, wAdjust);
                    iy = Math.Clamp(iy, 0, hAdjust);
                }

                // Alpha is clamped to 0..1 and stored as 0..255 in 8.16.
                var alpha = Math.Clamp(values[code.Alpha], 0, 1);
                grid[at++] = ix;
                grid[at++] = iy;
                grid[at++] = (int)(alpha * 255 * 65536.0);
            }

            yFract += yStep;
        }
    }

    /// <summary>
    /// Holds one script context and the slots of the variables the effect exchanges with it. Render
    /// writes w, h, b and alpha; FillGrid writes x, y, d and r and reads them back after the point
    /// script.
    /// </summary>
    private sealed class Compiled
    {
        private readonly EelContext _context;

        public Compiled(DynamicMovement effect)
        {
            _context = AvsScript.NewContext(effect.Shared);
            D = _context.Index("d");
            B = _context.Index("b");
            R = _context.Index("r");
            X = _context.Index("x");
            Y = _context.Index("y");
            W = _context.Index("w");
            H = _context.Index("h");
            Alpha = _context.Index("alpha");
            // Compile reports through its out value whether the init script is present; only the
            // init result is kept.
            Point = MoveHelpers.Compile(effect, _context, effect._code[0], "The Dynamic Movement's per point code", out _);
            Frame = MoveHelpers.Compile(effect, _context, effect._code[1], "The Dynamic Movement's per frame code", out _);
            Beat = MoveHelpers.Compile(effect, _context, effect._code[2], "The Dynamic Movement's on beat code", out _);
            Init = MoveHelpers.Compile(effect, _context, effect._code[3], "The Dynamic Movement's init code", out var hasInit);
            HasInit = hasInit;
        }

        public int D { get; }

        public int B { get; }

        public int R { get; }

        public int X { get; }

        public int Y { get; }

        public int W { get; }

        public int H { get; }

        public int Alpha { get; }

        public EelCode Point { get; }

        public EelCode Frame { get; }

        public EelCode Beat { get; }

        public EelCode Init { get; }

        public bool HasInit { get; }

        public bool Initialised { get; set; }

        public double[] Values => _context.Values;
    }
}
