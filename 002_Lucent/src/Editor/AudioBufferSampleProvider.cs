using NAudio.Wave;

namespace Lucent.Editor;

/// <summary>
/// Plays an <see cref="AudioBuffer"/> through NAudio, from its start to its end.
/// </summary>
public sealed class AudioBufferSampleProvider : ISampleProvider
{
	readonly AudioBuffer _audio;
	int _position;

	public AudioBufferSampleProvider(AudioBuffer audio)
	{
		_audio = audio;
		WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(audio.SampleRate, audio.ChannelCount);
	}

	public WaveFormat WaveFormat { get; }

	/// <summary>
	/// Copies as many whole frames as fit, and returns zero once the buffer has run out.
	/// </summary>
	public int Read(float[] buffer, int offset, int count)
	{
		var channels = _audio.ChannelCount;
		// count / channels drops any trailing partial frame, so channels never fall out of step
		// across calls; at the end this is 0.
		var frames = Math.Min(count / channels, _audio.Frames - _position);

		// Interleaved, which is what WaveFormat says and what WASAPI expects.
		for (var i = 0; i < frames; i++)
			for (var channel = 0; channel < channels; channel++)
				buffer[offset + i * channels + channel] = _audio.Channels[channel][_position + i];

		_position += frames;
		// Returns samples, not frames, as ISampleProvider expects.
		return frames * channels;
	}
}
