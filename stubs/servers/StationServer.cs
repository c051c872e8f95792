// Stands in for an internet radio station on 127.0.0.1, serving one MP3 recording three ways: as a
// Shoutcast/Icecast stream ("ICY 200 OK", its song titles inline every icy-metaint bytes) at
// /stream (also listed by the playlist /listen.pls); as live HLS at /live.m3u8, pieces of MP3 each
// with an ID3 tag naming its song; and as live HLS in MP4 pieces at /fmp4.m3u8, an init section
// and fragments whose event message (emsg) carries the ID3 tag.
using System.Buffers.Binary;
using System.Text;
using NAudio.Wave;

namespace Lucent.Stubs.Servers;

public sealed class StationServer : LocalStandIn
{
    readonly byte[] _mp3;
    readonly string[] _titles;
    readonly int _metaInterval;
    readonly List<byte[]> _pieces = [];
    readonly List<byte[]> _fragments = [];
    DateTime? _liveSince;

    /// <summary>The recording's pace: 128 kbps.</summary>
    const int BytesPerSecond = 16_000;

    /// <summary>Answers its stream as Icecast does ("HTTP/1.0 200 OK"), rather than as Shoutcast ("ICY 200 OK").</summary>
    public bool Icecast { get; init; }

    /// <param name="titles">The songs, as "Artist - Title", each given an equal share of the recording.</param>
    public StationServer(byte[] mp3, string[] titles, int metaInterval = 8192)
    {
        _mp3 = mp3;
        _titles = titles;
        _metaInterval = metaInterval;

        // The recording's frames, cut into one piece per song.
        var frames = new List<byte[]>();
        using (var reading = new MemoryStream(mp3))
            for (Mp3Frame? frame; (frame = Mp3Frame.LoadFromStream(reading)) != null;) frames.Add(frame.RawData);
        int each = (frames.Count + titles.Length - 1) / titles.Length;
        for (int i = 0; i < titles.Length; i++)
        {
            var own = frames.Skip(i * each).Take(each).ToList();
            var id3 = Id3(titles[i]);
            _pieces.Add([.. id3, .. own.SelectMany(frame => frame)]);
            _fragments.Add(Fragment(i + 1, id3, own));
        }
    }

    protected override async Task AnswerAsync(LocalRequest request, Stream stream, CancellationToken cancel)
    {
        if (request.Path == "/stream")
            await IcyAsync(request, stream, cancel);
        else if (request.Path == "/listen.pls")
            await LocalHttpServer.AnswerAsync(stream, 200, "audio/x-scpls",
                $"[playlist]\nNumberOfEntries=1\nFile1={new Uri(Address, "/stream")}\nTitle1=Local Test FM\n");
        else if (request.Path is "/live.m3u8" or "/fmp4.m3u8")
        {
            // Live: the newest two pieces, one more every two seconds from the first request on,
            // and the end said once the last is listed.
            bool mp4 = request.Path == "/fmp4.m3u8";
            _liveSince ??= DateTime.UtcNow;
            int newest = Math.Min(_pieces.Count - 1, (int)((DateTime.UtcNow - _liveSince.Value).TotalSeconds / 2));
            int first = Math.Max(0, newest - 1);
            var list = new StringBuilder($"#EXTM3U\n#EXT-X-VERSION:7\n#EXT-X-TARGETDURATION:2\n#EXT-X-MEDIA-SEQUENCE:{first}\n");
            if (mp4) list.Append("#EXT-X-MAP:URI=\"init.mp4\"\n");
            for (int i = first; i <= newest; i++) list.Append(mp4 ? $"#EXTINF:2.0,\nfragment{i}.m4s\n" : $"#EXTINF:2.0,\npiece{i}.mp3\n");
            if (newest == _pieces.Count - 1) list.Append("#EXT-X-ENDLIST\n");
            await LocalHttpServer.AnswerAsync(stream, 200, "application/vnd.apple.mpegurl", list.ToString());
        }
        else if (request.Path.StartsWith("/piece") && int.TryParse(request.Path[6..^4], out int piece) && piece < _pieces.Count)
            await LocalHttpServer.AnswerAsync(stream, 200, "audio/mpeg", _pieces[piece]);
        else if (request.Path == "/init.mp4")
            await LocalHttpServer.AnswerAsync(stream, 200, "video/mp4", Init());
        else if (request.Path.StartsWith("/fragment") && int.TryParse(request.Path[9..^4], out int fragment) && fragment < _fragments.Count)
            await LocalHttpServer.AnswerAsync(stream, 200, "video/iso.segment", _fragments[fragment]);
        else
            await LocalHttpServer.AnswerAsync(stream, 404, "text/plain", "no such mount");
    }

    /// <summary>The recording over and over, the title changing at each song's share; the
    /// metadata only for a listener that asked for it.</summary>
    async Task IcyAsync(LocalRequest request, Stream stream, CancellationToken cancel)
    {
        bool meta = request.Headers.TryGetValue("Icy-MetaData", out var asked) && asked == "1";
        var head = (Icecast ? "HTTP/1.0 200 OK" : "ICY 200 OK") + "\r\nicy-name: Local Test FM\r\nicy-genre: Test\r\nicy-br: 128\r\nContent-Type: audio/mpeg\r\n" +
                   (meta ? $"icy-metaint: {_metaInterval}\r\n" : "") + "\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head), cancel);

        int share = _mp3.Length / _titles.Length, song = -1;
        long sent = 0;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (!cancel.IsCancellationRequested)
        {
            // Sent as it is played, as a station does, after a second's burst to fill the
            // listener's buffer.
            var due = TimeSpan.FromSeconds((sent - BytesPerSecond) / (double)BytesPerSecond) - clock.Elapsed;
            if (due > TimeSpan.Zero) await Task.Delay(due, cancel);
            int at = (int)(sent % _mp3.Length);
            int count = meta ? _metaInterval : 4096;
            var chunk = new byte[count];
            for (int i = 0; i < count; i++) chunk[i] = _mp3[(at + i) % _mp3.Length];
            await stream.WriteAsync(chunk, cancel);
            sent += count;
            if (!meta) continue;

            // The title of the song the next audio belongs to; sent once as it changes.
            int now = Math.Min(_titles.Length - 1, (int)(sent % _mp3.Length) / share);
            var text = now == song ? [] : Encoding.UTF8.GetBytes($"StreamTitle='{_titles[now]}';");
            song = now;
            var block = new byte[1 + (text.Length + 15) / 16 * 16];
            block[0] = (byte)((text.Length + 15) / 16);
            text.CopyTo(block, 1);
            await stream.WriteAsync(block, cancel);
        }
    }

    /// <summary>One MP4 box: its size, its name, what it holds.</summary>
    static byte[] Box(string name, params byte[][] content)
    {
        byte[] box = [0, 0, 0, 0, .. Encoding.ASCII.GetBytes(name), .. content.SelectMany(part => part)];
        BinaryPrimitives.WriteInt32BigEndian(box, box.Length);
        return box;
    }

    static byte[] Int(int value)
    {
        var bytes = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(bytes, value);
        return bytes;
    }

    /// <summary>The init section: one sound track (id 1) of MP3 (".mp3"), fragmented (mvex).</summary>
    static byte[] Init() => [.. Box("ftyp", "iso6"u8.ToArray(), Int(0), "iso6"u8.ToArray()), .. Box("moov",
        Box("trak",
            Box("tkhd", Int(3), Int(0), Int(0), Int(1), new byte[68]),
            Box("mdia",
                Box("hdlr", Int(0), Int(0), "soun"u8.ToArray(), new byte[13]),
                Box("minf", Box("stbl", Box("stsd", Int(0), Int(1), Box(".mp3", new byte[28])))))),
        Box("mvex", Box("trex", Int(0), Int(1), Int(1), Int(0), Int(0), Int(0))))];

    /// <summary>One fragment: the song's ID3 tag in an event message, the frames' sizes in the
    /// moof (offset from the moof's start), the frames in the mdat.</summary>
    internal static byte[] Fragment(int sequence, byte[] id3, List<byte[]> frames)
    {
        byte[] Moof(int offset) => Box("moof", Box("mfhd", Int(0), Int(sequence)),
            Box("traf", Box("tfhd", Int(0x020000), Int(1)),
                Box("trun", [.. Int(0x000201), .. Int(frames.Count), .. Int(offset), .. frames.SelectMany(frame => Int(frame.Length))])));
        var emsg = Box("emsg", Int(0), "https://aomedia.org/emsg/ID3\0\0"u8.ToArray(), Int(1000), Int(0), Int(0), Int(sequence), id3);
        int length = Moof(0).Length;
        return [.. emsg, .. Moof(length + 8), .. Box("mdat", [.. frames.SelectMany(frame => frame)])];
    }

    /// <summary>An ID3v2.4 tag with the song's artist (TPE1) and title (TIT2).</summary>
    internal static byte[] Id3(string song)
    {
        int cut = song.IndexOf(" - ", StringComparison.Ordinal);
        var frames = Frame("TPE1", song[..cut]).Concat(Frame("TIT2", song[(cut + 3)..])).ToArray();
        return [.. "ID3"u8, 4, 0, 0, .. SyncSafe(frames.Length), .. frames];

        static byte[] Frame(string id, string text)
        {
            byte[] body = [3, .. Encoding.UTF8.GetBytes(text)];
            return [.. Encoding.ASCII.GetBytes(id), .. SyncSafe(body.Length), 0, 0, .. body];
        }

        static byte[] SyncSafe(int size) => [(byte)(size >> 21 & 0x7F), (byte)(size >> 14 & 0x7F), (byte)(size >> 7 & 0x7F), (byte)(size & 0x7F)];
    }
}
