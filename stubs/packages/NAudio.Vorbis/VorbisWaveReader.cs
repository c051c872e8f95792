// Replacement for the NAudio.Vorbis package, which no registry serves: only the member Lucent
// calls (VorbisWaveReader opened on a path), handing the decoding on to the served NVorbis.
using NAudio.Wave;
using NVorbis;

namespace NAudio.Vorbis;

/// <summary>Ogg Vorbis read as 32-bit float PCM, decoded by NVorbis.</summary>
public sealed class VorbisWaveReader : WaveStream, ISampleProvider
{
    private readonly VorbisReader _reader;
    private readonly WaveFormat _format;
    private float[] _floats = [];

    public VorbisWaveReader(string path)
    {
        _reader = new VorbisReader(path);
        _format = WaveFormat.CreateIeeeFloatWaveFormat(_reader.SampleRate, _reader.Channels);
    }

    public override WaveFormat WaveFormat => _format;

    public override long Length => _reader.TotalSamples * _format.BlockAlign;

    public override long Position
    {
        get => _reader.SamplePosition * _format.BlockAlign;
        set => _reader.SamplePosition = Math.Clamp(value, 0, Length) / _format.BlockAlign;
    }

    public int Read(float[] buffer, int offset, int count)
    {
        count -= count % _format.Channels;
        return count <= 0 ? 0 : _reader.ReadSamples(buffer, offset, count);
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        int wanted = count / _format.BlockAlign * _format.Channels;
        if (_floats.Length < wanted) _floats = new float[wanted];
        int read = Read(_floats, 0, wanted);
        Buffer.BlockCopy(_floats, 0, buffer, offset, read * 4);
        return read * 4;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _reader.Dispose();
        base.Dispose(disposing);
    }
}
