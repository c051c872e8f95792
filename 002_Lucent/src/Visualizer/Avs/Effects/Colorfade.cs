/*
 * Shifts each channel of every pixel by a signed offset through lookup tables, choosing one of
 * four offset arrangements by which channel of the pixel is strictly largest. Three current
 * offsets in _faderPos move one step per frame toward their targets. On beats they may jump to the
 * configured beat offsets or to random values, depending on bits of _enabled. The tables are
 * refilled from the current offsets every frame before the per-pixel pass.
 */
namespace Lucent.Visualizer.Avs.Effects;

/// <summary>
///     Effect 11 — Color Fade. Re-tints the frame by three independent RGB fading levels;
///     each fader walks toward its target by one per frame.
/// </summary>
[AvsEffect(11)]
public sealed class Colorfade : AvsEffect
{
    /// <summary>
    /// _faders holds target offsets, _beatFaders the offsets jumped to on a beat, and _faderPos the
    /// offsets in use.
    /// </summary>
    private readonly int[] _beatFaders = [8, -8, -8];
    /// <summary>
    /// Four tables of three 256-byte channel lookups each, one per dominant-channel case.
    /// </summary>
    private readonly byte[] _table = new byte[3 * 256 * 4];
    private readonly int[] _faderPos = [8, -8, -8];
    private readonly int[] _faders = [8, -8, -8];
    private int _enabled = 1;

    public Colorfade(AvsShared shared) : base(shared)
    {
    }

    public override void Load(AvsConfigReader config)
    {
        _enabled = config.ReadInt(_enabled);
        for (var i = 0; i < 3; i++)
            _faders[i] = config.ReadInt(_faders[i]);
        // The beat offsets default to the freshly read targets when the block ends before them.
        Array.Copy(_faders, _beatFaders, 3);
        for (var i = 0; i < 3; i++)
            _beatFaders[i] = config.ReadInt(_beatFaders[i]);
        Array.Copy(_faders, _faderPos, 3);
    }

    public override int Render(AvsRenderContext context, int[] framebuffer, int[] fbout)
    {
        if (_enabled == 0)
            return 0;

        Step(0, _faders[0]);
        // Slot 1 walks toward target 2 and slot 2 toward target 1.
        Step(1, _faders[2]);
        Step(2, _faders[1]);

        // Without bit 4, the offsets snap back to the targets every frame, so beats and stepping
        // have no visible effect.
        if ((_enabled & 4) == 0)
        {
            Array.Copy(_faders, _faderPos, 3);
        }
        else if (context.IsBeat && (_enabled & 2) != 0)
        {
            var random = Shared.Random;
            _faderPos[0] = random.Next(32) - 6;
            _faderPos[1] = random.Next(64) - 32;
            // The second random offset avoids -15..15: -15..-1 becomes -32 and 0..15 becomes 32.
            if (_faderPos[1] is < 0 and > -16)
                _faderPos[1] = -32;
            if (_faderPos[1] is >= 0 and < 16)
                _faderPos[1] = 32;
            _faderPos[2] = random.Next(32) - 6;
        }
        else if (context.IsBeat)
        {
            Array.Copy(_beatFaders, _faderPos, 3);
        }

        var r = _faderPos[0];
        var g = _faderPos[1];
        var b = _faderPos[2];
        Fill(0, b, g, r);
        Fill(1, g, r, b);
        Fill(2, r, b, g);
        Fill(3, b, b, b);

        var table = _table;
        var width = context.Width;
        context.ForEachRow(y =>
        {
            var i = y * width;
            var end = i + width;
            for (; i < end; i++)
            {
                var p = framebuffer[i];
                var blue = p & 0xFF;
                var red = (p >> 8) & 0xFF;
                var green = (p >> 16) & 0xFF;
                var dr = red - green;
                var dg = green - blue;
                // Kind 0 is chosen when bits 8..15 exceed both other bytes, 1 when the low byte
                // does, 2 when bits 16..23 do, and 3 on ties. Bytes 10, 200 and 50, from low to
                // high, give dr = 150 and -dg = -40, so kind 0.
                var kind = dr > 0 && dr > -dg ? 0 :
                    dg < 0 && dr < -dg ? 1 :
                    dr < 0 && dg > 0 ? 2 : 3;
                var o = kind * 768;
                // The top byte of each pixel is dropped.
                framebuffer[i] = table[o + blue] |
                                 (table[o + 256 + red] << 8) |
                                 (table[o + 512 + green] << 16);
            }
        });
        return 0;
    }

    private void Step(int i, int target)
    {
        if (_faderPos[i] < target) _faderPos[i]++;
        if (_faderPos[i] > target) _faderPos[i]--;
    }

    /// <summary>
    ///     One of the four lookup tables: index k -> clamp(k + delta).
    /// </summary>
    private void Fill(int kind, int d0, int d1, int d2)
    {
        var o = kind * 768;
        for (var i = 0; i < 256; i++)
        {
            // Entries are clamped, so offset -8 maps 5 to 0 and offset 8 maps 250 to 255.
            _table[o + i] = (byte)Math.Clamp(i + d0, 0, 255);
            _table[o + 256 + i] = (byte)Math.Clamp(i + d1, 0, 255);
            _table[o + 512 + i] = (byte)Math.Clamp(i + d2, 0, 255);
        }
    }
}
