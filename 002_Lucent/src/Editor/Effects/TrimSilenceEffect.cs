using Lucent.Editor.Dsp;

namespace Lucent.Editor.Effects;

/// <summary>
/// Cuts silence off both ends of a track — or off every track at once. A single offline
/// pass; the boolean effect model makes that trivial.
/// </summary>
public sealed class TrimSilenceEffect(double thresholdDb = -60.0) : IAudioEffect
{
    public double ThresholdDb { get; } = thresholdDb;
    public string Description => "Trim silence";

    public AudioBuffer Process(AudioBuffer input, EffectContext context)
    {
        // Converts the dB threshold to linear amplitude: -60 dB gives 0.001, and a frame counts as
        // sound only if some channel exceeds it strictly.
        var level = (float)Math.Pow(10.0, ThresholdDb / 20.0);
        bool AboveFloor(int i) => input.Channels.Any(channel => Math.Abs(channel[i]) > level);

        var first = 0;
        while (first < input.Frames && !AboveFloor(first)) first++;
        var last = input.Frames;
        while (last > first && !AboveFloor(last - 1)) last--;

        var silent = last <= first;
        // A little breathing room, so the edit doesn't land mid-transient — 10 ms each end.
        var pad = input.SampleRate / 100;
        first = Math.Max(0, first - pad);
        last = Math.Min(input.Frames, last + pad);

        // A fully silent buffer comes back unchanged with a note.
        if (silent)
        {
            context.Note = "It's all silence, so nothing was trimmed.";
            return input;
        }

        // Returning the input itself when nothing would be cut avoids copying the buffer.
        return first == 0 && last == input.Frames ? input : input.Slice(first, last - first);
    }
}
