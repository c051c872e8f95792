namespace Lucent.Editor;

/// <summary>
/// The song as raw samples: one float array per channel, in the range -1..1.
/// This is what the waveform, the editor and the video all work from.
/// </summary>
public sealed class AudioBuffer
{
	public AudioBuffer(float[][] channels, int sampleRate)
	{
		if (channels.Length == 0)
			throw new ArgumentException("Audio needs at least one channel.", nameof(channels));

		// Channel zero's length is the reference every other channel must match; Frames reads it
		// the same way.
		var frames = channels[0].Length;
		if (channels.Any(channel => channel.Length != frames))
			throw new ArgumentException("Every channel must have the same length.", nameof(channels));

		// The arrays are held, not copied: callers that keep them can still change the samples.
		Channels = channels;
		SampleRate = sampleRate;
	}

	public float[][] Channels { get; }
	public int ChannelCount => Channels.Length;
	public int SampleRate { get; }
	public int Frames => Channels[0].Length;
	public TimeSpan Duration => TimeSpan.FromSeconds((double)Frames / SampleRate);

	/// <summary>The memory the samples take, to the byte.</summary>
	public long SizeInBytes => (long)Frames * ChannelCount * sizeof(float);

	/// <summary>Silence: what the buffer becomes if the decoder produced nothing at all.</summary>
	public static AudioBuffer Silent(int channelCount, int frames, int sampleRate) =>
		new(Enumerable.Range(0, channelCount).Select(_ => new float[frames]).ToArray(), sampleRate);

	/// <summary>A copy of the given range, on its own buffers - so that editing the result cannot touch the original.</summary>
	public AudioBuffer Slice(int start, int length)
	{
		CheckRange(start, length);

		var channels = new float[ChannelCount][];
		for (var channel = 0; channel < ChannelCount; channel++)
		{
			channels[channel] = new float[length];
			// Copies, so the slice and this buffer never share arrays.
			Array.Copy(Channels[channel], start, channels[channel], 0, length);
		}
		return new AudioBuffer(channels, SampleRate);
	}

	/// <summary>
	/// Replaces a range with other audio, in each channel. The replacement may be a different
	/// length, so the buffer grows or shrinks around it; a replacement of the same length is
	/// written in place.
	/// </summary>
	public AudioBuffer Splice(int start, int length, AudioBuffer replacement)
	{
		CheckRange(start, length);
		if (replacement.ChannelCount != ChannelCount)
			throw new ArgumentException("The replacement has a different number of channels.", nameof(replacement));

		// Same length: this buffer's own arrays are overwritten and this is returned, so the
		// caller's original is changed too.
		if (replacement.Frames == length)
		{
			for (var channel = 0; channel < ChannelCount; channel++)
				Array.Copy(replacement.Channels[channel], 0, Channels[channel], start, length);
			return this;
		}

		// Long arithmetic so a large replacement cannot overflow int before the Array.MaxLength
		// check.
		var frames = (long)Frames - length + replacement.Frames;
		if (frames > Array.MaxLength)
			throw new InvalidOperationException("The audio would be too long to hold in memory.");

		var channels = new float[ChannelCount][];
		for (var channel = 0; channel < ChannelCount; channel++)
		{
			var samples = Channels[channel];
			// The three copies are the head before start, the replacement, then the tail after
			// start + length shifted by the size difference; lengths sum to frames.
			var spliced = new float[frames];
			Array.Copy(samples, 0, spliced, 0, start);
			Array.Copy(replacement.Channels[channel], 0, spliced, start, replacement.Frames);
			Array.Copy(samples, start + length, spliced, start + replacement.Frames, Frames - start - length);
			channels[channel] = spliced;
		}
		return new AudioBuffer(channels, SampleRate);
	}

	/// <summary>The loudest sample in the range: how the waveform knows how tall a column should be.</summary>
	public float Peak(int start, int length)
	{
		CheckRange(start, length);

		// Starts at zero, so an empty range reports a peak of 0.
		var peak = 0f;
		foreach (var channel in Channels)
		{
			var samples = channel.AsSpan(start, length);
			for (var i = 0; i < samples.Length; i++)
			{
				var value = Math.Abs(samples[i]);
				if (value > peak) peak = value;
			}
		}
		return peak;
	}

	void CheckRange(int start, int length)
	{
		// The long sum stops start + length from wrapping past int.MaxValue and passing the check.
		if (start < 0 || length < 0 || (long)start + length > Frames)
			throw new ArgumentOutOfRangeException(nameof(start), $"Range {start}+{length} is outside 0..{Frames}.");
	}
}
