/*
 * Builds a lookup table for each frame size and moves the picture through it every frame.
 * BuildTable picks a generator by effect number: a random jitter, a horizontal shift, a blocky
 * inward pull, one of the radial formulas in Radial, or an EEL expression that BuildFromCode runs
 * once per pixel. Store turns each source position into a table offset and, when filtering, into
 * two 5-bit weights. Render then either gathers each output pixel from its offset, optionally
 * filtered and averaged with the input, or scatters each input pixel to its offset. Load clears
 * the stored width, so the next Render rebuilds the table with the new settings.
 */
using Lucent.Visualizer.MilkDrop;

namespace Lucent.Visualizer.Avs.Effects;

/// <summary>
/// Remaps the picture into a new one, through built-in formulas or custom code.
/// </summary>
[AvsEffect(15)]
public sealed class Movement : AvsEffect
{
    /// <summary>
    /// Effect number that selects the expression held in _expression instead of a built-in one.
    /// </summary>
    private const int Custom = 32767;
    /// <summary>
    /// Lowest effect number handled by the radial formulas. With LastEffect it bounds the range
    /// that BuildTable hands to BuildRadial, leaving out effect 7 and the code effects.
    /// </summary>
    private const int FirstRadial = 3;
    /// <summary>
    /// Highest built-in effect number; Load resets any value above it to 0, except Custom.
    /// </summary>
    private const int LastEffect = 23;

    /// <summary>
    /// Expressions for effects 18 to 23, indexed by effect minus 18.
    /// </summary>
    private static readonly string[] BuiltInCode =
    [
        "d = d * (1 - (sin((r-$PI*0.5) * 7) * .03));\r\n" +
        "r = r + (cos(d * 12) * .03);",

        "d = d * (1 - (sin((r - $PI*0.5) * 12) * .05));\r\n" +
        "r = r + (cos(d * 18) * .05);\r\n" +
        "d = d * (1-((d - .4) * .03));\r\n" +
        "r = r + ((d - .4) * .13)",

        "x = x + (cos(y * 18) * .02);\r\n" +
        "y = y + (sin(x * 14) * .03);",

        "x = x + (cos(abs(y-.5) * 8) * .02);\r\n" +
        "y = y + (sin(abs(x-.5) * 8) * .05);\r\n" +
        "x = x * .95;\r\n" +
        "y = y * .95;",

        "y = y * ( 1 + (sin(r + $PI/2) * .3) );\r\n" +
        "x = x * ( 1 + (cos(r + $PI/2) * .3) );\r\n" +
        "x = x * .995;\r\n" +
        "y = y * .995;",

        "y = (r*6)/($PI); x = d;",
    ];

    /// <summary>
    /// Parallel to BuiltInCode: whether each expression works on x and y instead of d and r.
    /// </summary>
    private static readonly bool[] BuiltInRectangular = [false, false, true, true, true, true];

    /// <summary>
    /// Selected effect: 0 draws nothing, 1 to 23 are built in, and Custom runs _expression.
    /// </summary>
    private int _effect = 1;
    /// <summary>
    /// Nonzero averages the moved picture with the input.
    /// </summary>
    private int _blend;
    /// <summary>
    /// Bit 0 switches Render to scattering input pixels to their table offsets; bit 1 makes each
    /// beat flip bit 0.
    /// </summary>
    private int _sourceMapped;
    /// <summary>
    /// The value read by Load, kept so Restart can undo the flips made on beats.
    /// </summary>
    private int _loadedSourceMapped;
    private int _rectangular;
    private int _subpixel = 1;
    private int _wrap;
    private string _expression = string.Empty;

    /// <summary>
    /// One entry per target pixel: the source index to read in gather mode, or the destination
    /// index in scatter mode.
    /// </summary>
    private int[] _offsets = [];
    /// <summary>
    /// Filter weights per pixel, from 0 to 248 in steps of 8, valid only while _tableSubpixel is
    /// set.
    /// </summary>
    private byte[] _xFraction = [];
    private byte[] _yFraction = [];
    /// <summary>
    /// Size the table was built for; Render compares these with the frame to decide on a rebuild.
    /// </summary>
    private int _tableWidth;
    private int _tableHeight;
    /// <summary>
    /// Whether the current table carries weights, fixed when the table is built.
    /// </summary>
    private bool _tableSubpixel;

    public Movement(AvsShared shared)
        : base(shared)
    {
    }

    public override void Load(AvsConfigReader config)
    {
        _effect = config.ReadInt(_effect);

        // Only custom effects carry an expression in the config, placed between the effect number
        // and the blend setting.
        if (_effect == Custom)
        {
            // Custom expressions may be prefixed "!rect " for rectangular
            // coordinates.
            int position = config.Position;

            // The prefix is matched byte by byte and consumed, and it sets _rectangular before the
            // string is read.
            if (config[position] == '!' && config[position + 1] == 'r' && config[position + 2] == 'e' && config[position + 3] == 'c' && config[position + 4] == 't' && config[position + 5] == ' ')
            {
                config.Position += 6;
                _rectangular = 1;
            }

            // A leading byte of 1 marks a length-read string. Otherwise the expression sits in a
            // fixed 256-byte field, which is read only when at least that much remains.
            if (config[config.Position] == 1)
            {
                config.Position += 1;
                _expression = config.ReadString();
            }
            else if (config.Remaining >= 256)
            {
                // The six prefix bytes already consumed count toward the 256-byte field.
                _expression = config.ReadFixedString(256 - (_rectangular != 0 ? 6 : 0));
            }
        }

        _blend = config.ReadInt(_blend);
        _sourceMapped = config.ReadInt(_sourceMapped);
        // Read after the prefix check, so the prefix value is only passed in as the argument here.
        _rectangular = config.ReadInt(_rectangular);
        _subpixel = config.ReadInt(0);
        _wrap = config.ReadInt(0);

        // Versions before 4.5 stored the effect at the end instead.
        if (_effect == 0)
        {
            _effect = config.ReadInt(0);
        }

        // Negative numbers and unknown effects other than Custom fall back to 0, which Render
        // treats as off.
        if ((_effect != Custom && _effect > LastEffect) || _effect < 0)
        {
            _effect = 0;
        }

        _loadedSourceMapped = _sourceMapped;
        // Zero forces Render to rebuild the table with the newly loaded settings.
        _tableWidth = 0;
    }

    public override void Restart()
    {
        // Undoes any flips of bit 0 made on beats.
        _sourceMapped = _loadedSourceMapped;
    }

    public override int Render(AvsRenderContext context, int[] framebuffer, int[] fbout)
    {
        // Effect 0 leaves the picture untouched.
        if (_effect == 0)
        {
            return 0;
        }

        int width = context.Width;
        int height = context.Height;

        // The table depends only on size and settings, so it is reused until the frame size
        // changes. Effect 1's random jitter is therefore drawn once per rebuild, not once per
        // frame.
        if (_tableWidth != width || _tableHeight != height || _offsets.Length != width * height)
        {
            BuildTable(context, width, height);
        }

        // On a beat, optionally toggle between forward and backward mapping.
        if ((_sourceMapped & 2) != 0 && context.IsBeat)
        {
            _sourceMapped ^= 1;
        }

        int[] offsets = _offsets;
        byte[] xFraction = _xFraction;
        byte[] yFraction = _yFraction;
        bool blend = _blend != 0;

        if ((_sourceMapped & 1) != 0)
        {
            // Backwards mapping: write each source pixel to where it goes, keeping
            // the brightest of any collisions, then blend with the (current) source.
            if (blend)
            {
                // With blending, the scatter starts from the input, so the Max below keeps the
                // brighter of the input and the moved pixel.
                Array.Copy(framebuffer, fbout, width * height);
            }
            else
            {
                // Without blending, pixels that no source lands on stay black.
                Array.Clear(fbout, 0, width * height);
            }

            // The scatter is serial: two sources can land anywhere in the target.
            for (int i = 0; i < width * height; i++)
            {
                int destination = offsets[i];
                // AvsBlend.Max settles collisions, so when two sources land on one target the
                // brighter one stays.
                fbout[destination] = AvsBlend.Max(framebuffer[i], fbout[destination]);
            }

            if (blend)
            {
                context.ForEachRow(y =>
                {
                    int row = y * width;
                    for (int end = row + width; row < end; row++)
                    {
                        fbout[row] = AvsBlend.Average(fbout[row], framebuffer[row]);
                    }
                });
            }

            // 1 goes with a result written to fbout, as in the gather path.
            return 1;
        }

        // Read from the table rather than _subpixel, since the table may have been built without
        // weights.
        bool subpixel = _tableSubpixel;

        // Four specialised row loops by (subpixel, blend), keeping the variant
        // branches out of the inner loop.
        context.ForEachRow(y =>
        {
            int row = y * width;
            int rowEnd = row + width;

            if (subpixel && blend)
            {
                for (; row < rowEnd; row++)
                {
                    // Bilinear gets the source offset and both weights of this pixel.
                    fbout[row] = AvsBlend.Average(framebuffer[row], MoveHelpers.Bilinear(framebuffer, offsets[row], width, xFraction[row], yFraction[row]));
                }
            }
            else if (subpixel)
            {
                for (; row < rowEnd; row++)
                {
                    fbout[row] = MoveHelpers.Bilinear(framebuffer, offsets[row], width, xFraction[row], yFraction[row]);
                }
            }
            else if (blend)
            {
                for (; row < rowEnd; row++)
                {
                    fbout[row] = AvsBlend.Average(framebuffer[row], framebuffer[offsets[row]]);
                }
            }
            else
            {
                for (; row < rowEnd; row++)
                {
                    // Plain gather: each output pixel copies the input pixel at its table offset.
                    fbout[row] = framebuffer[offsets[row]];
                }
            }
        });

        return 1;
    }

    // Effects 18 and up are built-in code expressions.
    private static bool UsesCode(int effect) => effect >= 18 && effect <= LastEffect;

    private void BuildTable(AvsRenderContext context, int w, int h)
    {
        int size = w * h;

        // Arrays are reallocated only when the pixel count changes, so a resize to the same area
        // keeps them.
        if (_offsets.Length != size)
        {
            _offsets = new int[size];
            _xFraction = new byte[size];
            _yFraction = new byte[size];
        }

        _tableWidth = w;
        _tableHeight = h;

        // Subpixel filtering applies to the radial and code effects, except effect 7.
        _tableSubpixel = _subpixel != 0 && w >= 2 && h >= 2 &&
            ((_effect >= 3 && _effect <= LastEffect && _effect != 7) || _effect == Custom);

        int[] offsets = _offsets;

        if (_effect == 1)
        {
            for (int i = 0; i < size; i++)
            {
                // Steps of -1, 0 or 1 in x and in y. For example, draws of 2 and 0 at i = w + 5
                // give w + 6 - w = 6. The clamp works on the flat index, so it bounds the buffer,
                // not the row.
                int offset = i + Shared.Random.Next(3) - 1 + (Shared.Random.Next(3) - 1) * w;
                offsets[i] = Math.Min(size - 1, Math.Max(offset, 0));
            }
        }
        else if (_effect == 2)
        {
            for (int y = 0; y < h; y++)
            {
                // Each row reads from w/64 pixels to its right, wrapping; with w = 640, pixel 0
                // reads 10 and pixel 630 reads 0.
                int from = w / 64;

                for (int x = 0; x < w; x++)
                {
                    offsets[y * w + x] = y * w + from++;

                    if (from >= w)
                    {
                        from -= w;
                    }
                }
            }
        }
        else if (_effect == 7)
        {
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // Pixels with bit 1 of x or of y set keep their place, so only one 2x2 block
                    // in each 4x4 cell moves.
                    if ((x & 2) != 0 || (y & 2) != 0)
                    {
                        offsets[y * w + x] = x + y * w;
                    }
                    else
                    {
                        int halfWidth = w / 2;
                        int halfHeight = h / 2;
                        // The even-rounded point is pulled 1/8 of the way toward the centre; with
                        // w = 640 and h = 480, pixel (0, 0) reads from (40, 30).
                        int offsetX = halfWidth + ((x & ~1) - halfWidth) * 7 / 8;
                        int offsetY = halfHeight + ((y & ~1) - halfHeight) * 7 / 8;
                        offsets[y * w + x] = offsetX + offsetY * w;
                    }
                }
            }
        }
        else if (_effect >= FirstRadial && _effect <= LastEffect && !UsesCode(_effect))
        {
            // Covers 3 to 17 except 7, which is handled above.
            BuildRadial(context, w, h);
        }
        else
        {
            // Effects 18 to 23 and Custom.
            BuildFromCode(w, h);
        }
    }

    private void BuildRadial(AvsRenderContext context, int w, int h)
    {
        // Half the frame's diagonal, the distance scale the radial formulas use.
        double maxDistance = Math.Sqrt((w * w + h * h) / 4.0);
        int effect = _effect;

        // Each row writes only its own table entries, and Radial keeps no state.
        context.ForEachRow(y =>
        {
            for (int x = 0; x < w; x++)
            {
                // The centre is at the integer halves w/2 and h/2.
                double dx = x - w / 2;
                double dy = y - h / 2;
                double d = Math.Sqrt(dx * dx + dy * dy);
                double r = Math.Atan2(dy, dx);
                int xo = 0;

                // Radial rewrites the angle and distance in place; xo is a horizontal shift in
                // 1/256ths of the width.
                Radial(effect, ref r, ref d, maxDistance, ref xo);

                // The +0.5 makes the truncation in Store round to the nearest pixel.
                double sourceY = h / 2 + Math.Sin(r) * d + 0.5;
                // Effect 14's xo of 8 shifts by w/32, which is 20 pixels at w = 640.
                double sourceX = w / 2 + Math.Cos(r) * d + 0.5 + xo * w / 256.0;
                Store(y * w + x, sourceY, sourceX, w, h);
            }
        });
    }

    /// <summary>
    /// Formulas for effects 3 to 6 and 8 to 17; any other value leaves r, d and xo unchanged.
    /// </summary>
    private static void Radial(int effect, ref double r, ref double d, double maxDistance, ref int xo)
    {
        switch (effect)
        {
            case 3:
                r += 0.1 - 0.2 * (d / maxDistance);
                d *= 0.96;
                break;
            case 4:
                d *= 0.99 * (1.0 - (Math.Sin(r)) / 32.0);
                r += 0.03 * Math.Sin(d / maxDistance * Math.PI * 4.0);
                break;
            case 5:
                d *= 0.94 + Math.Cos(r * 32.0) * 0.06;
                break;
            case 6:
                d *= 1.01 + Math.Cos(r * 4) * 0.04;
                r += 0.03 * Math.Sin(d / maxDistance * Math.PI * 4.0);
                break;
            case 17:
                d *= 1.0 - ((d / maxDistance) - 0.35) * 0.5;
                r += 0.1;
                break;
            case 8:
                r += 0.1 * Math.Sin(d / maxDistance * Math.PI * 5);
                break;
            case 9:
            {
                double sin = Math.Sin(d / maxDistance * Math.PI);
                d -= 8.0 * sin * sin * sin * sin * sin;
                break;
            }
            case 10:
            {
                double sin = Math.Sin(d / maxDistance * Math.PI);
                d -= 8.0 * sin * sin * sin * sin * sin;
                double cos = Math.Cos(d / maxDistance * Math.PI / 2.0);
                r += 0.1 * cos * cos * cos;
                break;
            }
            case 11:
                d *= 0.95 + Math.Cos(r * 5.0 - Math.PI * 0.4) * 0.03;
                break;
            case 12:
                r += 0.04;
                d *= 0.96 + Math.Cos(d / maxDistance * Math.PI) * 0.05;
                break;
            case 13:
            {
                double cos = Math.Cos(d / maxDistance * Math.PI);
                r += 0.07 * cos;
                d *= 0.98 + cos * 0.1;
                break;
            }
            case 14:
                r += 0.1 - 0.2 * (d / maxDistance);
                d *= 0.96;
                xo = 8;
                break;
            case 15:
                // Every pixel reads from a single circle at 0.15 of maxDistance.
                d = maxDistance * 0.15;
                break;
            case 16:
                r = Math.Cos(r * 3);
                break;
        }
    }

    private void BuildFromCode(int w, int h)
    {
        bool custom = _effect == Custom;
        // Built-in effects index the table by effect minus 18, so 18 reads entry 0 and 23 reads
        // entry 5.
        string code = custom ? _expression : BuiltInCode[_effect - 18];
        bool rectangular = custom ? _rectangular != 0 : BuiltInRectangular[_effect - 18];

        // Index finds each variable's slot in context.Values, which the loop writes before each
        // run and reads after it.
        EelContext context = NewContext();
        int vardD = context.Index("d");
        int vardR = context.Index("r");
        int vardX = context.Index("x");
        int vardY = context.Index("y");
        int vardWidth = context.Index("sw");
        int vardHeight = context.Index("sh");

        EelCode eel = MoveHelpers.Compile(this, context, code, "The Movement's code", out bool compiled);

        // A failed compile, or a frame under 2 pixels wide or tall, gets an identity table. The
        // size check also keeps cx and cy from being 0 before they are inverted.
        if (!compiled || w < 2 || h < 2)
        {
            _tableSubpixel = false;

            for (int i = 0; i < w * h; i++)
            {
                _offsets[i] = i;
            }

            return;
        }

        double[] values = context.Values;
        values[vardWidth] = w;
        values[vardHeight] = h;

        // As in BuildRadial, d is scaled by half the diagonal, so it runs from 0 at the centre to
        // 1 at a corner.
        double maxDistance = Math.Sqrt(w * w + h * h) / 2.0;
        double distanceScale = 1.0 / maxDistance;
        double cx = w / 2;
        double cy = h / 2;
        double invCx = 1.0 / cx;
        double invCy = 1.0 / cy;
        bool subpixel = _tableSubpixel;

        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                double dx = x - cx;
                double dy = y - cy;

                // x and y run from -1 at the left and top edges to about 1 at the right and bottom
                // edges.
                values[vardX] = dx * invCx;
                values[vardY] = dy * invCy;
                values[vardD] = Math.Sqrt(dx * dx + dy * dy) * distanceScale;
                // The +pi/2 puts r = 0 straight above the centre: at dx = 0 and dy = -1, Atan2
                // gives -pi/2.
                values[vardR] = Math.Atan2(dy, dx) + Math.PI / 2.0;

                // The expression reads and rewrites the slots in place.
                eel.Run();

                double sourceY;
                double sourceX;

                if (!rectangular)
                {
                    // Coordinates are polar, angle pre-offset by +pi/2.
                    double distanceBuffer = values[vardD] * maxDistance;
                    double angle = values[vardR] - Math.PI / 2.0;
                    sourceY = h / 2 + Math.Sin(angle) * distanceBuffer;
                    sourceX = w / 2 + Math.Cos(angle) * distanceBuffer;
                }
                else
                {
                    // The inverse of the mapping above, so an unchanged x of -1 gives column 0.
                    sourceY = (values[vardY] + 1.0) * cy;
                    sourceX = (values[vardX] + 1.0) * cx;
                }

                if (!subpixel)
                {
                    // Without weights, Store's truncation would round down; the added half pixel
                    // makes it round to the nearest pixel.
                    sourceY += 0.5;
                    sourceX += 0.5;
                }

                Store(y * w + x, sourceY, sourceX, w, h);
            }
        }
    }

    // Integerises a (possibly subpixel) source position into the table: target
    // offset, and the 5-bit interpolation weights where the table is filtered.
    private void Store(int at, double sourceY, double sourceX, int w, int h)
    {
        // Casting truncates toward zero.
        int y = (int)sourceY;
        int x = (int)sourceX;

        if (_tableSubpixel)
        {
            // Fractions are in 32nds; for example, sourceX = 10.75 gives x = 10 and subX = 24.
            int subX = (int)(32.0 * (sourceX - x));
            int subY = (int)(32.0 * (sourceY - y));

            if (_wrap != 0)
            {
                // Wrapping by w-1 and h-1 keeps a filtered pixel's right and lower neighbours
                // inside the frame.
                x %= w - 1;
                y %= h - 1;

                if (x < 0)
                {
                    x += w - 1;
                }

                if (y < 0)
                {
                    y += h - 1;
                }
            }
            else
            {
                if (x < 0)
                {
                    subX = 0;
                    x = 0;
                }

                // At or past the last column, the pixel becomes the full right weight of column
                // w-2.
                if (x >= w - 1)
                {
                    subX = 31;
                    x = w - 2;
                }

                if (y < 0)
                {
                    subY = 0;
                    y = 0;
                }

                if (y >= h - 1)
                {
                    subY = 31;
                    y = h - 2;
                }
            }

            // Both weights are packed into one word, then unpacked.
            uint value = ((uint)subY << 22) | ((uint)subX << 27);
            _offsets[at] = x + y * w;
            // Shifting and masking with 0xF8 leaves each weight as its fraction times 8, from 0 to
            // 248, with the other weight's bits masked away; subX = 24 gives 192.
            _xFraction[at] = (byte)(value >> 24 & 0xF8);
            _yFraction[at] = (byte)(value >> 19 & 0xF8);
        }
        else
        {
            if (_wrap != 0)
            {
                // Without weights the wrap uses the full width and height. C#'s % keeps the sign
                // of the operand, hence the corrections below.
                x %= w;
                y %= h;

                if (x < 0)
                {
                    x += w;
                }

                if (y < 0)
                {
                    y += h;
                }
            }
            else
            {
                // Without wrap, positions outside the frame repeat its edge pixels.
                x = Math.Clamp(x, 0, w - 1);
                y = Math.Clamp(y, 0, h - 1);
            }

            _offsets[at] = x + y * w;
        }
    }
}
