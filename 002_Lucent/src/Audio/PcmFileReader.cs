/*
 * Detects the container from its first bytes, walks its chunks to find the sample encoding and the
 * byte range of the audio, and then serves that range as 32-bit float samples on demand. TryOpen
 * hands the open file to ReadLayout, which dispatches to a parser for each container; each parser
 * yields a Layout, and the constructor turns that Layout into a frame count. Read seeks to the
 * current frame, reads whole source frames into a reused buffer and converts each sample through
 * Sample. Position and Read share one frame cursor under a single lock.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;
using NAudio.Wave;

namespace Lucent.Audio;

/// <summary>Reads uncompressed audio from WAV, RF64, Wave64, AIFF/AIFC and CAF files and delivers it
/// as 32-bit float samples.</summary>
public sealed class PcmFileReader : WaveStream
{
    /// <summary>
    /// Owned by this reader from construction on, and closed in Dispose.
    /// </summary>
    private readonly Stream _stream;
    private readonly long _dataStart, _frames;
    private readonly int _bytesPerSample, _frameBytes;
    private readonly bool _bigEndian;
    private readonly Kind _kind;
    /// <summary>
    /// Index of the next source frame to read, from 0 to _frames; read and written only under
    /// _lock.
    /// </summary>
    private long _frame;
    private readonly object _lock = new();
    /// <summary>
    /// Scratch buffer for raw source bytes; it only grows, so a run of equal-sized reads allocates
    /// once.
    /// </summary>
    private byte[] _raw = [];

    /// <summary>The source's sample width in bits; 16 for a mu-law or A-law source.</summary>
    public int SourceBits { get; }

    public bool IsSourceFloat { get; }

    private PcmFileReader(Stream stream, Layout layout)
    {
        _stream = stream;
        _dataStart = layout.DataStart;
        _bytesPerSample = layout.BytesPerSample;
        _frameBytes = layout.BytesPerSample * layout.Channels;
        _bigEndian = layout.BigEndian;
        _kind = layout.Kind;
        // Starts from everything after the data offset and shrinks it to the declared length when
        // one is known, so a truncated file yields only the bytes it actually holds.
        var dataBytes = Math.Max(0L, stream.Length - layout.DataStart);
        if (layout.DataLength is { } known and >= 0)
            dataBytes = Math.Min(known, dataBytes);
        // Partial trailing frames are dropped: 1000 data bytes of 16-bit stereo (4 bytes per
        // frame) give 250 frames.
        _frames = dataBytes / _frameBytes;
        // AIFF declares its own frame count; the smaller of the two counts wins.
        if (layout.Frames is { } frames and > 0)
            _frames = Math.Min(_frames, frames);
        // Companded sources decode to 16-bit magnitudes, so they report 16 bits instead of their
        // 8-bit storage width.
        SourceBits = layout.Kind is Kind.MuLaw or Kind.ALaw ? 16 : layout.BytesPerSample * 8;
        IsSourceFloat = layout.Kind == Kind.Float;
        // The output is always float at the source rate and channel count, so BlockAlign is 4
        // bytes times the channel count.
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(layout.SampleRate, layout.Channels);
    }

    /// <summary>
    /// A null DataLength means the audio runs to the end of the stream; a null Frames means the
    /// frame count comes from the byte length alone.
    /// </summary>
    private sealed record Layout(int SampleRate, int Channels, int BytesPerSample, Kind Kind,
        bool BigEndian, long DataStart, long? DataLength, long? Frames = null);

    public override WaveFormat WaveFormat { get; }
    /// <summary>
    /// Counts output float bytes, not source bytes: 250 stereo frames give 250 × 8 = 2000.
    /// </summary>
    public override long Length => _frames * WaveFormat.BlockAlign;

    public override long Position
    {
        get { lock (_lock) return _frame * WaveFormat.BlockAlign; }
        // Byte offsets round down to a whole frame and are clamped to the stream, so setting a
        // value past the end parks the cursor at the end.
        set { lock (_lock) _frame = Math.Clamp(value / WaveFormat.BlockAlign, 0, _frames); }
    }

    public static PcmFileReader? TryOpen(string path)
    {
        // The share flags let other processes keep writing to or deleting the file while it is
        // open. An exception from opening the file is thrown before the try block and reaches the
        // caller.
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 1 << 16);
        try
        {
            // On success the stream belongs to the new reader; every other path below closes it.
            if (ReadLayout(stream) is { } layout)
                return new PcmFileReader(stream, layout);
            stream.Dispose();
            return null;
        }
        catch (Exception ex) when (ex is EndOfStreamException or InvalidDataException or OverflowException)
        {
            stream.Dispose();
            return null;
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        var channels = WaveFormat.Channels;
        lock (_lock)
        {
            // Rounds the request down to whole output frames, so a count smaller than one frame
            // returns 0.
            var frames = (int)Math.Min(count / WaveFormat.BlockAlign, _frames - _frame);
            if (frames <= 0)
                return 0;
            var need = frames * _frameBytes;
            if (_raw.Length < need)
                _raw = new byte[need];
            // The stream is positioned from the cursor on every call, so a Position change takes
            // effect on the next Read.
            _stream.Position = _dataStart + _frame * _frameBytes;
            var got = 0;
            // Loops because a stream read may return fewer bytes than asked; it stops early only
            // at end of stream.
            while (got < need)
            {
                var n = _stream.Read(_raw, got, need - got);
                if (n <= 0)
                    break;
                got += n;
            }
            // A short read at the end of the file is trimmed to whole frames, and only those
            // frames are converted and counted.
            frames = got / _frameBytes;
            // Writes the floats straight into the caller's byte buffer; sample i of the output
            // comes from raw bytes at i × _bytesPerSample.
            var floats = MemoryMarshal.Cast<byte, float>(buffer.AsSpan(offset, frames * channels * 4));
            for (var i = 0; i < floats.Length; i++)
                floats[i] = Sample(_raw.AsSpan(i * _bytesPerSample, _bytesPerSample));
            _frame += frames;
            return frames * WaveFormat.BlockAlign;
        }
    }

    private enum Kind { Signed, Unsigned, Float, MuLaw, ALaw }

    protected override void Dispose(bool disposing)
    {
        // The stream is closed under the lock so that it cannot close in the middle of a Read.
        if (disposing)
            lock (_lock)
                _stream.Dispose();
        base.Dispose(disposing);
    }

    private float Sample(ReadOnlySpan<byte> b) => _kind switch
    {
        Kind.Unsigned => (b[0] - 128) / 128f,
        Kind.MuLaw => MuLaw(b[0]),
        Kind.ALaw => ALaw(b[0]),
        Kind.Float when _bytesPerSample == 8 =>
            (float)(_bigEndian ? BinaryPrimitives.ReadDoubleBigEndian(b) : BinaryPrimitives.ReadDoubleLittleEndian(b)),
        Kind.Float => _bigEndian ? BinaryPrimitives.ReadSingleBigEndian(b) : BinaryPrimitives.ReadSingleLittleEndian(b),
        _ => _bytesPerSample switch
        {
            1 => (sbyte)b[0] / 128f,
            2 => (_bigEndian ? BinaryPrimitives.ReadInt16BigEndian(b) : BinaryPrimitives.ReadInt16LittleEndian(b)) / 32768f,
            3 => (_bigEndian
                ? (b[0] << 24) | (b[1] << 16) | (b[2] << 8)
                : (b[2] << 24) | (b[1] << 16) | (b[0] << 8)) / 2147483648f,
            _ => (_bigEndian ? BinaryPrimitives.ReadInt32BigEndian(b) : BinaryPrimitives.ReadInt32LittleEndian(b)) / 2147483648f,
        },
    };

    private static float MuLaw(byte value)
    {
        // The code works on the complemented byte: the high bit selects the sign, bits 4 to 6 the
        // shift and the low four bits the step. For input 0x00, u is 0xFF, giving ((15 << 3) +
        // 0x84) << 7 − 0x84 = 32124, negated to about -0.98; input 0xFF gives 0.
        var u = ~value & 0xFF;
        var sample = ((((u & 0x0F) << 3) + 0x84) << ((u & 0x70) >> 4)) - 0x84;
        return ((u & 0x80) != 0 ? -sample : sample) / 32768f;
    }

    private static float ALaw(byte value)
    {
        // After the XOR the high bit set means positive. Input 0xD5 becomes 0x80, with exponent 0
        // and mantissa 0 + 8, giving +8/32768; input 0x55 gives -8/32768.
        var value8 = value ^ 0x55;
        var exponent = (value8 & 0x70) >> 4;
        var mantissa = (value8 & 0x0F) << 4;
        mantissa = exponent == 0 ? mantissa + 8 : (mantissa + 0x108) << (exponent - 1);
        return ((value8 & 0x80) != 0 ? mantissa : -mantissa) / 32768f;
    }

    private static Layout? ReadLayout(Stream stream)
    {
        var id = new byte[16];
        // Fewer than 12 bytes cannot hold any of the headers checked here.
        if (stream.Read(id, 0, 16) < 12)
            return null;
        // Every parser seeks by absolute offset, so the position is reset here.
        stream.Position = 0;
        var tag = Encoding.ASCII.GetString(id, 0, 4);
        return tag switch
        {
            "RIFF" or "RIFX" or "RF64" or "BW64" => ReadWave(stream, tag),
            // Wave64 opens with "riff" lower-cased, followed by the rest of its GUID.
            "riff" when id.AsSpan(4, 12).SequenceEqual(Wave64Suffix.AsSpan(4)) => ReadWave64(stream),
            "FORM" => ReadAiff(stream),
            "caff" => ReadCaf(stream),
            _ => null,
        };
    }

    private static readonly byte[] Wave64Suffix = [0x00, 0x00, 0x00, 0x00, 0x2E, 0x91, 0xCF, 0x11, 0xA5, 0xD6, 0x28, 0xDB, 0x04, 0xC1, 0x00, 0x00];

    private static Layout? ReadWave(Stream stream, string id)
    {
        // The BinaryReader is not disposed, because disposing it would also close the stream that
        // the returned reader goes on to use.
        var reader = new BinaryReader(stream);
        // RIFX stores its sizes and format fields big-endian, so every multi-byte read is
        // byte-reversed, and the samples are decoded as big-endian too.
        var reverse = id == "RIFX";
        stream.Position = 12;
        if (!HasWaveTag(stream))
            return null;
        long? ds64DataSize = null;
        Format? format = null;
        // Each chunk is a 4-byte tag, a 32-bit size and a body; unknown chunks are skipped.
        while (stream.Position + 8 <= stream.Length)
        {
            var tag = Encoding.ASCII.GetString(reader.ReadBytes(4));
            var size = reverse ? BinaryPrimitives.ReverseEndianness(reader.ReadUInt32()) : reader.ReadUInt32();
            var chunk = stream.Position;
            switch (tag)
            {
                case "ds64":
                    reader.ReadUInt64();
                    // Skips the first 64-bit field and keeps the second one as the real data size
                    // for a data chunk whose 32-bit size is all ones.
                    ds64DataSize = (long)reader.ReadUInt64();
                    break;
                case "fmt ":
                    format = ReadWaveFormat(reader, (int)size, reverse);
                    break;
                case "data":
                    // A data chunk that comes before fmt cannot be interpreted, so the file is
                    // rejected.
                    if (format == null)
                        return null;
                    // An all-ones size defers to ds64, and a zero size becomes null so that the
                    // audio runs to the end of the file.
                    long? dataBytes = size == uint.MaxValue ? ds64DataSize : size == 0 ? null : size;
                    return format.Layout(chunk, dataBytes, reverse);
            }
            // Bodies are padded to an even length: a 7-byte chunk advances 8 bytes.
            var next = chunk + size + (size & 1L);
            // An all-ones size cannot be skipped, and a next offset beyond the file ends the walk.
            if (size == uint.MaxValue || next <= chunk - 8 || next > stream.Length)
                break;
            stream.Position = next;
        }
        return null;
    }

    private static bool HasWaveTag(Stream stream)
    {
        stream.Position = 8;
        var tag = new byte[4];
        var matched = stream.Read(tag, 0, 4) == 4 && Encoding.ASCII.GetString(tag) == "WAVE";
        // The position is restored to 12 whether or not the tag matched, so the chunk walk starts
        // just after the header.
        stream.Position = 12;
        return matched;
    }

    private static readonly byte[] Wave64ChunkSuffix = [0xF3, 0xAC, 0xD3, 0x11, 0x8C, 0xD1, 0x00, 0xC0, 0x4F, 0x8E, 0xDB, 0x8A];

    private static Layout? ReadWave64(Stream stream)
    {
        var reader = new BinaryReader(stream);
        // The 16-byte form identifier follows the 16-byte riff identifier and the 64-bit size.
        stream.Position = 24;
        var waveId = reader.ReadBytes(16);
        if (Encoding.ASCII.GetString(waveId, 0, 4) != "wave")
            return null;
        Format? format = null;
        while (stream.Position + 24 <= stream.Length)
        {
            var id = reader.ReadBytes(16);
            var size = (long)reader.ReadUInt64();
            var start = stream.Position;
            // Sizes here include the 24-byte header. A chunk with a foreign identifier suffix or
            // an impossible size rejects the whole file rather than ending the walk.
            if (!id.AsSpan(4).SequenceEqual(Wave64ChunkSuffix) || size < 24)
                return null;
            switch (Encoding.ASCII.GetString(id, 0, 4))
            {
                case "fmt ":
                    format = ReadWaveFormat(reader, (int)(size - 24), false);
                    break;
                case "data":
                    return format?.Layout(start, size - 24, false);
            }
            // Chunks are aligned to 8 bytes from their header: a size of 30 rounds up to 32.
            var next = start - 24 + ((size + 7) & ~7L);
            if (next <= start - 24 || next > stream.Length)
                break;
            stream.Position = next;
        }
        return null;
    }

    private sealed record Format(int Tag, int Channels, int SampleRate, int BlockAlign, int Bits)
    {
        public Layout? Layout(long start, long? length, bool bigEndian)
        {
            // The width comes from BlockAlign and not from the bit depth, so 24-bit audio in
            // 4-byte containers decodes as 32-bit signed. A block of 6 bytes over 2 channels gives
            // 3-byte signed samples.
            if (Channels is < 1 or > 32 || SampleRate is < 1 or > 1_536_000 || BlockAlign < Channels || BlockAlign % Channels != 0)
                return null;
            var bps = BlockAlign / Channels;
            var kind = (Tag, bps) switch
            {
                (1, 1) => Kind.Unsigned,
                (1, 2 or 3 or 4) => Kind.Signed,
                (3, 4 or 8) => Kind.Float,
                (6, 1) => Kind.ALaw,
                (7, 1) => Kind.MuLaw,
                _ => (Kind?)null,
            };
            return kind is { } k ? new Layout(SampleRate, Channels, bps, k, bigEndian, start, length) : null;
        }
    }

    private static Format? ReadWaveFormat(BinaryReader reader, int size, bool bigEndian)
    {
        ushort U16() => bigEndian ? BinaryPrimitives.ReverseEndianness(reader.ReadUInt16()) : reader.ReadUInt16();
        uint U32() => bigEndian ? BinaryPrimitives.ReverseEndianness(reader.ReadUInt32()) : reader.ReadUInt32();
        // A fmt body shorter than 16 bytes cannot hold the fixed fields.
        if (size < 16)
            return null;
        var tag = U16();
        var channels = U16();
        var rate = (int)U32();
        // Skips the byte rate, which is not needed.
        U32();
        var block = U16();
        var bits = U16();
        // For the extensible format, skips the extension size, the valid bits and the channel
        // mask, then takes the first two bytes of the sub-format identifier as the real tag.
        if (tag == 0xFFFE && size >= 40)
        {
            U16();
            U16();
            U32();
            tag = U16();
        }
        return new Format(tag, channels, rate, block, bits);
    }

    /// <summary>AIFF is RIFF with opposite byte order and one IEEE-extended rate.</summary>
    private static Layout? ReadAiff(Stream stream)
    {
        var reader = new BinaryReader(stream);
        // The form type sits after the 4-byte FORM tag and its 4-byte size.
        stream.Position = 8;
        var kind = Encoding.ASCII.GetString(reader.ReadBytes(4));
        if (kind is not ("AIFF" or "AIFC"))
            return null;
        var channels = 0;
        var bits = 0;
        long frames = 0;
        var rate = 0.0;
        // Plain AIFF has no compression field and is always big-endian signed PCM.
        var compression = "NONE";
        while (stream.Position + 8 <= stream.Length)
        {
            var tag = Encoding.ASCII.GetString(reader.ReadBytes(4));
            long size = BinaryPrimitives.ReverseEndianness(reader.ReadUInt32());
            var chunk = stream.Position;
            switch (tag)
            {
                case "COMM":
                    channels = BinaryPrimitives.ReverseEndianness(reader.ReadInt16());
                    frames = BinaryPrimitives.ReverseEndianness(reader.ReadUInt32());
                    bits = BinaryPrimitives.ReverseEndianness(reader.ReadInt16());
                    rate = Extended(reader.ReadBytes(10));
                    // Only an AIFC COMM chunk long enough to hold it carries the 4-byte
                    // compression identifier.
                    if (kind == "AIFC" && size >= 22)
                        compression = Encoding.ASCII.GetString(reader.ReadBytes(4));
                    break;
                case "SSND":
                    // SSND holds an offset and a block size before the samples; the offset moves
                    // both the start and the length. If COMM has not been seen yet, the zero
                    // channel count rejects the file.
                    var offset = BinaryPrimitives.ReverseEndianness(reader.ReadUInt32());
                    reader.ReadUInt32();
                    return AiffLayout(compression, channels, bits, rate, frames, chunk + 8 + offset, size - 8 - offset);
            }
            // Chunks are padded to an even length, as in WAV.
            var next = chunk + size + (size & 1L);
            if (next <= chunk || next > stream.Length)
                break;
            stream.Position = next;
        }
        return null;
    }

    private static Layout? AiffLayout(string compression, int channels, int bits, double rate, long frames, long start, long length)
    {
        if (channels is < 1 or > 32 || rate is < 1 or > 1_536_000)
            return null;
        // The bit depth rounds up to whole bytes, clamped to 1 to 4: 12 bits give 2 and 24 give 3.
        var bytes = Math.Clamp((bits + 7) / 8, 1, 4);
        var spec = compression switch
        {
            "NONE" or "twos" => (Kind.Signed, bytes, true),
            "sowt" => (Kind.Signed, bytes, false),
            "raw " => (Kind.Unsigned, 1, true),
            "in24" => (Kind.Signed, 3, true),
            "23ni" => (Kind.Signed, 3, false),
            "in32" => (Kind.Signed, 4, true),
            "42ni" => (Kind.Signed, 4, false),
            "fl32" or "FL32" => (Kind.Float, 4, true),
            "fl64" or "FL64" => (Kind.Float, 8, true),
            "ulaw" or "ULAW" => (Kind.MuLaw, 1, true),
            "alaw" or "ALAW" => (Kind.ALaw, 1, true),
            _ => ((Kind, int, bool)?)null,
        };
        // The rate is rounded to even at the midpoint, so 22050.5 gives 22050. A negative SSND
        // length is clamped to 0.
        return spec is { } key
            ? new Layout((int)Math.Round(rate), channels, key.Item2, key.Item1, key.Item3, start, Math.Max(0, length), frames)
            : null;
    }

    /// <summary>The 80-bit extended float AIFF keeps its rate in.</summary>
    private static double Extended(byte[] b)
    {
        // 44100 is stored as 40 0E AC 44 followed by six zero bytes: the exponent is 16398 and the
        // mantissa is 0xAC44 << 48, so the value is 0xAC44 × 2^-48 × 2^48 = 44100.
        var exponent = ((b[0] & 0x7F) << 8) | b[1];
        var mantissa = BinaryPrimitives.ReadUInt64BigEndian(b.AsSpan(2));
        if (exponent == 0 && mantissa == 0)
            return 0;
        var value = mantissa * Math.Pow(2, exponent - 16383 - 63);
        return (b[0] & 0x80) == 0 ? value : -value;
    }

    /// <summary>Core Audio Format. A chunk is a 4-byte tag and a 64-bit size; a negative data size
    /// means the audio runs to the end of the file.</summary>
    private static Layout? ReadCaf(Stream stream)
    {
        var reader = new BinaryReader(stream);
        // Skips the 8-byte file header.
        stream.Position = 8;
        (double Rate, string Format, uint Flags, int Channels, int Bits, uint BytesPerPacket)? description = null;
        while (stream.Position + 12 <= stream.Length)
        {
            var tag = Encoding.ASCII.GetString(reader.ReadBytes(4));
            var size = BinaryPrimitives.ReverseEndianness(reader.ReadInt64());
            var chunk = stream.Position;
            switch (tag)
            {
                case "desc":
                    // The rate is a big-endian double, so its bits are reversed before being
                    // reinterpreted.
                    var rate = BitConverter.Int64BitsToDouble(BinaryPrimitives.ReverseEndianness(reader.ReadInt64()));
                    var format = Encoding.ASCII.GetString(reader.ReadBytes(4));
                    var flags = BinaryPrimitives.ReverseEndianness(reader.ReadUInt32());
                    var packet = BinaryPrimitives.ReverseEndianness(reader.ReadUInt32());
                    // Skips the frames-per-packet field.
                    reader.ReadUInt32();
                    var channelCount = (int)BinaryPrimitives.ReverseEndianness(reader.ReadUInt32());
                    var bitsPerChannel = (int)BinaryPrimitives.ReverseEndianness(reader.ReadUInt32());
                    description = (rate, format, flags, channelCount, bitsPerChannel, packet);
                    break;
                case "data":
                    // The audio can only be read if a desc chunk came first and gave a usable rate
                    // and channel count.
                    if (description is not (var dataRate, var dataFormat, var formatFlags, var channels, var bits, var bytesPerPacket) ||
                        channels is < 1 or > 32 || dataRate is < 1 or > 1_536_000)
                        return null;
                    // The data body begins with a 4-byte field counted in its size, hence the
                    // minus 4 here and the chunk + 4 start below; a negative size runs to the end
                    // of the file.
                    long? dataBytes = size >= 0 ? size - 4 : null;
                    // Flag bit 2 marks little-endian data and flag bit 1 marks float data.
                    var bigEndian = (formatFlags & 2) == 0;
                    // The width per channel comes from the packet size when it divides evenly: 4
                    // bytes over 2 channels give 2. Otherwise it falls back to the bit depth,
                    // where 24 bits give 3.
                    var packetBytes = bytesPerPacket > 0 && bytesPerPacket % channels == 0
                        ? (int)(bytesPerPacket / channels) : (bits + 7) / 8;
                    var kind = dataFormat switch
                    {
                        "lpcm" when (formatFlags & 1) != 0 && packetBytes is 4 or 8 => Kind.Float,
                        "lpcm" when (formatFlags & 1) == 0 && packetBytes is 1 or 2 or 3 or 4 => Kind.Signed,
                        "ulaw" => Kind.MuLaw,
                        "alaw" => Kind.ALaw,
                        _ => (Kind?)null,
                    };
                    // Companded audio is one byte per sample whatever the header claims.
                    if (kind is Kind.MuLaw or Kind.ALaw)
                        packetBytes = 1;
                    return kind is { } k
                        ? new Layout((int)Math.Round(dataRate), channels, packetBytes, k, bigEndian, chunk + 4, dataBytes)
                        : null;
            }
            // A chunk with a negative or overrunning size cannot be skipped, so the walk ends
            // there.
            if (size < 0 || chunk + size > stream.Length)
                break;
            stream.Position = chunk + size;
        }
        return null;
    }
}
