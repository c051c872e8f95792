using Lucent.Audio;
using NAudio.Wave;
using TagLib;

namespace Lucent.Editor;

/// <summary>
/// Decodes a song file into an <see cref="AudioBuffer"/> at its <i>own</i> sample rate,
/// without resampling.
/// </summary>
public static class AudioFileLoader
{
	/// <summary>The most audio the editor will hold: an hour, at eight bytes per frame of stereo.</summary>
	public static readonly TimeSpan MaxDuration = TimeSpan.FromHours(1);

	public static (AudioBuffer Audio, SourceFileInfo Source, bool Downmixed) Load(
		string path, IProgress<double>? progress, CancellationToken cancellation)
	{
		WaveStream reader;
		try
		{
			reader = AudioReaderFactory.Open(path);
		}
		catch (OperationCanceledException)
		{
			// Rethrown untouched so a cancellation is not reported as an unreadable file.
			throw;
		}
		catch (Exception e)
		{
			throw new AudioFileException("The file couldn't be opened. It may be damaged, or in a format Windows can't decode.", e);
		}

		using (reader)
		{
			ISampleProvider samples = reader.ToSampleProvider();
			var rate = samples.WaveFormat.SampleRate;
			var sourceChannels = samples.WaveFormat.Channels;

			// TotalTime and BlockAlign are only as good as the reader: a VBR stream can
			// guess, and a dodgy header can claim anything. The cap catches the worst of
			// it before any memory is spent, and the growth below does the rest.
			var claimedFrames = reader.WaveFormat.BlockAlign > 0
				? reader.Length / reader.WaveFormat.BlockAlign
				: 0L;
			if (reader.TotalTime > MaxDuration || claimedFrames > MaxDuration.TotalSeconds * rate)
				throw new AudioFileException("This file is longer than an hour, which is more than the editor can hold in memory.");

			var channelCount = Math.Min(2, sourceChannels);
			// One second of headroom over the claimed length, at least one second and at most an
			// hour plus one second: for 44100 Hz that ceiling is 158,804,100 frames.
			var capacity = (int)Math.Clamp(claimedFrames + rate, rate, MaxDuration.TotalSeconds * rate + rate);
			var channels = Enumerable.Range(0, channelCount).Select(_ => new float[capacity]).ToArray();

			const int chunk = 16 * 1024; // frames at a time
			var samplesPerRead = chunk * sourceChannels;
			var buffer = new float[samplesPerRead];
			var frames = 0;

			while (true)
			{
				cancellation.ThrowIfCancellationRequested();

				// A read that returns only part of a frame is truncated here, so those trailing
				// samples are dropped.
				var read = samples.Read(buffer, 0, samplesPerRead) / sourceChannels;
				if (read == 0)
					break;

				// Growth is by half of the current length, or just enough for this chunk if that
				// is more.
				if (frames + read > channels[0].Length)
				{
					// Grow by half, and never past the cap.
					var grown = (int)Math.Min(
						Array.MaxLength,
						Math.Max(frames + (long)read, Math.Min(channels[0].Length * 3L / 2, (long)(MaxDuration.TotalSeconds * rate + rate))));
					// Same limit as the initial capacity, so a header that underclaimed still
					// cannot grow memory past an hour plus a second.
					if (grown > MaxDuration.TotalSeconds * rate + rate)
						throw new AudioFileException("This file is longer than an hour, which is more than the editor can hold in memory.");

					for (var channel = 0; channel < channelCount; channel++)
						Array.Resize(ref channels[channel], grown);
				}

				CopyFrames(buffer, read, sourceChannels, channels, frames);
				frames += read;

				if (claimedFrames > 0)
					progress?.Report(Math.Min(1, (double)frames / claimedFrames));
			}

			// Trims the spare capacity so Frames matches what was actually decoded, possibly zero.
			for (var channel = 0; channel < channelCount; channel++)
				Array.Resize(ref channels[channel], frames);

			// Downmixed reports that channels beyond two were folded in by CopyFrames.
			return (new AudioBuffer(channels, rate), ReadInfo(path, rate, sourceChannels), sourceChannels > 2);
		}
	}

	/// <summary>
	/// Interleaved floats into the first (or only) two channels. More than two is mixed down,
	/// because the editor works in stereo and channels are ordered fronts first: everything
	/// past the second is one of surround's extra speakers, and is mixed at a centre-speaker
	/// gain so it does not drown out the pair of fronts it is folded into.
	/// </summary>
	internal static void CopyFrames(float[] chunk, int frames, int sourceChannels, float[][] output, int at)
	{
		if (sourceChannels <= 2)
		{
			for (var i = 0; i < frames; i++)
				for (var channel = 0; channel < sourceChannels; channel++)
					output[channel][at + i] = chunk[i * sourceChannels + channel];
			return;
		}

		var extras = sourceChannels - 2;
		// With 5.1 there are four extras, so divisor is 1 / (1 + 4 × 0.7071) ≈ 0.261, keeping a
		// frame at full scale in every channel within -1..1.
		var divisor = 1f / (1f + extras * 0.7071f);

		for (var i = 0; i < frames; i++)
		{
			var offset = i * sourceChannels;
			var extra = 0f;
			for (var channel = 2; channel < sourceChannels; channel++)
				extra += chunk[offset + channel] * 0.7071f;

			output[0][at + i] = (chunk[offset] + extra) * divisor;
			output[1][at + i] = (chunk[offset + 1] + extra) * divisor;
		}
	}

	/// <summary>
	/// How the file was encoded, read by a second opener: a PCM reader where it recognises the
	/// file, the quick header of APE and WavPack, and otherwise the file's metadata.
	/// </summary>
	static SourceFileInfo ReadInfo(string path, int sampleRate, int channels)
	{
		var bitsPerSample = 16;
		var isFloat = false;
		var kilobits = 0;

		try
		{
			using var pcm = PcmFileReader.TryOpen(path);
			if (pcm != null)
			{
				// Depth is capped at 32 bits.
				bitsPerSample = Math.Min(32, pcm.SourceBits);
				isFloat = pcm.IsSourceFloat;
			}
			else
			{
				// APE and WavPack report their source depth from a quick open; anything
				// else, or one whose depth is unknown, is left to the metadata reader.
				var extension = Path.GetExtension(path).ToLowerInvariant();
				if (extension is ".wv" or ".ape" &&
					AudioReaderFactory.OpenQuickly(path) is BlockAudioReader identified &&
					identified.SourceBits > 0)
				{
					using (identified)
					{
						bitsPerSample = Math.Min(32, identified.SourceBits);
						isFloat = identified.IsSourceFloat;
					}
				}
				else
				{
					using var info = TagLib.File.Create(path);
					if (info.Properties is { } stream)
					{
						// A reported depth of zero falls back to 16, the same default as when
						// nothing is read.
						bitsPerSample = stream.BitsPerSample > 0 ? stream.BitsPerSample : 16;
						kilobits = stream.AudioBitrate;
					}
				}
			}
		}
		catch (Exception)
		{
			// Metadata is a nicety: a file it cannot read still converts.
		}

		return new SourceFileInfo(path, sampleRate, channels, bitsPerSample, isFloat, kilobits);
	}
}

/// <summary>Why a file could not be read, worded for the message box rather than the log.</summary>
public sealed class AudioFileException(string message, Exception? inner = null) : Exception(message, inner);
