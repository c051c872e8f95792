/*
 * Turns MP4 box bytes into a tree and builds big-endian box payloads. Parse splits only the types
 * named in containers into child boxes, using Mp4Movie.ReadHeaders, and recurses into each child;
 * every other type keeps its raw payload. BoxData chains fixed-width big-endian writes into one
 * byte array.
 */
using System.Buffers.Binary;

namespace Lucent.Video;

internal sealed partial class Box
{
	public string Type { get; }
	public byte[] Data { get; }
	public List<Box> Children { get; }

	public Box(string type, byte[] data)
	{
		Type = type;
		Data = data;
	}

	public Box(string type, List<Box> children)
	{
		Type = type;
		Data = [];
		Children = children;
	}

	public Box Find(string type)
	{
		// Leaf boxes have null Children, so this returns null for them.
		return Children?.FirstOrDefault((Box child) => child.Type == type);
	}

	public static Box Parse(string type, byte[] data, HashSet<string> containers)
	{
		if (!containers.Contains(type))
		{
			return new Box(type, data);
		}

		var list = new List<Box>();
		using var memoryStream = new MemoryStream(data, writable: false);

		foreach (var (name, start, size, header) in Mp4Movie.ReadHeaders(memoryStream, 0L, data.Length))
		{
			// The child's data is a copy of its payload without the header; with size 24 and
			// header 8, that is 16 bytes starting at start+8.
			list.Add(Parse(name, data.AsSpan((int) (start + header), (int) (size - header)).ToArray(), containers));
		}

		return new Box(type, list);
	}

	public byte[] ToBytes()
	{
		using var memoryStream = new MemoryStream();
		Write(memoryStream);
		return memoryStream.ToArray();
	}
}

internal sealed class BoxData
{
	private readonly MemoryStream _bytes = new MemoryStream();

	public BoxData U8(byte value)
	{
		_bytes.WriteByte(value);
		return this;
	}

	/// <summary>
	/// Writes the low three bytes, most significant first, and drops the top byte: 0x01020304
	/// becomes 02 03 04.
	/// </summary>
	public BoxData U24(uint value)
	{
		_bytes.WriteByte((byte) (value >> 16));
		_bytes.WriteByte((byte) (value >> 8));
		_bytes.WriteByte((byte) value);
		return this;
	}

	public BoxData U32(uint value)
	{
		Span<byte> span = stackalloc byte[4];
		BinaryPrimitives.WriteUInt32BigEndian(span, value);
		_bytes.Write(span);
		return this;
	}

	public BoxData I32(int value)
	{
		// The cast keeps the bits, so -1 is written as FF FF FF FF.
		return U32((uint) value);
	}

	public BoxData U64(ulong value)
	{
		Span<byte> span = stackalloc byte[8];
		BinaryPrimitives.WriteUInt64BigEndian(span, value);
		_bytes.Write(span);
		return this;
	}

	public BoxData I64(long value)
	{
		return U64((ulong) value);
	}

	public byte[] ToArray()
	{
		return _bytes.ToArray();
	}
}
