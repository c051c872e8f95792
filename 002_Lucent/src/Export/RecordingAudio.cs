using Lucent.Audio;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Lucent.Export;

/// <summary>
/// Decodes a track as stereo, keeping 44.1 and 48 kHz sources as they are and
/// resampling any other rate to 48 kHz.
/// </summary>
public sealed class RecordingAudio : IDisposable
{
    /// <summary>
    /// The reader is disposed here; the sample providers built on it are not, so this is the only
    /// owner of the file handle.
    /// </summary>
    private readonly WaveStream _reader;
    private readonly ISampleProvider _stereo;
    private bool _ended;

    // The most recent 2048 mixed mono frames, exposed through Latest.
    private readonly float[] _latest = new float[2048];

    private float[] _scratch = Array.Empty<float>();

    public RecordingAudio(string path)
    {
        _reader = AudioReaderFactory.Open(path);
        try
        {
            ISampleProvider source = _reader.ToSampleProvider();
            ISampleProvider stereo = source.WaveFormat.Channels switch
            {
                1 => new MonoToStereoSampleProvider(source),
                2 => source,
                _ => new MultiplexingSampleProvider(new[] { source }, 2)
            };
            // 44.1 and 48 kHz pass through unchanged, so SampleRate reports the source rate;
            // anything else, such as 96 kHz, comes out at 48 kHz.
            _stereo = stereo.WaveFormat.SampleRate is 44100 or 48000
                ? stereo
                : new WdlResamplingSampleProvider(stereo, 48000);
            Duration = _reader.TotalTime;
        }
        catch (Exception)
        {
            // The provider chain never took ownership of the reader; don't
            // leak it (and the file handle it holds) if the chain is invalid.
            _reader.Dispose();
            throw;
        }
    }

    public int SampleRate => _stereo.WaveFormat.SampleRate;
    public TimeSpan Duration { get; }

    /// <summary>The latest 2048 mixed mono frames.</summary>
    public ReadOnlySpan<float> Latest => _latest;

    /// <summary>Decode and discard <paramref name="samples"/> frames, advancing
    /// the stream.</summary>
    public void Skip(long samples, CancellationToken cancellation)
    {
        var buffer = Array.Empty<byte>();
        while (samples > 0)
        {
            cancellation.ThrowIfCancellationRequested();
            // Chunks of at most 32768 frames keep the decode buffer bounded, and cancellation is
            // checked between them.
            var chunk = (int)Math.Min(samples, 32 * 1024);
            Read(chunk, ref buffer);
            samples -= chunk;
        }
    }

    /// <summary>Decode the next frames into interleaved stereo 16-bit
    /// little-endian PCM, zero-filling past the end.</summary>
    public int Read(int samples, ref byte[] pcm)
    {
        var values = samples * 2; // interleaved L, R
        if (_scratch.Length < values)
        {
            _scratch = new float[values];
        }

        var read = 0;
        // Once the provider returns zero it is never read again; every later call yields silence.
        while (read < values && !_ended)
        {
            var provided = _stereo.Read(_scratch, read, values - read);
            if (provided <= 0)
            {
                _ended = true;
                break;
            }
            read += provided;
        }
        // Zero-fills the tail so a short read past the end still returns a full block of silence.
        Array.Clear(_scratch, read, values - read);

        // Two bytes per value: 1024 frames give 2048 values and 4096 bytes, and the return value
        // is always this full size.
        var bytes = values * 2;
        if (pcm.Length < bytes)
        {
            pcm = new byte[bytes];
        }
        for (var i = 0; i < values; i++)
        {
            // Clamping before scaling keeps overshoot from wrapping; 1.0 maps to 32767 and -1.0 to
            // -32767.
            var value = (short)Math.Round(Math.Clamp(_scratch[i], -1f, 1f) * 32767f);
            pcm[i * 2] = (byte)value;
            pcm[i * 2 + 1] = (byte)(value >> 8);
        }
        // Reads _scratch, so it must run before the next Read overwrites it.
        RememberLatest(samples);
        return bytes;
    }

    /// <summary>Keep the final 2048 mixed mono frames without borrowing one
    /// of Read's reusable buffers.</summary>
    private void RememberLatest(int samples)
    {
        var kept = _latest.Length;
        // Number of old frames that survive: with 2048 kept and 500 new frames, 1548 shift left
        // and 500 are appended; with 2048 or more new frames, none survive.
        var amount = Math.Max(0, kept - samples);
        Array.Copy(_latest, kept - amount, _latest, 0, amount);
        // Index of the first new frame to keep, so only the last 2048 of a large read are mixed.
        var source = samples - (kept - amount);
        for (var i = 0; i < kept - amount; i++)
        {
            var at = source + i;
            // Mono is the plain average of left and right.
            _latest[amount + i] = (_scratch[at * 2] + _scratch[at * 2 + 1]) * 0.5f;
        }
    }

    public void Dispose() => _reader.Dispose();
}
