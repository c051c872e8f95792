namespace Lucent.Audio;

/// <summary>
/// Where a live input puts its audio.
/// </summary>
public interface ILiveInputSink
{
    /// <summary>
    /// The rate and channel count the sink works in. Write converts to them.
    /// </summary>
    int SampleRate { get; }
    int Channels { get; }

    /// <summary>
    /// inputChannels and inputRate describe the audio passed in; firstChannel picks the channel it
    /// starts from.
    /// </summary>
    void Write(ReadOnlySpan<float> audio, int frames, int inputChannels, int firstChannel,
        int inputRate);
}
