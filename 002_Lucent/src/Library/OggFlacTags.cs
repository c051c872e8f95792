using System.Runtime.CompilerServices;
using TagLib;
using TagLib.Ogg;

namespace Lucent.Library;

// Lets TagLib's Ogg reader recognise FLAC streams encapsulated in Ogg
public sealed class OggFlacTags : Codec, IAudioCodec, ILosslessAudioCodec {
	private const int VorbisCommentBlock = 4;

	/// <summary>
	/// Registered when the module loads, before TagLib opens any Ogg file.
	/// </summary>
	[ModuleInitializer]
	internal static void Register() => AddCodecProvider(packet => IsFirstPacket(packet) ? new OggFlacTags() : null);

	public override string Description => "FLAC Audio";
	public override MediaTypes MediaTypes => MediaTypes.Audio;

	// The comment block read from the stream, or an empty one
	public override ByteVector CommentData => _comment ?? new XiphComment().Render(false);

	private ByteVector? _comment;
	private int _sampleRate, _channels, _bits;
	private long _totalSamples;

	// From FLAC's own STREAMINFO, which carries no bitrate
	public int AudioBitrate => 0;
	public int AudioSampleRate => _sampleRate;
	public int AudioChannels => _channels;
	public int BitsPerSample => _bits;

	public override bool ReadPacket(ByteVector packet, int index) {
		if (index == 0) {
			// Index 0 is the mapping header: 13 bytes, then the 4-byte fLaC marker, the 4-byte
			// block header and the 34-byte STREAMINFO, 51 in all.
			if (!IsFirstPacket(packet) || packet.Count < 51) throw new CorruptFileException("Stream does not begin with a FLAC header.");
			// From byte 17 on, with the sample rate starting 10 bytes in: 20 bits of rate, 3 of
			// channels minus one, 5 of bits per sample minus one, 36 of total samples.
			byte[] rest = packet.Mid(17, 18).Data;
			_sampleRate = (rest[10] << 12) | (rest[11] << 4) | (rest[12] >> 4);
			_channels = ((rest[12] >> 1) & 0b111) + 1;
			_bits = (((rest[12] & 1) << 4) | (rest[13] >> 4)) + 1;
			_totalSamples = (long)(rest[13] & 0xf) << 32 | (long)rest[14] << 24 | (long)rest[15] << 16 | (long)rest[16] << 8 | rest[17];
			// Byte 13 is the STREAMINFO block header; its top bit set means no more metadata
			// blocks follow.
			return (packet[13] & 0x80) != 0; // the flag, rather than waiting for a frame to mark the end
		}
		if (IsFrame(packet)) return true;
		if ((packet[0] & 0x7f) == VorbisCommentBlock && _comment is null) _comment = packet.Mid(VorbisCommentBlock);
		// Header reading stops once a comment is found or a block marked last is seen.
		return _comment is not null || (packet[0] & 0x80) != 0;
	}

	// STREAMINFO's sample count when it has one, the granule positions otherwise
	public override TimeSpan GetDuration(long firstGranularPosition, long lastGranularPosition) {
		// A total of 0 means STREAMINFO didn't know it, so the granule span is used instead.
		long samples = _totalSamples > 0 ? _totalSamples : lastGranularPosition - firstGranularPosition;
		return _sampleRate <= 0 || samples <= 0 ? TimeSpan.Zero : TimeSpan.FromSeconds((double)samples / _sampleRate);
	}

	public override void SetCommentPacket(ByteVectorCollection packets, XiphComment comment) {
		var block = comment.Render(false);
		// Reuses an existing comment block, keeping its last-block flag, searching only the
		// metadata packets before the first audio frame.
		for (int j = 1; j < packets.Count && !IsFrame(packets[j]); j++) {
			if ((packets[j][0] & 0x7f) != VorbisCommentBlock) continue;
			packets[j] = Block(packets[j][0] & 0x80, block);
			return;
		}

		var streaminfo = new ByteVector(packets[0]);
		// The new block inherits the last flag only if STREAMINFO was itself the last block.
		int last = packets.Count == 1 || IsFrame(packets[1]) ? streaminfo[13] & 0x80 : 0;
		streaminfo[13] &= 0x7f; // the last-block flag moves to the comment block inserted after it
		// Bytes 7 and 8 hold the header-packet count after the first; 0 means unknown and stays as
		// it is.
		int blocks = streaminfo[7] << 8 | streaminfo[8];
		if (blocks > 0) {
			streaminfo[7] = (byte)((blocks + 1) >> 8);
			streaminfo[8] = (byte)(blocks + 1);
		}
		packets[0] = streaminfo;
		packets.Insert(1, Block(last, block));
	}

	private static ByteVector Block(int last, ByteVector body) {
		// FLAC block header: flag and type in one byte, then a 24-bit big-endian length.
		var header = new ByteVector(new byte[] {
			(byte)(last | VorbisCommentBlock),
			(byte)((body.Count >> 16) & 0xff),
			(byte)((body.Count >> 8) & 0xff),
			(byte)(body.Count & 0xff)
		});
		header.Add(body);
		return header;
	}

	// "\x7fFLAC", then the mapping version, the count of header packets, "fLaC" and STREAMINFO
	private static bool IsFirstPacket(ByteVector packet) =>
		packet.Count >= 13 && packet[0] == 0x7f && packet[1] == 'F' && packet[2] == 'L' && packet[3] == 'A' && packet[4] == 'C';

	// 14-bit frame sync, then a reserved 0 bit
	private static bool IsFrame(ByteVector packet) => packet.Count >= 2 && packet[0] == 0xff && (packet[1] & 0xfe) == 0xf8;
}
