using Lucent.Editor.Dsp;

namespace Lucent.Editor;

/// <summary>
/// A stretch of audio with the samples either side of it, so that whatever is decided near
/// its start or end has material around it to scan.
/// </summary>
/// <param name="Audio">The stretch itself.</param>
/// <param name="Before">Up to 50 ms before it, at the start of the clip.</param>
/// <param name="After">Up to 50 ms after it, at the end.</param>
public sealed record ClipAudio(AudioBuffer Audio, AudioBuffer Before, AudioBuffer After)
{
	/// <summary>How much context either side: more than enough for a seam's search window and its measurements.</summary>
	public static int ContextFrames(int sampleRate) => sampleRate / 20;

	public int Frames => Audio.Frames;

	public static ClipAudio From(AudioBuffer audio, FrameRange range)
	{
		// One twentieth of a second: 2205 frames at 44100 Hz.
		var context = ContextFrames(audio.SampleRate);
		return new ClipAudio(
			audio.Slice(range.Start, range.Length),
			Padded(audio, range.Start - context, context),
			Padded(audio, range.End, context));
	}

	/// <summary>
	/// A clip with nothing around it: silence on either side.
	/// </summary>
	public static ClipAudio Bare(AudioBuffer audio)
	{
		var context = ContextFrames(audio.SampleRate);
		// One silent buffer serves as both Before and After; it is shared, not copied.
		var nothing = AudioBuffer.Silent(audio.ChannelCount, context, audio.SampleRate);
		return new ClipAudio(audio, nothing, nothing);
	}

	/// <summary>
	/// The copy of this clip a seam will fit against, in the channel count and sample rate the
	/// song is decided at - so the conversion is paid once per selection change rather than once
	/// per beat-hunting nudge.
	/// </summary>
	public ClipAudio ConvertTo(int channels, int sampleRate, CancellationToken cancellation = default)
	{
		// A clip that already is at that channel count and rate is returned as it is; and
		// resampling is by ratio so the parts keep their relationship to the range.
		AudioBuffer Convert(AudioBuffer part, int frames)
		{
			var remixed = Remix(part, channels);
			if (remixed.SampleRate == sampleRate)
				return remixed;
			// Before and After are forced to exactly context frames at the new rate; the main
			// audio, passed -1, keeps whatever length the ratio gives.
			return Resampler.Resample(remixed, remixed.SampleRate / (double)sampleRate, sampleRate, frames < 0 ? null : frames, null, cancellation);
		}

		// Returns the same instance when nothing changes, so callers may share it.
		if (Audio.ChannelCount == channels && Audio.SampleRate == sampleRate)
			return this;
		var context = ContextFrames(sampleRate);
		return new ClipAudio(Convert(Audio, -1), Convert(Before, context), Convert(After, context));
	}

	/// <summary>Averages the clip's channels and gives that mix to each of the requested channels.</summary>
	static AudioBuffer Remix(AudioBuffer audio, int channels)
	{
		if (audio.ChannelCount == channels)
			return audio;

		var frames = audio.Frames;
		var mix = new float[frames];

		// Channel-major: each channel's contribution to the mix adds across, cache-friendly.
		foreach (var channel in audio.Channels)
			for (var i = 0; i < frames; i++)
				mix[i] += channel[i] / audio.ChannelCount;

		var mixed = new float[channels][];
		for (var i = 0; i < channels; i++)
			mixed[i] = i == 0 ? mix : (float[])mix.Clone();
		return new AudioBuffer(mixed, audio.SampleRate);
	}

	static AudioBuffer Padded(AudioBuffer audio, int start, int length)
	{
		var channels = new float[audio.ChannelCount][];
		var from = Math.Max(0, start);
		var to = Math.Min(audio.Frames, start + length);
		for (var channel = 0; channel < audio.ChannelCount; channel++)
		{
			channels[channel] = new float[length];
			if (to > from)
				Array.Copy(audio.Channels[channel], from, channels[channel], from - start, to - from);
		}
		return new AudioBuffer(channels, audio.SampleRate);
	}
}
