/*
 * Lights the framebuffer as an embossed surface and writes the result into fbout. The height at
 * each pixel comes from the brightest channel of a depth buffer, and a light placed by user
 * scripts adds brightness where the surface faces it. Render runs the init script once, the frame
 * script every frame and the beat script on beats, all sharing one compiled context, then reads x,
 * y and bi from it. A beat can raise the depth to _beatDepth, which then steps back towards _depth
 * over _durationFrames frames. Border pixels are left black in fbout, and so are pixels with four
 * black neighbours when the framebuffer is its own depth source. Render returns 1.
 */
using System;
using Lucent.Visualizer.MilkDrop;

namespace Lucent.Visualizer.Avs.Effects;

/// <summary>
/// Bump (effect group 29). An embossed lighting effect: height is derived from
/// a buffer's brightness and the surface is lit from a programmable point.
/// </summary>
[AvsEffect(29)]
public sealed class Bump : AvsEffect
{
    private int _enabled = 1;
    private int _durationFrames = 15;
    private int _depth = 30;
    private int _beatDepth = 100;
    private int _onBeat;
    private int _blend;
    private int _blendAverage;
    private int _showLight;
    private int _invert;
    // Non-zero takes the light position as a percentage.
    private int _oldStyle;
    private string _frameCode =
        "x=0.5+cos(t)*0.3;\r\ny=0.5+sin(t)*0.3;\r\nt=t+0.1;";
    private string _beatCode = string.Empty;
    private string _initCode = "t=0;";
    private int _buffer;

    /// <summary>
    /// _thisDepth is the depth in use this frame; _framesLeft counts the frames of a beat fade
    /// still to run.
    /// </summary>
    private int _thisDepth = 30;
    private int _framesLeft;

    private Compiled? _compiled;

    public Bump(AvsShared shared)
        : base(shared)
    {
    }

    public override void Load(AvsConfigReader config)
    {
        _enabled = config.ReadInt(_enabled);
        _onBeat = config.ReadInt(_onBeat);
        _durationFrames = config.ReadInt(_durationFrames);
        _depth = config.ReadInt(_depth);
        _beatDepth = config.ReadInt(_beatDepth);
        _blend = config.ReadInt(_blend);
        _blendAverage = config.ReadInt(_blendAverage);

        _frameCode = config.ReadString();
        _beatCode = config.ReadString();
        _initCode = config.ReadString();

        _showLight = config.ReadInt(_showLight);
        _invert = config.ReadInt(_invert);
        _oldStyle = config.ReadInt(1);
        _buffer = config.ReadInt(_buffer);

        _thisDepth = _depth;
        _framesLeft = 0;
    }

    public override void Restart()
    {
        if (_compiled is not null)
        {
            // Clearing Initialised makes the next Render run the init script again.
            _compiled.Initialised = false;
        }

        _thisDepth = _depth;
        _framesLeft = 0;
    }

    public override int Render(AvsRenderContext context, int[] framebuffer, int[] fbout)
    {
        if (_enabled == 0)
        {
            return 0;
        }

        // The scripts are compiled from the code strings on the first Render.
        Compiled e = _compiled ??= new Compiled(this);
        int w = context.Width;
        int h = context.Height;

        // Zero means the live image, otherwise a numbered save buffer.
        int[]? depthBuffer = _buffer == 0
            ? framebuffer
            : Shared.Buffer(_buffer - 1, w, h, false);
        if (depthBuffer is null)
        {
            return 0;
        }

        bool sameBuffer = depthBuffer == framebuffer;

        if (!e.Initialised)
        {
            e.Init.Run();
            e.Initialised = true;
        }

        e.Frame.Run();
        if (context.IsBeat)
        {
            e.Beat.Run();
        }

        double[] v = e.Values;
        // These values are written after the scripts have run, so the scripts see the previous
        // frame's values. -1 means true and 1 false.
        v[e.IsBeat] = context.IsBeat ? -1 : 1;
        v[e.IsLongBeat] = _framesLeft != 0 ? -1 : 1;

        // A beat restarts the fade at _beatDepth; outside a fade, the depth is reset to _depth
        // every frame.
        if (_onBeat != 0 && context.IsBeat)
        {
            _thisDepth = _beatDepth;
            _framesLeft = _durationFrames;
        }
        else if (_framesLeft == 0)
        {
            _thisDepth = _depth;
        }

        // Pixels the lighting loop skips stay black, including the one-pixel border.
        Array.Clear(fbout, 0, w * h);

        int cx;
        int cy;
        // Old style reads x and y as percentages, otherwise as fractions of the frame: x 0.5 with
        // w 640 puts the light at column 320.
        if (_oldStyle != 0)
        {
            cx = (int)(v[e.X] / 100.0 * w);
            cy = (int)(v[e.Y] / 100.0 * h);
        }
        else
        {
            cx = (int)(v[e.X] * w);
            cy = (int)(v[e.Y] * h);
        }

        cx = Math.Clamp(cx, 0, w);
        cy = Math.Clamp(cy, 0, h);

        if (_showLight != 0)
        {
            AvsDraw.Dot(fbout, cx, cy, w, h, 0xffffff, (int)MathF.Round(context.DotScale), 0);
        }

        // bi is clamped to 0..1 and written back, so the scripts see the clamped value.
        v[e.Bi] = Math.Min(Math.Max(v[e.Bi], 0.0), 1.0);

        // During a fade _thisDepth is not reset, so this scaling compounds across the fade's
        // frames.
        _thisDepth = (int)(_thisDepth * v[e.Bi]);
        // Depth is rescaled from percent to 1/256ths: 30 gives 76.
        int depthScaled = (_thisDepth << 8) / 100;

        if (w >= 3 && h >= 3)
        {
            bool invert = _invert != 0;
            int mode = _blend != 0 ? AvsBlendModes.Add : _blendAverage != 0 ? AvsBlendModes.Average : 0;

            context.ForEachRow(1, h - 1, y =>
            {
                int dif1 = y - cy;
                // dif0 and dif1 are this pixel's offset from the light, x - cx and y - cy.
                int dif0 = 1 - cx;
                int row = y * w + 1;
                int end = y * w + w - 1;

                while (row < end)
                {
                    int left = depthBuffer[row - 1];
                    int right = depthBuffer[row + 1];
                    int up = depthBuffer[row - w];
                    int down = depthBuffer[row + w];

                    // With the framebuffer as its own depth source, pixels whose four neighbours
                    // are all black are skipped.
                    if (!sameBuffer || left != 0 || right != 0 || up != 0 || down != 0)
                    {
                        int dif2 = DepthOf(right, invert) - DepthOf(left, invert) - dif0;
                        int dif3 = DepthOf(down, invert) - DepthOf(up, invert) - dif1;
                        // Slope minus distance from the light, folded so the result falls to 0 at
                        // 127. A non-positive value in either direction adds no light.
                        dif2 = 127 - Math.Abs(dif2);
                        dif3 = 127 - Math.Abs(dif3);

                        int c = framebuffer[row];
                        // Example: a flat pixel under the light has dif2 = dif3 = 127; with
                        // depthScaled 76, 127 * 127 * 76 >> 14 = 74 is added to each channel.
                        int lit = dif2 <= 0 || dif3 <= 0
                            ? SetDepth0(c)
                            : SetDepth((dif2 * dif3 * depthScaled) >> 14, c);

                        fbout[row] = mode switch
                        {
                            AvsBlendModes.Add => AvsBlend.Add(c, lit),
                            AvsBlendModes.Average => AvsBlend.Average(c, lit),
                            _ => lit,
                        };
                    }

                    row++;
                    dif0 += 1;
                }
            });
        }

        // Example: _depth 30, _beatDepth 100 and 15 frames give a step of 70 / 15 = 4, so the
        // depth drops by 4 per frame. A duration of 0 leaves _framesLeft at 0, so the division is
        // never reached.
        if (_framesLeft != 0)
        {
            _framesLeft--;
            if (_framesLeft != 0)
            {
                int step = Math.Abs(_depth - _beatDepth) / _durationFrames;
                _thisDepth += step * (_beatDepth > _depth ? -1 : 1);
            }
        }

        return 1;
    }

    private static int DepthOf(int c, bool invert)
    {
        // Height is the largest of the three channels, optionally inverted.
        int depth = Math.Max(Math.Max(c & 0xff, (c & 0xff00) >> 8), (c & 0xff0000) >> 16);
        return invert ? 0xff - depth : depth;
    }

    /// <summary>
    /// Adds the light to every channel and caps each at 0xfe within its own byte, so no channel
    /// carries into the next.
    /// </summary>
    private static int SetDepth(int l, int c) =>
        Math.Min((c & 0x0000ff) + l, 0x00fe) |
        Math.Min((c & 0x00ff00) + (l << 8), 0x00fe00) |
        Math.Min((c & 0xff0000) + (l << 16), 0xfe0000);

    // Without light the channels are only capped, as in SetDepth.
    private static int SetDepth0(int c) =>
        Math.Min(c & 0x0000ff, 0x00fe) |
        Math.Min(c & 0x00ff00, 0x00fe00) |
        Math.Min(c & 0xff0000, 0xfe0000);

    /// <summary>
    /// Looks up the script variables' slots once and compiles the three scripts against one shared
    /// context, so variables set by one script are visible to the others. bi starts at 1, which
    /// leaves the depth unscaled.
    /// </summary>
    private sealed class Compiled
    {
        private readonly EelContext _context;

        public Compiled(Bump effect)
        {
            Lucent.Visualizer.MilkDrop.EelContext context = AvsScript.NewContext(effect.Shared);
            _context = context;

            X = context.Index("x");
            Y = context.Index("y");
            IsBeat = context.Index("isbeat");
            IsLongBeat = context.Index("islbeat");
            Bi = context.Index("bi");
            context.Values[Bi] = 1;

            Frame = effect.Compile(context, effect._frameCode, "The Bump's per frame code");
            Beat = effect.Compile(context, effect._beatCode, "The Bump's on beat code");
            Init = effect.Compile(context, effect._initCode, "The Bump's init code");
        }

        public int X { get; }

        public int Y { get; }

        public int IsBeat { get; }

        public int IsLongBeat { get; }

        public int Bi { get; }

        public EelCode Frame { get; }

        public EelCode Beat { get; }

        public EelCode Init { get; }

        public bool Initialised { get; set; }

        public double[] Values => _context.Values;
    }
}
