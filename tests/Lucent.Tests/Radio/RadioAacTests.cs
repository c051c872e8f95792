using System.Buffers.Binary;
using System.Text;
using Lucent.Radio;
using Lucent.Tests.Audio;
using Lucent.Video;
using Xunit;

namespace Lucent.Tests.Radio;

public sealed class RadioAacTests : IDisposable
{
    readonly string _folder = Directory.CreateTempSubdirectory("lucent-radio-aac-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void RadioSelfTestPlaysItsHlsStreamInMp4Pieces()
    {
        var log = new List<string>();
        var failed = RadioSelfTest.Run(log.Add, HlsFolder());
        Assert.DoesNotContain(log, line => line.StartsWith("::error::"));
        Assert.Equal(0, failed);
    }

    /// <summary>The folder RadioSelfTest asks for: a second of 441 Hz tone as AAC in MP4 (made by libVLC, whose
    /// encoder leaves out the last 60 ms or so of the 1.1 s it's given) as the init section, and its frames as one
    /// piece, behind an ID3 event box naming "Lucent - Self-test".</summary>
    string HlsFolder()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_folder, "hls-fmp4")).FullName;
        var init = VlcMaker.Encode(VlcMaker.Wav(_folder, 1.1), Path.Combine(folder, "init.mp4"), "mp4a", "mp4");
        var file = File.ReadAllBytes(init);
        var samples = Mp4Cutter.Read(init).Tracks.Single(track => track.IsSound).Samples;
        // moof (mfhd, traf (tfhd of track 1, trun with sizes and a data offset past the moof's 68 + 4n bytes and
        // mdat's header)), then mdat.
        var trun = Box("trun", [0, 0, 2, 1, .. Int(samples.Length), .. Int(68 + samples.Length * 4 + 8), .. samples.SelectMany(sample => Int((int)sample.Size))]);
        var moof = Box("moof", [.. Box("mfhd", [0, 0, 0, 0, 0, 0, 0, 1]), .. Box("traf", [.. Box("tfhd", [0, 2, 0, 0, 0, 0, 0, 1]), .. trun])]);
        var mdat = Box("mdat", [.. samples.SelectMany(sample => file.AsSpan((int)sample.Offset, (int)sample.Size).ToArray())]);
        File.WriteAllBytes(Path.Combine(folder, "piece.m4s"), [.. TitleEvent("Lucent", "Self-test"), .. moof, .. mdat]);
        File.WriteAllText(Path.Combine(folder, "program.m3u8"),
            "#EXTM3U\n#EXT-X-TARGETDURATION:2\n#EXT-X-MAP:URI=\"init.mp4\"\n#EXTINF:1.0,\npiece.m4s\n#EXT-X-ENDLIST\n");
        return folder;
    }

    /// <summary>A version 0 emsg box carrying an ID3v2.4 tag with the artist and title.</summary>
    static byte[] TitleEvent(string artist, string title)
    {
        static byte[] Frame(string id, string text) => [.. Encoding.ASCII.GetBytes(id), .. SyncSafe(text.Length + 1), 0, 0, 3, .. Encoding.UTF8.GetBytes(text)];
        byte[] frames = [.. Frame("TPE1", artist), .. Frame("TIT2", title)];
        return Box("emsg", [0, 0, 0, 0, .. "https://aomedia.org/emsg/ID3\0"u8, 0, .. new byte[16], .. "ID3"u8, 4, 0, 0, .. SyncSafe(frames.Length), .. frames]);
    }

    static byte[] Box(string name, byte[] body) => [.. Int(body.Length + 8), .. Encoding.ASCII.GetBytes(name), .. body];

    static byte[] Int(int value)
    {
        var bytes = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(bytes, value);
        return bytes;
    }

    static byte[] SyncSafe(int size) => Int((size & 0x7F) | (size >> 7 & 0x7F) << 8 | (size >> 14 & 0x7F) << 16);
}
