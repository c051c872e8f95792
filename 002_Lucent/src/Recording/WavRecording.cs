using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Text;
using Lucent.Export;

namespace Lucent.Recording;

/// <summary>
/// A streamed WAVE file: the audio chain writes into it while it is being
/// created, the size fields are patched up once the length is known, and the
/// time markers go in when the session ends. A recording that runs past the
/// 32-bit size limit is promoted to RF64. The markers live in a cue chunk
/// with a &lt;labl&gt; per point in an adtl list. After <see cref="Flush"/>
/// the partial file is a valid WAVE.
/// </summary>
public sealed class WavRecording : IDisposable
{
    /// <summary>
    /// The ds64 body holds the RIFF size, the data size and the sample count at 8 bytes each, plus
    /// a 4-byte table count.
    /// </summary>
    const int Ds64Size = 28;
    /// <summary>
    /// This is one MiB below the 32-bit maximum of 0xFFFFFFFF. Passing it switches the file to RF64
    /// on the next size patch.
    /// </summary>
    const long RiffLimit = 0xFFEFFFFF;

    readonly FileStream _file;
    readonly PcmQuantizer? _quantizer;
    readonly int _bytesPerSample;
    readonly long _dataStart;
    readonly long _factAt;
    bool _rf64;
    bool _finished;
    byte[] _scratch = [];
    int[] _whole = [];

    /// <param name="path">Must not exist - recordings are never overwritten.</param>
    /// <param name="bitDepth">16 or 24 (integer PCM) or 32 (IEEE float).</param>
    public WavRecording(string path, int sampleRate, int channels, int bitDepth)
    {
        if (bitDepth is not (16 or 24 or 32)) throw new ArgumentOutOfRangeException(nameof(bitDepth), "Recordings are 16-bit, 24-bit or 32-bit float.");
        (Path, SampleRate, Channels, BitDepth) = (path, sampleRate, channels, bitDepth);
        _bytesPerSample = bitDepth / 8;
        _quantizer = bitDepth == 32 ? null : new PcmQuantizer(bitDepth);

        // CreateNew throws if the file exists. Others may read the file while it is written.
        _file = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read, 64 * 1024);
        var floatPcm = bitDepth == 32;
        // The header, with the JUNK chunk reserved for RF64, is assembled
        // into one buffer and written at once.
        var head = new MemoryStream();
        using (var header = new BinaryWriter(head, Encoding.ASCII, leaveOpen: true))
        {
            header.Write("RIFF"u8);
            header.Write(0);                                // patched at the end
            header.Write("WAVE"u8);
            // Room for the RF64 size table, kept as JUNK until we need it.
            header.Write("JUNK"u8);
            // The JUNK body is the size of the ds64 body, so ds64 can later overwrite it in place
            // at offset 12 without moving the audio.
            header.Write(Ds64Size);
            header.Write(new byte[Ds64Size]);
            header.Write("fmt "u8);
            // The float format carries the 2-byte cbSize, hence 18.
            header.Write(floatPcm ? 18 : 16);
            header.Write((short)(floatPcm ? 3 : 1));        // IEEE float or PCM
            header.Write((short)channels);
            header.Write(sampleRate);
            // Bytes per second: 48,000 Hz stereo 24-bit is 288,000.
            header.Write(sampleRate * channels * _bytesPerSample);
            header.Write((short)(channels * _bytesPerSample));
            header.Write((short)bitDepth);
            if (floatPcm)                                   // a cbSize of 0, then the fact chunk
            {
                header.Write((short)0);
                header.Write("fact"u8);
                header.Write(4);
                // The header starts at file offset 0, so this buffer position is also the file
                // offset of the fact sample count.
                _factAt = head.Position;
                header.Write(0);
            }
            else
            {
                _factAt = -1;
            }
            header.Write("data"u8);
            header.Write(0);                                // likewise
        }
        _file.Write(head.ToArray());
        // The header is 80 bytes for PCM and 94 for float. The data size field sits in the four
        // bytes just before this.
        _dataStart = _file.Position;
    }

    public string Path { get; }

    public int SampleRate { get; }

    public int Channels { get; }

    public int BitDepth { get; }

    /// <summary>How many audio frames have been written.</summary>
    public long Frames { get; private set; }

    public long Bytes => _dataStart + DataBytes;

    public TimeSpan Duration => TimeSpan.FromSeconds(Frames / (double)SampleRate);

    long DataBytes => Frames * Channels * _bytesPerSample;

    /// <summary>Appends interleaved samples. A trailing partial frame is dropped.</summary>
    public void Write(ReadOnlySpan<float> samples)
    {
        // With 2 channels, 7 samples write 6, and the last one is dropped.
        var whole = samples.Length - samples.Length % Channels;
        var needed = whole * _bytesPerSample;
        // Buffers only grow and are reused between calls.
        if (_scratch.Length < needed)
        {
            // The scratch and the PCM staging buffer grow together.
            _scratch = new byte[needed];
            _whole = new int[whole];
        }
        var buffer = _scratch.AsSpan(0, needed);
        if (_quantizer is null)
        {
            for (var (i, value) = (0, 0); value < whole; value++, i += 4)
                BinaryPrimitives.WriteSingleLittleEndian(buffer[i..], samples[value]);
        }
        else
        {
            _quantizer.Quantize(samples[..whole], _whole);
            for (var (value, at) = (0, 0); value < whole; value++, at += _bytesPerSample)
            {
                var pcm = _whole[value];
                // Little-endian: the low two bytes for 16-bit, three for 24-bit.
                buffer[at] = (byte)pcm;
                buffer[at + 1] = (byte)(pcm >> 8);
                if (_bytesPerSample == 3) buffer[at + 2] = (byte)(pcm >> 16);
            }
        }
        _file.Write(buffer);
        Frames += whole / Channels;
        // Once set, RF64 is never cleared.
        if (!_rf64 && Bytes > RiffLimit) _rf64 = true;
    }

    /// <summary>Patches the size fields so the file is a valid WAVE right now, and flushes it.</summary>
    public void Flush()
    {
        // The RIFF size counts everything after its own 8-byte header.
        WriteSizes(Bytes - 8, DataBytes);
        _file.Flush(true);
    }

    /// <summary>Writes the markers and metadata, closes the file. Safe to call once.</summary>
    public void Finish(IReadOnlyList<TrackMarker> markers, string? title)
    {
        if (_finished) return;
        _finished = true;
        _file.Seek(0, SeekOrigin.End);
        // A data chunk of odd length needs a pad byte: 24-bit mono with 5 frames is 15 bytes.
        if (DataBytes % 2 == 1) _file.WriteByte(0);
        var footer = new MemoryStream();
        using (var writer = new BinaryWriter(footer, Encoding.UTF8, leaveOpen: true))
        {
            // Markers outside the recorded frames are dropped. Sorting makes the cue ids follow
            // time order.
            var ordered = markers.Where(m => m.Frame >= 0 && m.Frame <= Frames).OrderBy(m => m.Frame).ToList();
            if (ordered.Count > 0)
            {
                writer.Write("cue "u8);
                writer.Write(4 + ordered.Count * 24);
                writer.Write(ordered.Count);
                for (var i = 0; i < ordered.Count; i++)
                {
                    // Cue fields are 32-bit, so later frames are clamped to the largest value they
                    // can hold.
                    var position = (uint)Math.Min(ordered[i].Frame, 0xFFFFFFFFL);
                    // Ids start at 1 and are matched by the labl entries below.
                    writer.Write(i + 1);                    // identifier
                    writer.Write(position);                 // position
                    writer.Write("data"u8);
                    writer.Write(0);                        // chunk start
                    writer.Write(0);                        // block start
                    writer.Write(position);                 // sample offset
                }
                // The labels go into an adtl LIST, tied to the cue points by identifier.
                var associated = new MemoryStream();
                using (var assoc = new BinaryWriter(associated, Encoding.UTF8, leaveOpen: true))
                {
                    assoc.Write("adtl"u8);
                    for (var i = 0; i < ordered.Count; i++)
                    {
                        var text = Encoding.UTF8.GetBytes(ordered[i].Title + "\0");
                        assoc.Write("labl"u8);
                        assoc.Write(4 + text.Length);
                        assoc.Write(i + 1);
                        assoc.Write(text);
                        if ((4 + text.Length) % 2 == 1) assoc.Write((byte)0);
                    }
                }
                WriteList(writer, associated.ToArray());
            }
            var info = new MemoryStream();
            using (var meta = new BinaryWriter(info, Encoding.UTF8, leaveOpen: true))
            {
                meta.Write("INFO"u8);
                if (!string.IsNullOrWhiteSpace(title)) WriteText(meta, "INAM"u8, title);
                WriteText(meta, "ICRD"u8, DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                WriteText(meta, "ISFT"u8, "Lucent");
            }
            WriteList(writer, info.ToArray());
        }
        _file.Write(footer.ToArray());
        // The +1 covers the data pad byte, which Bytes does not count.
        if (Bytes + footer.Length + 1 > RiffLimit) _rf64 = true;
        WriteSizes(_file.Length - 8, DataBytes);
        _file.Flush(true);
        _file.Dispose();
    }

    public void Dispose()
    {
        // A recording that was never finished still gets its sizes patched and an INFO list, with
        // no markers or title.
        if (!_finished) Finish([], null);
    }

    static void WriteList(BinaryWriter writer, byte[] body)
    {
        writer.Write("LIST"u8);
        writer.Write(body.Length);
        writer.Write(body);
        if (body.Length % 2 == 1) writer.Write((byte)0);
    }

    static void WriteText(BinaryWriter writer, ReadOnlySpan<byte> id, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text + "\0");
        writer.Write(id);
        writer.Write(bytes.Length);
        writer.Write(bytes);
        if (bytes.Length % 2 == 1) writer.Write((byte)0);
    }

    void WriteSizes(long riffSize, long dataSize)
    {
        // The position is restored at the end, so later writes keep appending.
        var end = _file.Position;
        Span<byte> four = stackalloc byte[4];
        if (_rf64)
        {
            // The size table takes the place of the JUNK chunk reserved for it.
            _file.Seek(0, SeekOrigin.Begin); _file.Write("RF64"u8);
            // In RF64 every 32-bit size field reads 0xFFFFFFFF, and the real values sit in ds64.
            BinaryPrimitives.WriteUInt32LittleEndian(four, 0xFFFFFFFF);
            _file.Write(four);
            // Offset 12 is just past "RIFF", its size and "WAVE", where the JUNK chunk was
            // reserved.
            _file.Seek(12, SeekOrigin.Begin);
            Span<byte> body = stackalloc byte[Ds64Size + 8];
            "ds64"u8.CopyTo(body);
            BinaryPrimitives.WriteInt32LittleEndian(body[4..], Ds64Size);
            BinaryPrimitives.WriteInt64LittleEndian(body[8..], riffSize);
            BinaryPrimitives.WriteInt64LittleEndian(body[16..], dataSize);
            BinaryPrimitives.WriteInt64LittleEndian(body[24..], Frames);
            BinaryPrimitives.WriteInt32LittleEndian(body[32..], 0);  // no extra chunk table entries
            _file.Write(body);
            _file.Seek(_dataStart - 4, SeekOrigin.Begin);
            _file.Write(four);
            if (_factAt >= 0) { _file.Seek(_factAt, SeekOrigin.Begin); _file.Write(four); }
        }
        else
        {
            _file.Seek(4, SeekOrigin.Begin); BinaryPrimitives.WriteUInt32LittleEndian(four, (uint)riffSize);
            _file.Write(four);
            _file.Seek(_dataStart - 4, SeekOrigin.Begin); BinaryPrimitives.WriteUInt32LittleEndian(four, (uint)dataSize);
            _file.Write(four);
            if (_factAt >= 0) { _file.Seek(_factAt, SeekOrigin.Begin); BinaryPrimitives.WriteUInt32LittleEndian(four, (uint)Frames); _file.Write(four); }
        }
        _file.Seek(end, SeekOrigin.Begin);
    }
}
