// Replacement for the Concentus.Oggfile package, which no registry serves: the members Lucent
// calls on OpusOggReadStream, reading the Ogg pages here and handing each Opus packet on to the
// served Concentus decoder.
using Concentus;

namespace Concentus.Oggfile;

/// <summary>
/// The Opus packets of an Ogg stream, decoded one at a time into interleaved 16-bit samples at
/// 48 kHz, with the stream's pre-skip and end trimming applied.
/// </summary>
public sealed class OpusOggReadStream
{
    private const int MaxFrames = 5760;
    private const int Preroll = 3840;
    private readonly IOpusDecoder _decoder;
    private readonly int _channels;
    private readonly int _preSkip;
    private readonly long _end;
    private readonly List<(byte[] Packet, long Start, int Frames)> _packets = [];
    private readonly short[] _buffer;
    private int _next;
    private long _skipUntil;

    public OpusOggReadStream(IOpusDecoder decoder, Stream stream)
    {
        _decoder = decoder;
        _channels = decoder.NumChannels;
        int serial = -1, headers = 0;
        long granule = -1, position = 0;
        var pending = new MemoryStream();
        var header = new byte[27];
        while (stream.Read(header, 0, 27) == 27)
        {
            if (header[0] != 'O' || header[1] != 'g' || header[2] != 'g' || header[3] != 'S')
                throw new InvalidDataException("This isn't an Ogg stream.");
            int pageSerial = BitConverter.ToInt32(header, 14);
            var lacing = new byte[header[26]];
            stream.ReadExactly(lacing);
            var body = new byte[lacing.Sum(each => each)];
            stream.ReadExactly(body);
            if (serial == -1 && body.AsSpan().StartsWith("OpusHead"u8)) serial = pageSerial;
            if (pageSerial != serial) continue;
            granule = BitConverter.ToInt64(header, 6) is var g && g >= 0 ? g : granule;
            int at = 0;
            foreach (var length in lacing)
            {
                pending.Write(body, at, length);
                at += length;
                if (length == 255) continue;
                var packet = pending.ToArray();
                pending.SetLength(0);
                if (headers++ == 0) _preSkip = BitConverter.ToUInt16(packet, 10);
                else if (headers > 2 && packet.Length > 0)
                {
                    int frames = Frames(packet);
                    _packets.Add((packet, position, frames));
                    position += frames;
                }
            }
        }
        if (serial == -1) throw new InvalidDataException("This Ogg stream holds no Opus.");
        _end = granule >= 0 ? Math.Min(granule, position) : position;
        _buffer = new short[MaxFrames * _channels];
        _skipUntil = _preSkip;
    }

    /// <summary>How long the sound is, after the pre-skip.</summary>
    public TimeSpan TotalTime => TimeSpan.FromSeconds(Math.Max(0, _end - _preSkip) / 48000.0);

    public bool HasNextPacket => _next < _packets.Count;

    /// <summary>Starts decoding again from a time, with the decoder run in over the packets before it.</summary>
    public void SeekTo(TimeSpan time)
    {
        long target = (long)(time.TotalSeconds * 48000) + _preSkip;
        long from = Math.Max(0, target - Preroll);
        _next = Math.Max(0, _packets.FindLastIndex(each => each.Start <= from));
        _skipUntil = Math.Max(target, _preSkip);
        _decoder.ResetState();
    }

    /// <summary>The next packet's samples, interleaved; empty where all of them are skipped or trimmed.</summary>
    public short[] DecodeNextPacket()
    {
        var (packet, start, _) = _packets[_next++];
        int frames = _decoder.Decode(packet, _buffer, MaxFrames, false);
        long first = Math.Max(start, _skipUntil), last = Math.Min(start + frames, _end);
        if (last <= first) return [];
        return _buffer.AsSpan((int)(first - start) * _channels, (int)(last - first) * _channels).ToArray();
    }

    /// <summary>The samples a packet holds at 48 kHz, from its table of contents.</summary>
    private static int Frames(byte[] packet)
    {
        int config = packet[0] >> 3;
        int size = config < 12 ? new[] { 480, 960, 1920, 2880 }[config & 3]
            : config < 16 ? new[] { 480, 960 }[config & 1]
            : new[] { 120, 240, 480, 960 }[config & 3];
        int count = (packet[0] & 3) switch { 0 => 1, 1 or 2 => 2, _ => packet.Length > 1 ? packet[1] & 0x3F : 0 };
        return size * count;
    }
}
