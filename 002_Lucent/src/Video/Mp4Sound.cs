using SharpJaad.AAC;
using System.Buffers.Binary;
using System.IO;
using System.Text;
using Lucent.Editor;

namespace Lucent.Video;

/// <summary>
/// Decodes the sound of an MP4 movie's first sound track, AAC or uncompressed PCM, into one wave per
/// channel (at most two) laid out on the movie's timeline.
/// </summary>
public static class Mp4Sound
{
	/// <summary>
	/// Decodes the <see cref="Mp4Movie"/>'s first sound <see cref="Mp4Track"/> that has samples, or returns
	/// `default` when there is none or it has no <see cref="Mp4Track.SampleEntry"/>.
	/// </summary>
	/// <returns>
	/// `default` if <see cref="Mp4Track.Format"/> isn't supported or nothing could be decoded. Else the
	/// waves, their rate, the track's channels, its bits per sample and its bitrate in kbit/s.
	/// </returns>
	/// <exception cref="InvalidDataException">The sound is longer than `<paramref name="longest"/>`.</exception>
	/// <exception cref="OperationCanceledException">`<paramref name="cancellation"/>` was cancelled.</exception>
	/// <exception cref="FileNotFoundException">The movie's file is gone.</exception>
	/// <exception cref="IOException">The movie's file couldn't be read.</exception>
	/// <remarks>
	/// `<paramref name="progress"/>` is 0 to 1 of the <see cref="Mp4Track.Samples"/> as they're read and
	/// `<paramref name="cancellation"/>` is looked at before each sample.
	/// </remarks>
	public static (float[][] Samples, int Rate, int Channels, int Bits, int BitsPerSecond)? Decode(Mp4Movie movie, TimeSpan longest, IProgress<double>? progress, CancellationToken cancellation)
	{
		var track = movie.Tracks.FirstOrDefault(each => each.IsSound && each.Samples.Length > 0);
		if (track?.SampleEntry is not { } entry) return default;
		var decoder = default(IPacketDecoder);
		if (track.Format == "mp4a")
		{
			if (AudioSpecificConfig(entry) is not { } config) return default;
			try { decoder = new AacDecoder(new SharpJaad.AAC.Decoder(config)); }
			catch (Exception) { return default; }
		}
		else if (PcmLayout(entry, track.Timescale) is { } format) decoder = new PcmDecoder(format);
		return decoder == null ? default : Decode(movie, track, decoder, longest, progress, cancellation);
	}

	private static (float[][], int, int, int, int)? Decode(Mp4Movie movie, Mp4Track track, IPacketDecoder decoder, TimeSpan longest, IProgress<double>? progress, CancellationToken cancellation)
	{
		using var file = new FileStream(movie.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 16);

		float[][]? buffer = null;
		int keptChannels = 0, rate = 0, channels = 0, error = 0;
		long shift = 0, delay = 0;
		var packet = Array.Empty<byte>();
		var samples = Array.Empty<float>();
		var decoded = 0L;
		var reported = -1;

		for (var at = 0; at < track.Samples.Length; at++)
		{
			cancellation.ThrowIfCancellationRequested();
			var sample = track.Samples[at];

			// Empty samples and samples over 1 MiB are skipped
			if (sample.Size is <= 0 or > (1 << 20)) continue;

			// Where the decoder takes them joined, samples that follow on in the file and in time are read
			// as one packet, until it reaches 256 KiB
			if (decoder.Joins)
				for (; at + 1 < track.Samples.Length
					&& sample.Size < 1 << 18
					&& track.Samples[at + 1] is { Size: > 0 } next
					&& next.Offset == sample.Offset + sample.Size
					&& next.Dts == sample.Dts + sample.Duration; at++)
					sample = sample with { Size = sample.Size + next.Size, Duration = sample.Duration + next.Duration };

			// The packet array only grows, so it may be longer than the sample; `size` is passed
			// along with it.
			if (packet.Length < sample.Size) packet = new byte[sample.Size];
			file.Position = sample.Offset;
			file.ReadExactly(packet, 0, (int)sample.Size);
			decoded += sample.Size;

			int wave, sampleRate, channelsEach;
			try { (wave, sampleRate, channelsEach) = decoder.Decode(packet, (int)sample.Size, ref samples); }
			catch (Exception) { if (++error > 8 && buffer == null) return default; continue; }

			if (buffer == null)
			{
				// A rate and channels have to've been decoded before any length can be figured out
				(rate, channels) = (sampleRate, channelsEach);
				if (rate <= 0 || channels is <= 0 or > 8) return default;
				// Checked once, at the first packet that decodes, so a file too long throws before
				// the whole buffer is allocated.
				if (track.End > longest.TotalSeconds) throw new InvalidDataException("This video's sound is longer than the editor can hold in memory.");

				// `[0]` and `[1]` are left and right
				(keptChannels, shift, delay) = (Math.Min(2, channels), (long)Math.Round((double)track.Shift * rate / track.Timescale), (long)Math.Round(track.Delay * rate));
				int length = (int)Math.Max(1, Math.Round(track.End * rate));
				buffer = Enumerable.Range(0, keptChannels).Select(_ => new float[length]).ToArray();
			}

			// Packets whose rate or channels differ from the first decoded one are left out
			if (wave <= 0 || sampleRate != rate || channelsEach != channels) continue;
			// The sample's decode time moved to the buffer's rate, less the edit shift and plus
			// the start delay. At 48000 Hz on a 90000 timescale, a Dts of 180000 with no shift or
			// delay lands at frame 96000.
			var landsAt = (long)Math.Round((double)sample.Dts * rate / track.Timescale) - shift + delay;

			// Only the part that falls within the buffer is copied
			int from = (int)Math.Clamp(-landsAt, 0, wave), to = (int)Math.Clamp(buffer[0].Length - landsAt, 0, wave);
			if (to > from)
			{
				float[][] part = new float[keptChannels][];
				for (int channel = 0; channel < keptChannels; channel++) part[channel] = new float[wave];
				AudioFileLoader.CopyFrames(samples, wave, channels, part, 0);
				for (int channel = 0; channel < keptChannels; channel++) Array.Copy(part[channel], from, buffer[channel], landsAt + from, to - from);
			}

			// Reported once each time the index passes into a new block of 256 samples, to keep progress calls cheap.
			if (at >> 8 != reported) { reported = at >> 8; progress?.Report(at / (double)track.Samples.Length); }
		}

		if (buffer == null) return default;
		double audible = Math.Max(0.001, track.End - track.Delay);
		// Bitrate from bytes read over the audible seconds: 1,000,000 bytes over 62.5 s gives 128
		// kbit/s. The 0.001 floor above keeps an empty span from dividing by zero.
		return (buffer, rate, channels, decoder.Bits, (int)Math.Round(decoded * 8 / audible / 1000));
	}

	/// <summary>
	/// An uncompressed track's packet layout: its rate, its interleaved channels, the bytes per sample and
	/// whether samples are floating point, little endian or (at one byte) unsigned.
	/// </summary>
	internal readonly record struct PcmFormat(int Rate, int Channels, int Bytes, bool Float, bool LittleEndian, bool Unsigned = false);

	/// <returns>
	/// `default` unless `<paramref name="entry"/>` is an uncompressed `ipcm`, `fpcm`, `lpcm`, `sowt`,
	/// `twos`, `raw `, `in24`, `in32`, `fl32` or `fl64` entry with a usable rate, channels and sample size
	/// </returns>
	internal static PcmFormat? PcmLayout(byte[] entry, uint timescale = 0)
	{
		if (entry.Length < 36) return default;
		var format = Encoding.ASCII.GetString(entry, 4, 4);

		// The sound sample entry's version, channel count, sample size in bits and 16.16 rate
		int version = BinaryPrimitives.ReadUInt16BigEndian(entry.AsSpan(0x10)),
			channels = BinaryPrimitives.ReadUInt16BigEndian(entry.AsSpan(0x18)),
			inBits = BinaryPrimitives.ReadUInt16BigEndian(entry.AsSpan(0x1A)),
			rate = (int)BinaryPrimitives.ReadUInt32BigEndian(entry.AsSpan(0x20)) >>> 16;
		uint? flags = null;
		bool littleEndian;

		// QuickTime's version 2: a double rate, 32-bit channel count and sample size, and format flags
		if (version == 2)
		{
			if (entry.Length < 72) return default;
			rate = (int)double.Round(BinaryPrimitives.ReadDoubleBigEndian(entry.AsSpan(0x28)));
			channels = (int)BinaryPrimitives.ReadUInt32BigEndian(entry.AsSpan(0x30));
			inBits = (int)BinaryPrimitives.ReadUInt32BigEndian(entry.AsSpan(0x38));
			flags = BinaryPrimitives.ReadUInt32BigEndian(entry.AsSpan(0x3C));
		}

		// Or a `srat` box's 32-bit rate
		else if (Find(entry, "srat") is { } srat && srat + 16 <= entry.Length) rate = (int)BinaryPrimitives.ReadUInt32BigEndian(entry.AsSpan(srat + 12));
		else
			// Else the track's time scale stands in for a missing rate
			if (rate == 0 && timescale <= 768000) rate = (int)timescale;

		// QuickTime's `enda` box tells whether `in24`, `in32`, `fl32` and `fl64` samples are little endian
		littleEndian = Find(entry, "enda") is { } enda && enda + 10 <= entry.Length && entry[enda + 9] != 0;
		PcmFormat layout;
		switch (format)
		{

			// A `pcmC` box holds the byte order and the sample size in bits
			case "ipcm" or "fpcm":
				if (Find(entry, "pcmC") is not { } child || child + 14 > entry.Length) return default;
				// `pcmC` holds a version and flags, then a format byte whose low bit means little
				// endian, then the sample size in bits.
				layout = new(rate, channels, entry[child + 13] / 8, format == "fpcm", (entry[child + 12] & 1) != 0);
				break;

			// Flags: 1 floating point, 2 big endian, 4 signed integer
			case "lpcm" when flags is { } i: layout = new(rate, channels, inBits / 8, (i & 1) != 0, (i & 2) == 0, (i & 5) == 0); break;

			// Little endian signed integers
			case "sowt": layout = new(rate, channels, inBits / 8, false, true); break;

			// Big endian signed integers
			case "twos": layout = new(rate, channels, inBits / 8, false, false); break;

			// 8-bit unsigned integers
			case "raw ": layout = new(rate, channels, 1, false, false, true); break;

			// QuickTime's 24 or 32 bit integers
			case "in24": layout = new(rate, channels, 3, false, littleEndian); break;
			case "in32": layout = new(rate, channels, 4, false, littleEndian); break;

			// QuickTime's 32 or 64 bit floating point
			case "fl32": layout = new(rate, channels, 4, true, littleEndian); break;
			case "fl64": layout = new(rate, channels, 8, true, littleEndian); break;

			default: return default;
		}

		// Only rates, channels and sample sizes the decoder handles
		if (layout is not { Rate: > 0 and <= 768000, Channels: > 0 and <= 8 }
			|| (layout.Float ? layout.Bytes is not (4 or 8) : layout.Bytes is not (>= 1 and <= 4))) return default;
		return layout;
	}

	private static int? Find(byte[] entry, string type)
	{
		var at = entry.AsSpan(36).IndexOf(Encoding.ASCII.GetBytes(type));
		// The box's type follows its 4-byte size, so the box starts 4 bytes before the match. The
		// search starts past the 36-byte sound sample entry header.
		return at < 0 ? null : 36 + at - 4;
	}

	/// <summary>
	/// The AudioSpecificConfig in an `mp4a` <see cref="Mp4Track.SampleEntry"/>'s `esds` box, for MPEG-4
	/// or MPEG-2 AAC.
	/// </summary>
	/// <returns>
	/// `null` if `<paramref name="entry"/>`'s `esds` AudioSpecificConfig is missing, of another object
	/// type or doesn't fit
	/// </returns>
	internal static byte[]? AudioSpecificConfig(byte[] entry)
	{
		var tag = Encoding.ASCII.GetBytes("esds");
		int at = entry.AsSpan(8).IndexOf(tag);
		if (at < 0) return null;

		// BE `esds`' length, which might go over `entry`'s
		int esdsAt = 8 + at - 4;
		uint length = BinaryPrimitives.ReadUInt32BigEndian(entry.AsSpan(esdsAt));
		// The descriptors are read no further than both the box's stated end and the entry's end.
		int limit = (int)Math.Min(entry.Length, esdsAt + length), body = esdsAt + 0xC;
		if (ReadDescriptor(entry, ref body, limit) is not (3, var es)) return null;

		// ES_Descriptor: its ID, then flags for a dependency, a URL and an OCR stream
		body += 2;
		var flags = entry[body++];
		// Each optional field is skipped only when its flag is set; the URL's first byte is its
		// length.
		if ((flags & 0x80) != 0) body += 2;
		if ((flags & 0x40) != 0 && body < es) body += 1 + entry[body];
		if ((flags & 0x20) != 0) body += 2;

		// DecoderConfigDescriptor, whose object type has to be MPEG-4 or MPEG-2 AAC
		if (ReadDescriptor(entry, ref body, es) is not (4, var descriptor) || body + 13 > descriptor) return null;
		// 0x40 is MPEG-4 audio and 0x66 to 0x68 are the MPEG-2 AAC profiles. The 13 skipped bytes
		// are this descriptor's fixed fields.
		if (entry[body] is not (0x40 or >= 0x66 and <= 0x68)) return null;
		body += 13;

		// Then the DecoderSpecificInfo, holding the AudioSpecificConfig
		return ReadDescriptor(entry, ref body, descriptor) is (5, var inside) && inside > body ? entry[body..inside] : null;
	}

	private static (int Tag, int End)? ReadDescriptor(byte[] data, ref int at, int limit)
	{
		if (at >= limit) return null;
		var tag = data[at++];
		int size = 0;
		// The size takes at most four 7-bit bytes, high bit meaning more follow.
		for (int each = 0; each < 4 && at < limit; each++)
		{
			var sizeByte = data[at++];
			size = size << 7 | sizeByte & 0x7F;
			if ((sizeByte & 0x80) == 0) break;
		}
		var end = at + size;
		return end <= limit ? (tag, end) : null;
	}

	private sealed class PcmDecoder(PcmFormat format) : IPacketDecoder
	{
		public int Bits => format.Bytes * 8;
		public bool Joins => true;
		
		/// <inheritdoc cref="IPacketDecoder.Decode(byte[], int, ref float[])"/>
		public (int, int, int) Decode(byte[] packet, int size, ref float[] samples)
		{
			var (rate, channels, width, floats, little, unsigned) = format;
			// A trailing part frame is dropped. With 2 channels of 3 bytes, a 1000-byte packet
			// gives 166 frames.
			var wave = size / (width * channels);
			if (samples.Length < wave * channels) samples = new float[wave * channels];

			for (int at = 0, sample = 0, to = wave * channels; sample < to; sample++)
			{
				var part = packet.AsSpan(at, width);
				at += width;
				samples[sample] = width switch
				{
					4 => floats ? little ? BinaryPrimitives.ReadSingleLittleEndian(part) : BinaryPrimitives.ReadSingleBigEndian(part)
						: (little ? BinaryPrimitives.ReadInt32LittleEndian(part) : BinaryPrimitives.ReadInt32BigEndian(part)) / 2147483648f,
					8 when floats => little ? (float)BinaryPrimitives.ReadDoubleLittleEndian(part) : (float)BinaryPrimitives.ReadDoubleBigEndian(part),
					2 => (little ? BinaryPrimitives.ReadInt16LittleEndian(part) : BinaryPrimitives.ReadInt16BigEndian(part)) / 32768f,
					3 => (little ? part[2] << 0x18 | part[1] << 0x10 | part[0] << 0x8 : part[0] << 0x18 | part[1] << 0x10 | part[2] << 0x8) / 2147483648f,
					1 => (unsigned ? part[0] - 0x80 : (sbyte)part[0]) / 128f,
					_ => BinaryPrimitives.ReadInt32BigEndian(part) / 2147483648f,
				};
			}
			return (wave, rate, channels);
		}
	}

	/// <summary>
	/// Decodes AAC packets, one sample each, into 16-bit samples scaled to <see cref="float"/>s.
	/// </summary>
	private sealed class AacDecoder : IPacketDecoder
	{
		private readonly SharpJaad.AAC.Decoder _decoder;
		private readonly SampleBuffer _decoded = new();

		public AacDecoder(SharpJaad.AAC.Decoder decoder)
		{
			_decoder = decoder;
			_decoded.SetBigEndian(false);
		}

		public int Bits => 16;
		public bool Joins => false;

		/// <inheritdoc cref="IPacketDecoder.Decode(byte[], int, ref float[])"/>
		public (int, int, int) Decode(byte[] packet, int size, ref float[] samples)
		{
			// The decoder is given an array exactly `size` long, copying only when the buffer is
			// larger.
			_decoder.DecodeFrame(size == packet.Length ? packet : packet[..size], _decoded);

			var channels = _decoded.Channels;
			// No channels gives zero frames, which the caller skips.
			if (channels <= 0) return (0, _decoded.SampleRate, channels);
			var wave = _decoded.Data.Length / 2 / channels;
			if (samples.Length < wave * channels) samples = new float[wave * channels];
			for (int each = 0, from = wave * channels; each < from; each++)
				samples[each] = BinaryPrimitives.ReadInt16LittleEndian(_decoded.Data.AsSpan(each * 2)) / 32768f;
			return (wave, _decoded.SampleRate, channels);
		}
	}

	/// <summary>
	/// Turns a track's packets into interleaved <see cref="float"/> samples.
	/// </summary>
	private interface IPacketDecoder
	{
		int Bits { get; }

		/// <summary>
		/// Whether samples that follow on may be handed over joined into one packet
		/// </summary>
		bool Joins { get; }

		/// <returns>
		/// The frames decoded into `<paramref name="samples"/>`, their rate and their channels
		/// </returns>
		(int Frames, int Rate, int Channels) Decode(byte[] packet, int size, ref float[] samples);
	}
}
