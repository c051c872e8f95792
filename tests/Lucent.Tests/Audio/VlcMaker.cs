using LibVLCSharp.Shared;
using Lucent.Export;
using Lucent.Video;

namespace Lucent.Tests.Audio;

/// <summary>
/// Makes the compressed test files (Ogg Vorbis, Opus, MP3, AAC in MP4) from a made WAV with
/// libVLC's own encoders, as no managed encoder for them is to be had.
/// </summary>
internal static class VlcMaker
{
    /// <summary>A stereo 441/882 Hz tone of `seconds` at `rate`, as a 16-bit WAV.</summary>
    public static string Wav(string folder, double seconds = 2, int rate = 48000)
    {
        var path = Path.Combine(folder, $"tone-{rate}.wav");
        var tone = new Tone(rate, 2, seconds);
        AudioEncoder.Encode(tone, path, new ExportOptions { Format = ExportFormat.Wav, WavDepth = PcmDepth.Int16 }, tone.Frames, null, CancellationToken.None);
        return path;
    }

    /// <summary>The WAV encoded with `codec` into `mux`, written to `target`.</summary>
    public static string Encode(string wav, string target, string codec, string mux)
    {
        var libVlc = VideoEngine.Get();
        using var media = new Media(libVlc, wav, FromType.FromPath);
        media.AddOption($":sout=#transcode{{acodec={codec},ab=128}}:std{{access=file,mux={mux},dst='{target}'}}");
        return Run(media, target);
    }

    /// <summary>Plays `media`, whose options send it to `target`, to its end.</summary>
    public static string Run(Media media, string target)
    {
        media.AddOption(":sout-keep");
        using var player = new MediaPlayer(media);
        using var ended = new ManualResetEventSlim();
        player.EndReached += (_, _) => ended.Set();
        player.EncounteredError += (_, _) => ended.Set();
        player.Play();
        if (!ended.Wait(TimeSpan.FromSeconds(30))) throw new TimeoutException("libVLC didn't finish encoding " + target);
        player.Stop();
        if (!File.Exists(target) || new FileInfo(target).Length < 100) throw new InvalidOperationException("libVLC didn't encode " + target);
        return target;
    }
}
