using Lucent.Radio;
using Lucent.Stubs.Servers;
using Lucent.Tests.Audio;
using Lucent.Video;
using Xunit;

namespace Lucent.Tests.Radio;

public sealed class RadioAacTests : IDisposable
{
    readonly string _folder = Directory.CreateTempSubdirectory("lucent-radio-aac-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void RadioSelfTestPlaysItsHlsStreamInMp4Pieces() => SelfTestRun.Passes(log => RadioSelfTest.Run(log, HlsFolder()));

    /// <summary>The folder RadioSelfTest asks for: a second of 441 Hz tone as AAC in MP4 (made by libVLC, whose
    /// encoder leaves out the last 60 ms or so of the 1.1 s it's given) as the init section, and its frames as one
    /// piece, behind an ID3 event box naming "Lucent - Self-test".</summary>
    string HlsFolder()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_folder, "hls-fmp4")).FullName;
        var init = VlcMaker.Encode(VlcMaker.Wav(_folder, 1.1), Path.Combine(folder, "init.mp4"), "mp4a", "mp4");
        var file = File.ReadAllBytes(init);
        var samples = Mp4Cutter.Read(init).Tracks.Single(track => track.IsSound).Samples;
        // The station stand-in's fragment 1: the emsg, a moof of track 1 with the samples' sizes, an mdat of them.
        var frames = samples.Select(sample => file.AsSpan((int)sample.Offset, (int)sample.Size).ToArray()).ToList();
        File.WriteAllBytes(Path.Combine(folder, "piece.m4s"), StationServer.Fragment(1, StationServer.Id3("Lucent - Self-test"), frames));
        File.WriteAllText(Path.Combine(folder, "program.m3u8"),
            "#EXTM3U\n#EXT-X-TARGETDURATION:2\n#EXT-X-MAP:URI=\"init.mp4\"\n#EXTINF:1.0,\npiece.m4s\n#EXT-X-ENDLIST\n");
        return folder;
    }
}
