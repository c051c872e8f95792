using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace Lucent.Radio;

/// <summary>A station sent as HLS: a playlist of short pieces, fetched one after another and
/// handed on as one stream of audio frames (AAC in ADTS, or MP3). A live playlist is asked for
/// again as it runs out; one that says it ends, ends. The pieces are plain audio with an ID3 tag
/// in front, or MP4 pieces after an init section (see <see cref="Mp4Pieces"/>); the title is
/// what their ID3 last named.</summary>
public sealed class HlsStream : Stream
{
    private readonly HttpClient _http;
    private readonly string _userAgent;
    private readonly CancellationTokenSource _stop = new();
    private readonly Queue<Uri> _pieces = new();

    /// <summary>The media playlist, asked for again while the stream is live.</summary>
    private Uri _playlist;

    /// <summary>The media sequence number of the next piece not yet queued.</summary>
    private long _next = -1;

    private TimeSpan _target = TimeSpan.FromSeconds(6);
    private bool _ends;
    private Mp4Pieces _mp4;
    private byte[] _current = [];
    private int _at;
    private volatile string _title;

    private HlsStream(HttpClient http, string userAgent)
    {
        _http = http;
        _userAgent = userAgent;
    }

    /// <summary>What the frames are.</summary>
    public RadioCodec Codec { get; private set; }

    /// <summary>Kilobits a second, as the playlist or the stream's header says; 0 when neither does.</summary>
    public int Bitrate { get; private set; }

    /// <summary>The song the pieces' ID3 last named, or null before any did.</summary>
    public string Title => _title;

    /// <summary>Whether a playlist is HLS rather than a list of stations.</summary>
    public static bool IsHls(string playlist) =>
        playlist.Contains("#EXT-X-", StringComparison.OrdinalIgnoreCase);

    /// <summary>Opens the stream from its playlist, already read from <paramref name="address"/>,
    /// and fetches the first piece so the codec is known.</summary>
    public static async Task<HlsStream> OpenAsync(HttpClient http, Uri address, string playlist, string userAgent,
        CancellationToken cancel)
    {
        var hls = new HlsStream(http, userAgent);
        try
        {
            if (playlist.Contains("#EXT-X-STREAM-INF", StringComparison.OrdinalIgnoreCase))
            {
                var (variant, bandwidth) = Variant(playlist, address)
                    ?? throw Unreadable("The station's HLS playlist lists no stream.");
                hls.Bitrate = (int)Math.Round(bandwidth / 1000d);
                address = variant;
                playlist = await hls.TextAsync(address, cancel);
            }
            hls._playlist = address;
            await hls.LoadAsync(playlist, cancel);
            if (!await hls.NextPieceAsync(cancel))
                throw new RadioProblem("The station's HLS stream holds no audio.");
            return hls;
        }
        catch
        {
            hls.Dispose();
            throw;
        }
    }

    /// <summary>The variant to play: audio-only ones ahead of those with video, then the highest bandwidth.</summary>
    private static (Uri, long)? Variant(string master, Uri from)
    {
        var found = new List<(Uri Address, long Bandwidth, bool Video)>();
        string info = null;
        foreach (var raw in master.Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith("#EXT-X-STREAM-INF:", StringComparison.OrdinalIgnoreCase)) { info = line; continue; }
            if (info == null || line.Length == 0 || line.StartsWith('#')) continue;
            long.TryParse(Attribute(info, "BANDWIDTH"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var bandwidth);
            var codecs = Attribute(info, "CODECS") ?? string.Empty;
            bool video = codecs.Contains("avc") || codecs.Contains("hvc") || codecs.Contains("hev") ||
                         Attribute(info, "RESOLUTION") != null;
            if (Uri.TryCreate(from, line, out var uri)) found.Add((uri, bandwidth, video));
            info = null;
        }
        return found.Count == 0 ? null
            : found.OrderBy(variant => variant.Video).ThenByDescending(variant => variant.Bandwidth)
                .Select(variant => (variant.Address, variant.Bandwidth)).First();
    }

    /// <summary>An attribute of a tag line, quotes taken off, or null.</summary>
    private static string Attribute(string line, string name)
    {
        int at = line.IndexOf(name + "=", StringComparison.OrdinalIgnoreCase);
        if (at < 0) return null;
        at += name.Length + 1;
        if (at < line.Length && line[at] == '"')
        {
            int close = line.IndexOf('"', at + 1);
            return close < 0 ? line[(at + 1)..] : line[(at + 1)..close];
        }
        int end = line.IndexOf(',', at);
        return end < 0 ? line[at..] : line[at..end];
    }

    /// <summary>Queues the media playlist's pieces not queued before, and reads its init section
    /// the first time it names one.</summary>
    private async Task LoadAsync(string playlist, CancellationToken cancel)
    {
        long sequence = 0;
        var listed = new List<(long Sequence, Uri Address)>();
        foreach (var raw in playlist.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;
            if (line.StartsWith("#EXT-X-MEDIA-SEQUENCE:", StringComparison.OrdinalIgnoreCase))
                long.TryParse(line[22..], NumberStyles.Integer, CultureInfo.InvariantCulture, out sequence);
            else if (line.StartsWith("#EXT-X-TARGETDURATION:", StringComparison.OrdinalIgnoreCase) &&
                     double.TryParse(line[22..], NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) && seconds > 0)
                _target = TimeSpan.FromSeconds(seconds);
            else if (line.StartsWith("#EXT-X-ENDLIST", StringComparison.OrdinalIgnoreCase))
                _ends = true;
            else if (line.StartsWith("#EXT-X-KEY:", StringComparison.OrdinalIgnoreCase) &&
                     !string.Equals(Attribute(line, "METHOD"), "NONE", StringComparison.OrdinalIgnoreCase))
                throw Unreadable("The station's HLS stream is encrypted.");
            else if (line.StartsWith("#EXT-X-MAP:", StringComparison.OrdinalIgnoreCase) && _mp4 == null)
            {
                var init = await BytesAsync(new Uri(_playlist, Attribute(line, "URI")), cancel);
                _mp4 = Mp4Pieces.Read(init);
                Codec = _mp4.Codec;
                if (Bitrate == 0) Bitrate = _mp4.Kbps;
            }
            else if (!line.StartsWith('#') && Uri.TryCreate(_playlist, line, out var piece))
                listed.Add((sequence++, piece));
        }

        // A live stream starts three pieces from its end, as near the air as is safe.
        if (_next < 0) _next = _ends ? 0 : Math.Max(0, (listed.Count > 0 ? listed[^1].Sequence + 1 : 0) - 3);
        foreach (var (number, address) in listed)
        {
            if (number < _next) continue;
            _pieces.Enqueue(address);
            _next = number + 1;
        }
    }

    /// <summary>Fetches the next piece into the current one, asking for the playlist again while a
    /// live one has nothing new. False when the stream has ended.</summary>
    private async Task<bool> NextPieceAsync(CancellationToken cancel)
    {
        while (_pieces.Count == 0)
        {
            if (_ends) return false;
            // Half the target duration, as HLS asks of a player whose playlist gave nothing new.
            await Task.Delay(_target / 2, cancel);
            await LoadAsync(await TextAsync(_playlist, cancel), cancel);
        }

        var piece = await BytesAsync(_pieces.Dequeue(), cancel);
        string title = null;
        if (_mp4 != null)
            _current = _mp4.Audio(piece, out title);
        else
        {
            // MPEG-TS pieces start with their sync byte on every packet.
            if (piece.Length > 0 && piece[0] == 0x47)
                throw Unreadable("The station's HLS stream is in MPEG-TS pieces, which Lucent's own radio player doesn't read.");
            int at = 0;
            for (int tag; (tag = Id3.Length(piece.AsSpan(at))) > 0; at += tag)
                title = Id3.Title(piece.AsSpan(at, Math.Min(tag, piece.Length - at))) ?? title;
            _current = piece[Math.Min(at, piece.Length)..];
            // ADTS headers start 0xFFF with layer 0; MP3 frames have a layer.
            if (_current.Length > 1 && _current[0] == 0xFF)
                Codec = (_current[1] & 0xF6) == 0xF0 ? RadioCodec.Aac : RadioCodec.Mp3;
        }
        _at = 0;
        if (title != null) _title = title;
        return true;
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        try
        {
            while (_at >= _current.Length)
                if (!NextPieceAsync(_stop.Token).GetAwaiter().GetResult()) return 0;
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested)
        {
            return 0;
        }

        int read = Math.Min(count, _current.Length - _at);
        Buffer.BlockCopy(_current, _at, buffer, offset, read);
        _at += read;
        return read;
    }

    private async Task<string> TextAsync(Uri address, CancellationToken cancel) =>
        Encoding.UTF8.GetString(await BytesAsync(address, cancel));

    private async Task<byte[]> BytesAsync(Uri address, CancellationToken cancel)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancel, _stop.Token);
        using var request = new HttpRequestMessage(HttpMethod.Get, address);
        if (!string.IsNullOrEmpty(_userAgent)) request.Headers.UserAgent.ParseAdd(_userAgent);
        using var response = await _http.SendAsync(request, linked.Token);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync(linked.Token);
    }

    private static RadioProblem Unreadable(string message) => new(message) { Unreadable = true };

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing && !_stop.IsCancellationRequested) _stop.Cancel();
        base.Dispose(disposing);
    }

    /// <summary>The ID3v2 tags HLS puts in front of audio pieces and in MP4 event boxes.</summary>
    internal static class Id3
    {
        /// <summary>The whole tag's length, header and footer included, or 0 when the data
        /// doesn't start with one.</summary>
        public static int Length(ReadOnlySpan<byte> data)
        {
            if (data.Length < 10 || data[0] != 'I' || data[1] != 'D' || data[2] != '3') return 0;
            // The footer flag adds ten more bytes after the frames.
            return 10 + SyncSafe(data.Slice(6, 4)) + ((data[5] & 0x10) != 0 ? 10 : 0);
        }

        /// <summary>"Artist - Title" from the tag's TPE1 and TIT2 frames, the title alone
        /// without an artist, or null without a title.</summary>
        public static string Title(ReadOnlySpan<byte> tag)
        {
            if (Length(tag) == 0) return null;
            int version = tag[3];
            int end = Math.Min(tag.Length, 10 + SyncSafe(tag.Slice(6, 4)));
            string artist = null, title = null;
            for (int at = 10; at + 10 <= end;)
            {
                var id = Encoding.ASCII.GetString(tag.Slice(at, 4));
                if (id[0] == '\0') break;
                // Version 4 sizes its frames in seven-bit bytes, version 3 in whole ones.
                int size = version >= 4 ? SyncSafe(tag.Slice(at + 4, 4)) : (int)BinaryPrimitives.ReadUInt32BigEndian(tag.Slice(at + 4, 4));
                if (size <= 0 || at + 10 + size > end) break;
                var body = tag.Slice(at + 10, size);
                if (id == "TIT2") title = Text(body);
                else if (id == "TPE1") artist = Text(body);
                at += 10 + size;
            }
            if (string.IsNullOrEmpty(title)) return null;
            return string.IsNullOrEmpty(artist) ? title : $"{artist} - {title}";
        }

        /// <summary>A text frame's text, in the encoding its first byte names.</summary>
        private static string Text(ReadOnlySpan<byte> body)
        {
            if (body.Length < 1) return null;
            var encoding = body[0] switch
            {
                1 => Encoding.Unicode,
                2 => Encoding.BigEndianUnicode,
                3 => Encoding.UTF8,
                _ => Encoding.Latin1,
            };
            var text = body[1..];
            // A byte-order mark says which way round UTF-16 is.
            if (body[0] == 1 && text.Length >= 2)
            {
                if (text[0] == 0xFE && text[1] == 0xFF) encoding = Encoding.BigEndianUnicode;
                if (text[0] is 0xFE or 0xFF && text[1] is 0xFE or 0xFF) text = text[2..];
            }
            return encoding.GetString(text).TrimEnd('\0').Trim();
        }

        private static int SyncSafe(ReadOnlySpan<byte> four) =>
            (four[0] & 0x7F) << 21 | (four[1] & 0x7F) << 14 | (four[2] & 0x7F) << 7 | (four[3] & 0x7F);
    }
}
