using System.Text;

namespace Lucent.Radio;

/// <summary>A station's audio with the ICY metadata taken out: every <c>icy-metaint</c> bytes of
/// audio the station puts one length byte (times 16) and that much text, whose
/// <c>StreamTitle='...';</c> is the song on the air. What reads this sees only the audio, and
/// reads always come back full unless the stream has ended.</summary>
public sealed class IcyStream(Stream source, int metaInterval) : Stream
{
    /// <summary>Audio bytes left before the next metadata block; unused without an interval.</summary>
    private int _untilMeta = metaInterval;

    private long _position;

    /// <summary>Where <see cref="Limit"/> started counting.</summary>
    private long _limitFrom;

    private int _limit;

    private volatile string _title;

    /// <summary>The song the metadata last named, or null before it named one.</summary>
    public string Title => _title;

    /// <summary>How much more audio can be read from here on, or 0 for no limit; past it the
    /// stream reads as ended.</summary>
    public int Limit
    {
        get => _limit;
        set { _limit = value; _limitFrom = _position; }
    }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();

    /// <summary>Audio bytes read so far.</summary>
    public override long Position { get => _position; set => throw new NotSupportedException(); }

    public override int Read(byte[] buffer, int offset, int count)
    {
        if (_limit > 0) count = (int)Math.Min(count, Math.Max(0, _limitFrom + _limit - _position));
        int total = 0;
        while (total < count)
        {
            if (metaInterval > 0 && _untilMeta == 0)
            {
                if (!ReadMetadata()) break;
                _untilMeta = metaInterval;
            }

            int wanted = count - total;
            if (metaInterval > 0) wanted = Math.Min(wanted, _untilMeta);
            int read = source.Read(buffer, offset + total, wanted);
            if (read <= 0) break;
            total += read;
            if (metaInterval > 0) _untilMeta -= read;
        }
        _position += total;
        return total;
    }

    /// <summary>Reads one metadata block and takes its title; false when the stream ended.</summary>
    private bool ReadMetadata()
    {
        int length = source.ReadByte();
        if (length < 0) return false;
        if (length == 0) return true;

        var block = new byte[length * 16];
        int got = 0;
        while (got < block.Length)
        {
            int read = source.Read(block, got, block.Length - got);
            if (read <= 0) return false;
            got += read;
        }

        var title = TitleIn(block);
        if (title != null) _title = title;
        return true;
    }

    /// <summary>The <c>StreamTitle</c> in a metadata block, or null when it names none. Stations
    /// send UTF-8 mostly and Latin-1 sometimes; text that isn't UTF-8 is read as Latin-1.</summary>
    internal static string TitleIn(byte[] block)
    {
        var text = Encoding.UTF8.GetString(block).TrimEnd('\0');
        if (text.Contains('\uFFFD')) text = Encoding.Latin1.GetString(block).TrimEnd('\0');

        const string Key = "StreamTitle='";
        int start = text.IndexOf(Key, StringComparison.Ordinal);
        if (start < 0) return null;
        start += Key.Length;
        int end = text.IndexOf("';", start, StringComparison.Ordinal);
        var title = (end >= 0 ? text[start..end] : text[start..].TrimEnd('\'')).Trim();
        return title.Length > 0 ? title : null;
    }

    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing) source.Dispose();
        base.Dispose(disposing);
    }
}

/// <summary>A connection to a station that reads its "ICY 200 OK" status line as "HTTP/1.0 200
/// OK", which is what it means, so the HTTP stack takes the answer.</summary>
internal sealed class IcyStatusStream(Stream inner) : Stream
{
    /// <summary>What was read ahead while looking at the status line, not yet handed on.</summary>
    private byte[] _pending;

    private int _pendingAt;

    private bool _looked;

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

    public override int Read(byte[] buffer, int offset, int count) =>
        ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        if (!_looked)
        {
            _looked = true;
            // The first three bytes say whether the line starts "ICY".
            var start = new byte[4096];
            int got = 0;
            while (got < 3)
            {
                int read = await inner.ReadAsync(start.AsMemory(got), cancellationToken);
                if (read <= 0) break;
                got += read;
            }
            _pending = got >= 3 && start[0] == 'I' && start[1] == 'C' && start[2] == 'Y'
                ? [.. "HTTP/1.0"u8, .. start.AsSpan(3, got - 3)]
                : start[..got];
        }

        if (_pending != null)
        {
            int count = Math.Min(buffer.Length, _pending.Length - _pendingAt);
            _pending.AsSpan(_pendingAt, count).CopyTo(buffer.Span);
            _pendingAt += count;
            if (_pendingAt >= _pending.Length) _pending = null;
            if (count > 0) return count;
        }
        return await inner.ReadAsync(buffer, cancellationToken);
    }

    public override void Write(byte[] buffer, int offset, int count) => inner.Write(buffer, offset, count);

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        inner.WriteAsync(buffer, offset, count, cancellationToken);

    public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default) =>
        inner.WriteAsync(buffer, cancellationToken);

    public override void Flush() => inner.Flush();
    public override Task FlushAsync(CancellationToken cancellationToken) => inner.FlushAsync(cancellationToken);
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing) inner.Dispose();
        base.Dispose(disposing);
    }
}
