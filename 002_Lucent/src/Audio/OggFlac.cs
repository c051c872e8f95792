using System.Buffers.Binary;
using NAudio.Wave;

namespace Lucent.Audio;
/// <summary>
/// Ogg in its FLAC mapping, of which NAudio reads only native FLAC: the packets are copied out
/// into a native FLAC file that opens in its place.
/// </summary>
public static class OggFlac
{
    /// <summary>
    /// How far a search for an Ogg page goes: 64 KiB into a file when probing it, and past bytes
    /// that aren't a page when copying it.
    /// </summary>
    private const int MaxJunk = 64 * 1024;

    /// <summary>Whether a file looks like Ogg in its FLAC mapping.</summary>
    public static bool IsOggFlac(string path)
    {
        try
        {
            using var input = File.OpenRead(path);
            var probe = new byte[Math.Min(MaxJunk, input.Length)];
            var read = input.Read(probe, 0, probe.Length);
            for (var at = 0; at + 27 <= read; at++)
            {
                // Only the first page found is judged: if its first packet isn't the FLAC
                // mapping's marker, the file is reported as not Ogg FLAC.
                if (probe[at] != 'O' || probe[at + 1] != 'g' || probe[at + 2] != 'g' || probe[at + 3] != 'S') continue;
                var segments = probe[at + 26];
                var packet = at + 27 + segments;
                return packet + 5 <= read && probe[packet] == 0x7F && probe[packet + 1] == 'F' && probe[packet + 2] == 'L'
                    && probe[packet + 3] == 'A' && probe[packet + 4] == 'C';
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return false;
    }

    /// <summary>
    /// Opens an Ogg mapping file the way a FLAC one opens: its packets copied, whole, into native
    /// FLAC in a temp file that stands in for the original until the stream over it's disposed.
    /// Sample-exact, since only the container changes.
    /// </summary>
    /// <param name="openFlac">The stream the rebuilt file opens as.</param>
    public static WaveStream Open(string path, Func<string, WaveStream> openFlac)
    {
        // A fresh GUID in the name keeps two files opened at once from sharing one temp copy.
        var rebuilt = Path.Combine(Path.GetTempPath(), "Lucent-oggflac-" + Guid.NewGuid().ToString("N") + ".flac");
        try
        {
            Remux(path, rebuilt);
            return new TempFileStream(openFlac(rebuilt), rebuilt);
        }
        catch
        {
            // If the remux or the open fails the temp copy is deleted, since nothing else will own
            // it.
            DeleteQuietly(rebuilt);
            throw;
        }
    }

    /// <summary>
    /// Copies an Ogg FLAC file's first logical stream into native FLAC: the mapping's marker and
    /// stream info, then the audio frames verbatim. Where the stream info leaves the total sample
    /// count unset, the last granule position the pages carried fills it in.
    /// </summary>
    public static void Remux(string source, string destination)
    {
        using var input = new BufferedStream(File.OpenRead(source), MaxJunk);
        // ReadWrite because the stream info is read back afterwards to patch its sample count.
        using var output = new FileStream(destination, FileMode.Create, FileAccess.ReadWrite);
        uint? serial = null;
        var last = -1L;
        var packet = new MemoryStream();
        var packets = 0;
        var streamInfoAt = -1L;
        var header = new byte[27];
        var segments = new byte[255];
        // 255 segments of up to 255 bytes is the largest body a page can hold.
        var body = new byte[255 * 255];
        var skipped = 0;
        while (ReadPage(input, header, ref skipped))
        {
            var segmentCount = header[26];
            ReadExactly(input, segments, segmentCount);
            var bodyLength = 0;
            for (var i = 0; i < segmentCount; i++) bodyLength += segments[i];
            ReadExactly(input, body, bodyLength);
            var pageSerial = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(14));
            if (serial == null) serial = pageSerial; // The first stream's; a chain's other links are other music.
            // Pages of other streams are read through and dropped, so the loop stays aligned on
            // page boundaries.
            if (pageSerial != serial) continue;
            // A page that doesn't continue a packet drops whatever was left unfinished before it.
            if ((header[5] & 0x01) == 0) packet.SetLength(0);
            var at = 0;
            for (var i = 0; i < segmentCount; i++)
            {
                packet.Write(body, at, segments[i]);
                at += segments[i];
                // A 255-byte segment means the packet continues; only a shorter one, zero
                // included, ends it.
                if (segments[i] >= 255) continue; // The packet carries on into the next segment.

                WritePacket(packet.GetBuffer().AsSpan(0, (int)packet.Length), packets++, output, ref streamInfoAt);
                packet.SetLength(0);
            }
            var granule = BinaryPrimitives.ReadInt64LittleEndian(header.AsSpan(6));
            if (granule > 0) last = granule; // -1 until the first audio page, the headers carrying none.

            if ((header[5] & 0x04) != 0) break;
        }
        if (streamInfoAt < 0) throw new InvalidDataException("This Ogg file doesn't hold FLAC.");
        if (last <= 0) return;

        // The stream info's 36-bit total sample count, from byte 13 of the block: left at 0
        // (unknown) by the encoder, it's taken from the last granule position.
        var streamInfo = new byte[8];
        output.Position = streamInfoAt + 13;
        ReadExactly(output, streamInfo, 5);
        // The count is the low nibble of byte 13 followed by four big-endian bytes, 36 bits in
        // all.
        var declared = (((long)(streamInfo[0] & 0x0F)) << 32) | BinaryPrimitives.ReadUInt32BigEndian(streamInfo.AsSpan(1));
        // An encoder's own count is kept; a granule too large for 36 bits is left out rather than
        // cut short.
        if (declared != 0 || last >= (1L << 36)) return;

        streamInfo[0] = (byte)((streamInfo[0] & 0xF0) | (last >> 32));
        BinaryPrimitives.WriteUInt32BigEndian(streamInfo.AsSpan(1), (uint)last);
        output.Position = streamInfoAt + 13;
        output.Write(streamInfo, 0, 5);
    }

    /// <summary>
    /// Writes one packet's native FLAC counterpart: the mapping's first packet as the marker and
    /// the stream info, audio frames verbatim, the other metadata packets left out.
    /// </summary>
    private static void WritePacket(ReadOnlySpan<byte> packet, int index, Stream output, ref long streamInfoAt)
    {
        if (index == 0)
        {
            // The mapping's first packet: 0x7F, "FLAC", the major and minor version bytes, the
            // two-byte header count, then fLaC and the stream info block, whose first bit is its
            // last-metadata-block flag.
            if (packet.Length < 51 || packet[0] != 0x7F || packet[1] != 'F' || packet[9] != 'f' || packet[12] != 'C' || (packet[13] & 0x7F) != 0)
                throw new InvalidDataException("This Ogg file doesn't hold FLAC.");

            output.Write(packet.Slice(9, 4)); // fLaC
            var streamInfo = packet.Slice(13, 38).ToArray();
            streamInfo[0] |= 0x80; // The last metadata block, the others being left out.
            // Four bytes on from the block's start is where its 34-byte body begins, which Remux's
            // +13 offset counts from.
            streamInfoAt = output.Position + 4;
            output.Write(streamInfo);
        }
        else if (packet.Length >= 2 && packet[0] == 0xFF && (packet[1] & 0xFE) == 0xF8)
            output.Write(packet); // An audio frame, verbatim, known by its sync code.
    }

    private static bool ReadPage(Stream input, byte[] header, ref int skipped)
    {
        if (ReadUpTo(input, header, 0, 27) < 27) return false;

        while (header[0] != 'O' || header[1] != 'g' || header[2] != 'g' || header[3] != 'S')
        {
            // The count runs over the whole file, so 64 KiB of non-page bytes in all ends the
            // copy.
            if (++skipped > MaxJunk) return false; // Too much that isn't Ogg.

            // The header slides left one byte at a time so a capture pattern that starts
            // mid-buffer is still found.
            Buffer.BlockCopy(header, 1, header, 0, 26);
            if (ReadUpTo(input, header, 26, 1) < 1) return false;
        }
        return true;
    }

    private static int ReadUpTo(Stream input, byte[] buffer, int offset, int count)
    {
        var total = 0;
        while (total < count)
        {
            var read = input.Read(buffer, offset + total, count - total);
            if (read <= 0) break;
            total += read;
        }
        return total;
    }

    private static void ReadExactly(Stream input, byte[] buffer, int count)
    {
        if (ReadUpTo(input, buffer, 0, count) < count) throw new EndOfStreamException();
    }

    private static void DeleteQuietly(string path)
    {
        try { File.Delete(path); } catch (Exception) { }
    }

    /// <summary>A native FLAC copy standing in for an Ogg mapping file, deleted with the stream over it.</summary>
    private sealed class TempFileStream : WaveStream
    {
        private readonly WaveStream _inner;
        private readonly string _path;

        public TempFileStream(WaveStream inner, string path)
        {
            _inner = inner;
            _path = path;
        }

        public override WaveFormat WaveFormat => _inner.WaveFormat;
        public override long Length => _inner.Length;

        public override long Position
        {
            get => _inner.Position;
            set => _inner.Position = value;
        }

        public override int Read(byte[] buffer, int offset, int count) => _inner.Read(buffer, offset, count);

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _inner.Dispose();
                DeleteQuietly(_path);
            }
            base.Dispose(disposing);
        }
    }
}
