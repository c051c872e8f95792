using Lucent.Visualizer.MilkDrop;

namespace Lucent.Visualizer.Avs;

// State shared by the whole AVS pipeline: audio analysis, scratch framebuffers, the preset's
// global eel registers and a couple of per-preset settings.
public sealed class AvsShared
{
    public const int BufferCount = 8;
    private readonly int[][] _buffers = new int[BufferCount][];

    public AvsShared(EelGlobals globals)
    {
        Globals = globals;
        // One core is left for the caller, with between 1 and 16 workers.
        Threads = Math.Clamp(Environment.ProcessorCount - 1, 1, 16);
        Parallel = new() { MaxDegreeOfParallelism = Threads };
    }

    public EelGlobals Globals { get; }
    public AvsAudio Audio { get; } = new();

    // line blend mode for line-drawing effects in the low byte, the adjustable blend's weight in
    // the next one and the line width in the third
    public int LineBlendMode { get; set; }

    /// <summary>
    /// A width byte of 0 still yields 1.
    /// </summary>
    public int LineWidth => Math.Max(1, (LineBlendMode >> 16) & 0xFF);

    // scales the sizes given by effects in "points"; and the preset's folder
    public float DotScale { get; set; } = 1f;
    public string? Folder { get; init; }

    // seconds since the preset started, for gettime()
    public double Time { get; set; }

    /// <summary>
    /// Fixed seed, so random values repeat from run to run.
    /// </summary>
    public Random Random { get; } = new(1234);

    // worker threads below the UI one, and how to hand them height-banded work
    public int Threads { get; }
    public ParallelOptions Parallel { get; }

    // scratch framebuffer n, regrown whenever the size changes; null when it hasn't been set up
    // (and when asking wasn't asking to allocate it)
    public int[]? Buffer(int index, int width, int height, bool allocate)
    {
        if (index < 0 || index >= BufferCount)
            return null;
        int[]? buffer = _buffers[index];
        // A buffer is reused only when its length matches width * height exactly; any resize drops
        // the old contents.
        if (buffer == null || buffer.Length != width * height)
        {
            if (!allocate)
                return null;
            buffer = new int[width * height];
            _buffers[index] = buffer;
        }
        return buffer;
    }

    /// <summary>
    /// Drops every scratch buffer; they are reallocated on the next request that allocates.
    /// </summary>
    public void ClearBuffers() => Array.Clear(_buffers);
}
