/*
 * Reads little-endian integers, floats, doubles and Latin-1 strings from a window of a byte array.
 * Each read advances a cursor, so fields must be read in the order they are stored. Reads check
 * the bytes left in the window and return their fallback or an empty string instead of throwing.
 * The indexer gives 0 outside the window. Slice opens a nested window as a new reader whose cursor
 * starts at zero, leaving this reader's cursor where it was.
 */
using System.Buffers.Binary;
using System.Text;

namespace Lucent.Visualizer.Avs;

public sealed class AvsConfigReader
{
    private readonly byte[] _data;
    private readonly int _start;

    /// <summary>
    /// A negative length means everything from start to the end of data.
    /// </summary>
    public AvsConfigReader(byte[] data, int start = 0, int length = -1)
    {
        _data = data;
        _start = start;
        Length = length < 0 ? data.Length - start : length;
    }

    public int Length { get; }
    public int Position { get; set; }
    public int Remaining => Math.Max(0, Length - Position);
    public bool HasInt => Remaining >= sizeof(int);

    public byte this[int offset] => offset < 0 || offset >= Length ? (byte)0 : _data[_start + offset];

    public ReadOnlySpan<byte> Bytes(int offset = 0) => offset >= Length ? [] : _data.AsSpan(_start + offset, Length - offset);

    public AvsConfigReader Slice(int offset, int length) =>
        new(_data, _start + offset, Math.Clamp(length, 0, Math.Max(0, Length - offset)));

    public int ReadInt(int fallback = 0)
    {
        if (!HasInt)
            return fallback;
        int value = BinaryPrimitives.ReadInt32LittleEndian(_data.AsSpan(_start + Position, sizeof(int)));
        Position += sizeof(int);
        return value;
    }

    public float ReadFloat(float fallback = 0f) => HasInt ? BitConverter.Int32BitsToSingle(ReadInt()) : fallback;

    public double ReadDouble(double fallback = 0d)
    {
        if (Remaining < sizeof(double))
            return fallback;
        double value = BitConverter.ToDouble(_data, _start + Position);
        Position += sizeof(double);
        return value;
    }

    public int ReadByte(int fallback = 0) => Remaining < 1 ? fallback : _data[_start + Position++];

    // A 32-bit byte count followed by that many bytes of text.
    public string ReadString()
    {
        int length = ReadInt();
        // On a non-positive or too-large count, only the 4 count bytes are consumed.
        if (length <= 0 || Remaining < length)
            return string.Empty;
        string value = Text(_start + Position, length);
        Position += length;
        return value;
    }

    public string ReadFixedString(int size)
    {
        int length = Math.Min(size, Remaining);
        string value = Text(_start + Position, length);
        Position += length;
        return value;
    }

    public string ReadTerminatedString(int maxLength = int.MaxValue)
    {
        int start = _start + Position;
        int end = start;
        int stop = _start + Length;
        while (end < stop && _data[end] != 0 && end - start < maxLength)
            end++;
        string value = Text(start, end - start);
        // Moves one past where the scan stopped, capped at Length. For example, "ab\0c" returns
        // "ab" and leaves Position at 3.
        Position = Math.Min(Length, end - _start + 1);
        return value;
    }

    /// <summary>
    /// at is an absolute index into _data. The text ends at the first zero byte inside count, but
    /// callers still advance by the full count.
    /// </summary>
    private string Text(int at, int count)
    {
        int terminator = at;
        while (terminator < at + count && _data[terminator] != 0)
            terminator++;
        return Encoding.Latin1.GetString(_data, at, terminator - at);
    }
}
