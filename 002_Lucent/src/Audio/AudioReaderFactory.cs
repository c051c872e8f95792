using Lucent.Video;
using NAudio.Vorbis;
using NAudio.Wave;

namespace Lucent.Audio;

public static class AudioReaderFactory
{
    public static readonly IReadOnlySet<string> SupportedExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ".mp3", ".wav", ".flac", ".m4a", ".aac", ".mp4", ".wma",
        ".ogg", ".oga", ".opus",
        ".aif", ".aiff", ".aifc", ".wave", ".bwf", ".rf64", ".w64", ".caf",
        ".m4b", ".mp2",
        ".ac3", ".eac3", ".ec3", ".dts",
        ".mka", ".weba", ".tta", ".spx", ".wv", ".ape"
    };

    public static bool IsSupported(string path) => SupportedExtensions.Contains(Path.GetExtension(path));

    private static readonly IReadOnlySet<string> PcmExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ".wav", ".wave", ".bwf", ".rf64", ".w64", ".aif", ".aiff", ".aifc", ".caf"
    };

    /// <summary>
    /// The platform's own decoder for whatever the managed readers don't handle; null where
    /// there is none.
    /// </summary>
    public static Func<string, WaveStream>? OpenWithSystemDecoder { get; set; }

    /// <summary>
    /// Prefers the pure-managed readers for what they handle, and only falls back to libVLC
    /// for what those refuse.
    /// </summary>
    public static WaveStream OpenForPlaying(string path)
    {
        // Video containers skip the managed readers and always go through VideoStream.
        if (VideoFiles.IsVideo(path)) return new VideoStream(path);

        try
        {
            return OpenQuickly(path);
        }
        catch (Exception) when (VideoEngine.MayWork && File.Exists(path))
        {
            // Raw AC-3 and Ogg FLAC are fully decoded; anything else gets a libVLC player object.
            var decoded = (Ac3Matroska.IsRawAc3(path) || OggFlac.IsOggFlac(path)) ? DecodeWithLibVlc(path) : PlayWithLibVlc(path);
            if (decoded is not null) return decoded;
            // Rethrows the managed reader's exception, so the caller sees the first failure, not
            // libVLC's.
            throw;
        }
    }

    /// <summary>
    /// libVLC as the player itself, not just a decoder.
    /// Null when the file has no sound this build can play.
    /// </summary>
    private static VideoStream? PlayWithLibVlc(string path)
    {
        try
        {
            var player = new VideoStream(path);
            if (player.HasSound) return player;
            // A file libVLC opens but that has no sound is disposed here and treated as a failure.
            player.Dispose();
        }
        catch (Exception)
        {
            // A build without a usable libVLC, or one that can't open this either.
        }
        return null;
    }

    /// <summary>All of a file decoded at once.</summary>
    /// <remarks>
    /// libVLC's own decoder is tried on anything the managed readers refuse, but it isn't first.
    /// </remarks>
    public static WaveStream Open(string path)
    {
        try
        {
            return OpenQuickly(path);
        }
        catch (Exception) when (VideoEngine.MayWork && File.Exists(path))
        {
            var decoded = DecodeWithLibVlc(path);
            if (decoded is not null) return decoded;
            throw;
        }
    }

    /// <summary>What libVLC can play that the managed readers can't, decoded in one go. Null when
    /// nothing here did, so a genuinely undecodable file keeps reporting its own error.</summary>
    private static WaveStream? DecodeWithLibVlc(string path)
    {
        try { return LibVlcAudioDecoder.Open(path); }
        catch (Exception) { return null; }
    }

    public static WaveStream OpenQuickly(string path)
    {
        string extension = Path.GetExtension(path).ToLowerInvariant();
        // PCM containers try the dedicated reader first; when it returns null they drop through to
        // the switch, which sends them to the system decoder.
        if (PcmExtensions.Contains(extension))
        {
            var pcm = PcmFileReader.TryOpen(path);
            if (pcm is not null) return pcm;
        }

        return extension switch
        {
            ".ogg" or ".oga" => OpenOgg(path),
            ".opus" => new OpusWaveStream(path),
            ".wv" => WavPackReader.TryOpen(path) ?? throw new InvalidDataException("This isn't a WavPack file."),
            ".ape" => ApeReader.TryOpen(path) ?? throw new InvalidDataException("This isn't a Monkey's Audio file."),
            _ => OpenWithSystemDecoder?.Invoke(path)
                ?? throw new NotSupportedException($"No decoder for {Path.GetExtension(path)} files on this platform."),
        };
    }

    /// <summary>
    /// FLAC in Ogg is checked first; otherwise Vorbis, and Opus when that fails.
    /// </summary>
    private static WaveStream OpenOgg(string path)
    {
        // Ogg FLAC needs the system decoder, so it fails outright when none is set.
        if (OggFlac.IsOggFlac(path)) return OggFlac.Open(path, OpenWithSystemDecoder
                ?? throw new NotSupportedException("No FLAC decoder on this platform."));

        try { return new VorbisWaveReader(path); }
        catch (Exception) { return new OpusWaveStream(path); }
    }
}
