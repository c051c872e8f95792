using System.Buffers.Binary;
using Concentus;
using Concentus.Oggfile;
using NAudio.Wave;

namespace Lucent.Audio;
/// <summary>
/// Opus sound in Ogg, played as what NAudio reads everything else as: 48 kHz 16-bit stereo,
/// decoded by Concentus.
/// </summary>
public sealed class OpusWaveStream : WaveStream
{
    private const int SampleRate = 48000, Channels = 2;
    private readonly WaveFormat _format = new(SampleRate, 16, Channels);
    private readonly FileStream _file;
    private readonly OpusOggReadStream _ogg;
    private readonly long _length;
    private short[] _pending = [];
    private int _pendingOffset;
    private long _position;

    public OpusWaveStream(string path)
    {
        _file = File.OpenRead(path);
        if (!StartsAsOpus(_file))
        {
            _file.Dispose();
            throw new InvalidDataException("This Ogg file doesn't hold Opus sound.");
        }
        _ogg = new(OpusCodecFactory.CreateDecoder(SampleRate, Channels), _file);
        // The length from the stream's total time, rounded down to a whole sample frame.
        _length = AlignToBlock((long)(_ogg.TotalTime.TotalSeconds * _format.AverageBytesPerSecond));
    }

    public override WaveFormat WaveFormat => _format;
    public override long Length => _length;

    public override long Position
    {
        get => _position;
        set
        {
            // Clamping and aligning keep a seek from landing past the end or between a sample
            // frame's bytes.
            var target = AlignToBlock(Math.Clamp(value, 0, _length));
            _ogg.SeekTo(TimeSpan.FromSeconds((double)target / _format.AverageBytesPerSecond));
            _position = target;
            _pending = [];
            _pendingOffset = 0;
        }
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        var written = 0;
        // Stops one byte short of count, so an odd count leaves its last byte unwritten instead of
        // splitting a sample.
        while (written + 1 < count)
        {
            if (_pendingOffset >= _pending.Length)
            {
                if (!_ogg.HasNextPacket) break;
                // A packet that decodes to null becomes empty, and the loop moves on to the next
                // one.
                _pending = _ogg.DecodeNextPacket() ?? [];
                _pendingOffset = 0;
            }
            else
            {
                var sample = _pending[_pendingOffset++];
                // The samples go out little-endian, low byte first, as 16-bit PCM expects.
                buffer[offset + written] = (byte)sample;
                buffer[offset + written + 1] = (byte)(sample >> 8);
                written += 2;
            }
        }
        _position += written;
        return written;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _file.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Whether a file starts with an Ogg page and its first 512 bytes hold Opus's header magic.
    /// </summary>
    private static bool StartsAsOpus(Stream stream)
    {
        var head = new byte[512];
        var read = stream.Read(head, 0, head.Length);
        // The stream is put back at 0 so the Ogg reader starts from the first page.
        stream.Position = 0;
        return read > 36 && head.AsSpan(0, 4).SequenceEqual("OggS"u8)
            && head.AsSpan(0, read).IndexOf("OpusHead"u8) >= 0;
    }

    /// <summary>Rounds a byte count down to a whole sample frame.</summary>
    private long AlignToBlock(long bytes) => bytes - bytes % _format.BlockAlign;
}
