namespace Lucent.Audio;

using System;
using System.Runtime.InteropServices;
using NAudio.Wave;

/// <summary>A reader that decodes one block at a time — AAC frames, Matroska
/// clusters — and keeps it so a step forward doesn't decode the same block
/// four times over. Seeking finds the block by its start inside, so nothing is
/// read twice where the container doesn't.</summary>
public abstract class BlockAudioReader(System.IO.Stream stream, int sampleRate, int channels, long frames)
    : WaveStream
{
    /// <summary>
    /// The stream this reader owns; Dispose closes it under the lock, so no read is left half done.
    /// </summary>
    private readonly System.IO.Stream _stream = stream;
    private readonly long _frames = frames;
    /// <summary>
    /// The play position in frames. Position always stores it clamped to 0 through _frames.
    /// </summary>
    private long _frame;

    /// <summary>The blocks the container holds, in playing order.</summary>
    protected abstract int BlockCount { get; }

    /// <summary>The frame where a block begins.</summary>
    protected abstract long BlockStart(int block);

    /// <summary>Decodes one block into <paramref name="output"/>, reading its
    /// bytes through <paramref name="read"/>, and reports how many frames the
    /// block holds. A block that arrives marked unfinished is decoded anyway:
    /// AAC doesn't flush the end of a source, and a loop's seam should still
    /// be the decoder answering the last sample it was asked for.</summary>
    protected abstract int DecodeBlock(
        int block, Func<long, int, byte[]> read, ref float[] output);

    /// <summary>
    /// Guards _frame, the cached block and the shared stream, all used by Read, Position and
    /// Dispose.
    /// </summary>
    private readonly object _lock = new();
    private int _cachedBlock = -1;
    private int _cachedFrames;
    private float[] _cached = [];
    private byte[] _raw = [];

    /// <summary>How many bits the decoded data had upstream, before decoding
    /// widened it — 0 when the format doesn't say.</summary>
    public int SourceBits { get; protected init; }

    /// The upstream format was floating point — a difference nothing in
    /// playback or analysis needs, and what lets lossless integer widenings
    /// move sample for sample.
    public bool IsSourceFloat { get; protected init; }

    /// <summary>
    /// Output is always IEEE float, so BlockAlign is channels × 4, for example 8 bytes for stereo.
    /// </summary>
    public override WaveFormat WaveFormat { get; } =
        WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels);

    public override long Length => _frames * WaveFormat.BlockAlign;

    public override long Position
    {
        get { lock (_lock) return _frame * WaveFormat.BlockAlign; }
        set
        {
            // Byte positions are floored to whole frames. For example, byte 13 in stereo float
            // lands on frame 1.
            lock (_lock) _frame = Math.Clamp(value / WaveFormat.BlockAlign, 0, _frames);
        }
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        int channels = WaveFormat.Channels;
        lock (_lock)
        {
            // Whole frames only, capped by what remains. A count smaller than one frame, or a read
            // at the end, gives 0.
            int wanted = (int)Math.Min(
                count / WaveFormat.BlockAlign, _frames - _frame);
            var output = MemoryMarshal.Cast<byte, float>(
                buffer.AsSpan(offset, Math.Max(0, wanted) * channels * sizeof(float)));
            int written = 0;
            while (written < wanted)
            {
                int block = FindBlock(_frame);
                int decoded = Decoded(block);
                long blockStart = BlockStart(block);
                // The offset into the decoded block. A block starting at 1024 read at frame 1500
                // gives 476.
                int firstFrame = (int)(_frame - blockStart);
                int copied = Math.Min(wanted - written, decoded - firstFrame);
                // True when the block decoded fewer frames than this offset, including a failed
                // decode cached as 0.
                if (copied <= 0)
                {
                    // Decode failed without frames, or a gap between blocks—
                    // silence beats spinning here forever.
                    long nextStart = block + 1 < BlockCount
                        ? BlockStart(block + 1) : _frames;
                    // Skips with silence to the next block's start, or to the end. At least one
                    // frame is always taken, so the loop always finishes.
                    copied = (int)Math.Min(
                        wanted - written, Math.Max(1, nextStart - _frame));
                    output.Slice(written * channels, copied * channels).Clear();
                }
                else
                {
                    _cached.AsSpan(firstFrame * channels, copied * channels)
                        .CopyTo(output.Slice(written * channels));
                }
                written += copied;
                _frame += copied;
            }
            return written * WaveFormat.BlockAlign;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            lock (_lock) _stream.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>The block holding this frame — the last one that starts at or
    /// before it.</summary>
    private int FindBlock(long frame)
    {
        // Relies on block starts ascending. Frames before the first start map to block 0.
        int low = 0, high = BlockCount - 1;
        while (low < high)
        {
            // Rounds up so that setting low = mid always narrows the range.
            int mid = (low + high + 1) / 2;
            if (BlockStart(mid) <= frame) low = mid; else high = mid - 1;
        }
        return low;
    }

    private int Decoded(int block)
    {
        if (block != _cachedBlock)
        {
            // Hands DecodeBlock the shared _raw array. Its bytes are overwritten by the next read,
            // and it may be longer than the count asked for.
            byte[] Read(long position, int count) => ReadBytes(position, count);
            try
            {
                _cachedFrames = DecodeBlock(block, Read, ref _cached);
            }
            catch (Exception exception) when (exception
                is System.IO.InvalidDataException or IndexOutOfRangeException
                or System.IO.EndOfStreamException or ArgumentException or OverflowException)
            {
                // A player reads block by block, and a short file beats no
                // chance to play at all; analysis sees the end of the file and
                // stops in time without the exception.
                _cachedFrames = 0;
            }
            // A failed block is remembered as holding 0 frames, so it isn't decoded again for each
            // frame; Read plays it as silence.
            _cachedBlock = block;
        }
        return _cachedFrames;
    }

    /// <summary>A reusable reader of the container's bytes: the container
    /// reads what it needs inside a block, and nothing outside one.</summary>
    private byte[] ReadBytes(long position, int count)
    {
        // Only ever grows. Bytes past count are left over from earlier reads.
        if (_raw.Length < count) _raw = new byte[count];
        _stream.Position = position;
        int read = 0;
        while (read < count)
        {
            int got = _stream.Read(_raw, read, count - read);
            // A stream ending early throws here, which Decoded catches.
            if (got <= 0) throw new System.IO.EndOfStreamException();
            read += got;
        }
        return _raw;
    }

    /// <summary>Reads exactly one block's bytes.</summary>
    protected static byte[] ReadAt(System.IO.Stream stream, long position, int count)
    {
        // A fresh array each call, unlike ReadBytes, so the caller may keep it.
        var bytes = new byte[count];
        stream.Position = position;
        int read = 0;
        while (read < count)
        {
            int got = stream.Read(bytes, read, count - read);
            if (got <= 0) throw new System.IO.EndOfStreamException();
            read += got;
        }
        return bytes;
    }
}
