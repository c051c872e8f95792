namespace Lucent.Audio;

/// <summary>
/// WavPack files: told by their block header, and decoded through libVLC's decoder, as the other
/// formats without a reader here are.
/// </summary>
public static class WavPackReader
{
    /// <summary>The decoded file, or null when it doesn't start with a WavPack block.</summary>
    public static NAudio.Wave.WaveStream? TryOpen(string path)
    {
        var head = new byte[4];
        using (var file = File.OpenRead(path))
        {
            if (file.Read(head, 0, 4) < 4 || !head.AsSpan().SequenceEqual("wvpk"u8)) return null;
        }
        return LibVlcAudioDecoder.Open(path);
    }
}
