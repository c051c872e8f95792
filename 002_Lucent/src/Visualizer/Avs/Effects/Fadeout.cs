// Port of AVS r_fade.

namespace Lucent.Visualizer.Avs.Effects;

[AvsEffect(AvsEffectKind.Fadeout)]
public sealed class Fadeout : AvsEffect
{
    /// <summary>
    /// How far each channel moves per frame toward the target colour; 0 turns the effect off.
    /// </summary>
    private int _length = 16;
    private int _colour;
    /// <summary>
    /// Three 256-entry lookup tables, one per byte of _colour, lowest byte first.
    /// </summary>
    private readonly byte[] _table = new byte[768];

    public Fadeout(AvsShared shared) : base(shared)
    {
        MakeTable();
    }

    public override void Load(AvsConfigReader config)
    {
        _length = config.ReadInt(_length);
        _colour = config.ReadInt(_colour);
        MakeTable();
    }

    private void MakeTable()
    {
        for (var p = 0; p < 3; p++)
        {
            var c = (_colour >> (p * 8)) & 0xFF;
            for (var i = 0; i < 256; i++)
            {
                // Values move _length toward the target and snap to it once within range: with
                // target 0 and length 16, 100 becomes 84 and 10 becomes 0.
                var faded = i <= c - _length ? i + _length : i >= c + _length ? i - _length : c;
                _table[(p * 256) + i] = (byte)faded;
            }
        }
    }

    public override int Render(AvsRenderContext context, int[] framebuffer, int[] fbout)
    {
        if (_length == 0)
        {
            return 0;
        }

        var table = _table;
        var w = context.Width;
        context.ForEachRow(y =>
        {
            var at = y * w;
            var end = at + w;
            while (at < end)
            {
                var colour = framebuffer[at];
                // Each byte is looked up in its own table; the top byte of every pixel comes out
                // as 0, and the framebuffer is changed in place, hence the return of 0.
                framebuffer[at] = table[colour & 0xFF]
                    | (table[256 + ((colour >> 8) & 0xFF)] << 8)
                    | (table[512 + ((colour >> 16) & 0xFF)] << 16);
                at++;
            }
        });

        return 0;
    }
}
