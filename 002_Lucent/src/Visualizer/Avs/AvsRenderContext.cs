using System.Threading.Tasks;

namespace Lucent.Visualizer.Avs;

// What an effect sees of the frame being rendered.
public sealed class AvsRenderContext
{
    public AvsRenderContext(AvsShared shared)
    {
        Shared = shared;
    }

    public AvsShared Shared { get; }
    public int Width { get; internal set; }
    public int Height { get; internal set; }
    public bool IsBeat { get; internal set; }
    public AvsAudio Audio => Shared.Audio;
    public float DotScale => Shared.DotScale;

    public void ForEachRow(Action<int> row) => ForEachRow(0, Height, row);

    // Small areas run on the calling thread; larger ones are split into bands of rows.
    public void ForEachRow(int from, int to, Action<int> row)
    {
        int count = to - from;
        if (count <= 0)
            return;
        // Work under 32768 pixels, or a single thread, is not worth scheduling.
        if (count * Width < 32768 || Shared.Threads <= 1)
        {
            for (int y = from; y < to; y++)
                row(y);
            return;
        }

        // About four bands per thread to even out uneven rows, never more bands than rows.
        int bands = Math.Min(count, Shared.Threads * 4);
        Parallel.For(0, bands, Shared.Parallel, band =>
        {
            // Long arithmetic avoids overflow in count * band; the bands tile from..to without
            // gaps.
            int start = from + (int)((long)count * band / bands);
            int end = from + (int)((long)count * (band + 1) / bands);
            for (int y = start; y < end; y++)
                row(y);
        });
    }
}
