/*
 * Recolours each pixel by taking one byte-sized value from it (a single channel, a capped
 * half-sum, the maximum or the average, chosen by _key) and looking that value up in a 256 entry
 * colour table, then blending the result with the original by one of ten modes. Load reads the
 * settings and colour stops and bakes each of the eight maps with Bake. Each Render calls
 * MapThisFrame, which advances the cycling state and returns either a baked map or a crossfade of
 * two maps held in _tween, before the per-pixel pass.
 */
using Lucent.Visualizer.MilkDrop;

namespace Lucent.Visualizer.Avs.Effects;

/// <summary>
///     Effect 13 — Color Map. Remaps the frame through up to eight cycling gradient images,
///     each a list of colour stops baked into a 256 entry table.
/// </summary>
[AvsEffect("Color Map")]
public sealed class ColorMap : AvsEffect
{
    private const int MapCount = 8;
    private const int AnimationSteps = 256;
    private const int BaseSize = 16;
    private const int MapHeaderSize = 60;
    /// <summary>
    /// Each stored stop takes three ints; Load reads the first two (position and colour) and steps
    /// over the third by advancing by this size.
    /// </summary>
    private const int ColourSize = 3 * 4;

    private readonly bool[] _enabled = new bool[MapCount];
    private readonly int[][] _baked = new int[MapCount][];
    private readonly int[] _tween = new int[AnimationSteps];
    private readonly int[] _shown = new int[AnimationSteps];
    /// <summary>
    /// Starting at the full count marks the animation as finished, so the first beat can start a
    /// change even when fast beats are skipped.
    /// </summary>
    private int _animationStep = 256;
    private int _blendMode;
    private int _currentMap;

    private int _cycleMode;
    private int _cycleSpeed = 11;
    private bool _dontSkipFastBeats;
    private int _key;
    private int _nextMap;
    private int _alpha;

    public ColorMap(AvsShared shared) : base(shared)
    {
        for (var i = 0; i < MapCount; i++)
        {
            _baked[i] = new int[AnimationSteps];
            // Until Load replaces them, every map is a two-stop ramp from 0 at index 0 to 0xFFFFFF
            // at index 255, and only map 0 is enabled.
            Bake(_baked[i], [(0, 0), (255, 0xFF_FF_FF)]);
        }

        _enabled[0] = true;
        Array.Copy(_baked[0], _tween, AnimationSteps);
    }

    public override void Load(AvsConfigReader config)
    {
        // A block shorter than the base header leaves every setting, map and stop as it was.
        if (config.Length < BaseSize)
            return;
        _key = config.ReadInt();
        _blendMode = config.ReadInt();
        _cycleMode = config.ReadInt();
        _alpha = config.ReadByte();
        // This byte is read and discarded.
        config.ReadByte();
        _dontSkipFastBeats = config.ReadByte() != 0;
        _cycleSpeed = config.ReadByte();

        // Counts are read as unsigned and widened to long, so a count with the top bit set becomes
        // a large positive bound that the truncation check below ends.
        var counts = new long[MapCount];
        for (var i = 0; i < MapCount; i++)
        {
            var o = BaseSize + i * MapHeaderSize;
            // A map whose header lies past the end keeps its previous enabled flag and gets count
            // 0, so Bake leaves its table unchanged.
            if (config.Length - o < MapHeaderSize)
                continue;
            config.Position = o;
            _enabled[i] = config.ReadInt() != 0;
            counts[i] = (uint)config.ReadInt();
        }

        // Stops for all maps follow the eight headers back to back in map order, so position
        // carries over from one map to the next.
        var position = BaseSize + MapCount * MapHeaderSize;
        var first = false;
        for (var i = 0; i < MapCount; i++)
        {
            var colours = new List<(int, int)>();
            var complete = true;
            for (long c = 0; c < counts[i]; c++)
            {
                if (config.Length - position < ColourSize)
                {
                    complete = false;
                    break;
                }

                config.Position = position;
                var mapIndex = config.ReadInt();
                var colour = config.ReadInt();
                position += ColourSize;
                colours.Add((mapIndex, colour));
            }

            // If a map's stops run past the end of the block, that map and every later map keep
            // their previous tables and cannot become the current map.
            if (!complete)
                break;
            Bake(_baked[i], colours);
            // The first enabled map whose stops were read in full becomes current; if none
            // qualifies, map 0 is used even when disabled.
            if (!_enabled[i] || first)
                continue;
            _currentMap = i;
            first = true;
        }

        if (!first)
            _currentMap = 0;
        // With the next map equal to the current one, no crossfade is pending after a load.
        _nextMap = _currentMap;
        Array.Copy(_baked[_currentMap], _tween, AnimationSteps);
    }

    /// <summary>
    ///     Sorts a stop list and turns it into a 256 entry gradient, lerping between stops
    ///     with a truncating conversion. The first stop holds from 0, the last stop holds to 255.
    /// </summary>
    private static void Bake(int[] baked, List<(int index, int colour)> colours)
    {
        if (colours.Count == 0)
            return;
        // Sorting by position, then by 24-bit colour, fixes the order of stops that share a
        // position.
        colours.Sort((a, b) =>
        {
            if (a.index != b.index)
                return a.index.CompareTo(b.index);
            return (a.colour & 0xFF_FF_FF).CompareTo(b.colour & 0xFF_FF_FF);
        });

        var i = 0;
        var first = colours[0];
        // Indices before the first stop, clamped to 0..256, take the first stop's colour.
        for (; i < Math.Clamp(first.index, 0, AnimationSteps); i++)
            baked[i] = first.colour & 0xFF_FF_FF;
        for (var s = 0; s < colours.Count - 1; s++)
        {
            var from = colours[s];
            var to = colours[s + 1];
            var run = to.index - from.index;
            // With stops (0, 0) and (255, 0xFFFFFF), index 128 gives distance 256 * 128 / 255 =
            // 128.5, truncated to 128. Stops sharing a position run no iterations because i has
            // already reached that position, so run is never zero inside the loop.
            for (; i < Math.Clamp(to.index, 0, AnimationSteps); i++)
            {
                var distance = (int)(256f * (i - from.index) / run);
                baked[i] = AvsBlend.Adjust(to.colour & 0xFF_FF_FF, from.colour & 0xFF_FF_FF, distance & 0xFF);
            }
        }

        // Indices from the last stop to 255 take its colour, so a single stop fills the whole
        // table.
        var last = colours[^1].colour & 0xFF_FF_FF;
        for (; i < AnimationSteps; i++)
            baked[i] = last;
    }

    private int[] MapThisFrame(bool isBeat)
    {
        // Both indices are wrapped into 0..7, negative values included, before indexing _baked.
        _nextMap = ((_nextMap % MapCount) + MapCount) % MapCount;
        _currentMap = ((_currentMap % MapCount) + MapCount) % MapCount;

        // Cycle mode 0 never changes maps and returns the baked table itself.
        if (_cycleMode == 0)
        {
            _animationStep = 0;
            return _baked[_currentMap];
        }

        // At the default speed 11, a crossfade takes 24 frames: 23 * 11 = 253, and the next frame
        // caps at 256.
        _animationStep = Math.Min(_animationStep + _cycleSpeed, AnimationSteps);
        if (isBeat && (!_dontSkipFastBeats || _animationStep == AnimationSteps))
        {
            // The search only runs when some map is enabled, so it cannot loop forever. Mode 1
            // draws at random and may redraw the current map; other modes take the next enabled
            // map in order.
            if (Array.IndexOf(_enabled, true) >= 0)
                do
                {
                    _nextMap = _cycleMode == 1 ? Shared.Random.Next(MapCount) : (_nextMap + 1) % MapCount;
                } while (!_enabled[_nextMap]);

            _animationStep = 0;
        }

        // Reaching 256 makes the target the current map, which ends the crossfade.
        if (_animationStep == AnimationSteps)
            _currentMap = _nextMap;
        // A plain copy of the current map covers the first frame after a beat, a finished fade,
        // and a target equal to the current map.
        if (_animationStep == 0 || _animationStep == AnimationSteps || _currentMap == _nextMap)
        {
            Array.Copy(_baked[_currentMap], _tween, AnimationSteps);
            return _tween;
        }

        var a = _baked[_currentMap];
        var b = _baked[_nextMap];
        // The step is between 1 and 255 here, so the mask leaves it unchanged as the weight toward
        // the target map.
        var fade = _animationStep & 0xFF;
        for (var i = 0; i < AnimationSteps; i++)
            _tween[i] = AvsBlend.Adjust(b[i], a[i], fade);
        return _tween;
    }

    public override int Render(AvsRenderContext context, int[] framebuffer, int[] fbout)
    {
        var mode = _blendMode;
        // Out-of-range modes also leave the cycling state unchanged, since MapThisFrame is not
        // called.
        if (mode is < 0 or > 9)
            return 0;

        Array.Copy(MapThisFrame(context.IsBeat), _shown, AnimationSteps);
        var map = _shown;
        var key = _key;
        var alpha = Math.Clamp(_alpha, 0, 255);
        var width = context.Width;
        context.ForEachRow(y =>
        {
            var i = y * width;
            var end = i + width;
            for (; i < end; i++)
            {
                var pixel = framebuffer[i];
                // The byte at bits 16..23 is named blue and the low byte red, so key 0 selects
                // bits 16..23 and key 2 the low byte.
                var blue = (pixel >> 16) & 0xFF;
                var green = (pixel >> 8) & 0xFF;
                var red = pixel & 0xFF;
                // Key 3 halves the sum and caps it at 255, so channels 200, 100 and 50 give 350 /
                // 2 = 175. Key 4 takes the largest channel, and any other key the truncated
                // average.
                var value = key switch
                {
                    0 => blue,
                    1 => green,
                    2 => red,
                    3 => Math.Min((blue + green + red) / 2, 0xFF),
                    4 => Math.Max(blue, Math.Max(green, red)),
                    _ => (blue + green + red) / 3
                };
                // The top byte of the source pixel is masked off before blending.
                framebuffer[i] = Blend(pixel & 0xFF_FF_FF, map[value], mode, alpha);
            }
        });
        return 0;
    }

    /// <summary>
    ///     Mode 9 mixes by alpha; the caller leaves the frame untouched for modes outside 0..9.
    /// </summary>
    private static int Blend(int under, int colour, int mode, int alpha)
    {
        return mode switch
        {
            0 => colour,
            1 => AvsBlend.Add(under, colour),
            2 => AvsBlend.Max(under, colour),
            3 => AvsBlend.Min(under, colour),
            4 => Half(under, colour),
            5 => AvsBlend.Subtract(under, colour),
            6 => AvsBlend.Subtract(colour, under),
            7 => Times(under, colour),
            8 => under ^ colour,
            _ => Mix(under, colour, alpha)
        };
    }

    private static int Half(int a, int b)
    {
        // Each channel is averaged rounding up, so 255 and 0 give 128.
        return ((((a & 0xFF) + (b & 0xFF) + 1) >> 1) |
                (((((a >> 8) & 0xFF) + ((b >> 8) & 0xFF) + 1) >> 1) << 8) |
                (((((a >> 16) & 0xFF) + ((b >> 16) & 0xFF) + 1) >> 1) << 16));
    }

    private static int Times(int a, int b)
    {
        // Each channel product is shifted right by 8, dividing by 256, so 255 times 255 gives 254.
        return (((a & 0xFF) * (b & 0xFF)) >> 8) |
               (((((a >> 8) & 0xFF) * ((b >> 8) & 0xFF)) >> 8) << 8) |
               (((((a >> 16) & 0xFF) * ((b >> 16) & 0xFF)) >> 8) << 16);
    }

    private static int Mix(int a, int b, int v)
    {
        // Weights are 255 - v and v over 256, so v = 255 turns a 255 channel of b into 254.
        var inv = 255 - v;
        return (((a & 0xFF) * inv + (b & 0xFF) * v) >> 8) |
               (((((a >> 8) & 0xFF) * inv + ((b >> 8) & 0xFF) * v) >> 8) << 8) |
               (((((a >> 16) & 0xFF) * inv + ((b >> 16) & 0xFF) * v) >> 8) << 16);
    }
}
