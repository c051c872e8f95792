namespace Lucent.Editor.Dsp;

/// <summary>
/// The editor's side of the R 128 meter: the integrated loudness of a whole buffer, measured by
/// the player's <see cref="Lucent.Audio.LoudnessMeter"/>, and the K-weighting filter that the
/// editor's own block meters run a channel through.
/// </summary>
public static class LoudnessMeter
{
    /// <summary>
    /// The gated integrated loudness in LUFS, or null when the audio is shorter than one 400 ms
    /// block or too quiet to pass the gates. A mono buffer is measured as one channel; of more
    /// than two, the first two are measured, as the player's meter reads a pair.
    /// </summary>
    public static double? IntegratedLoudness(AudioBuffer audio, Action<double>? progress = null)
    {
        var meter = new Lucent.Audio.LoudnessMeter(audio.SampleRate);
        var left = audio.Channels[0];
        var right = audio.ChannelCount > 1 ? audio.Channels[1] : null;
        // A second of audio at a time, so progress moves through a long buffer.
        var chunk = Math.Max(1, audio.SampleRate);
        var silence = right is null ? new float[chunk] : null;
        for (var start = 0; start < audio.Frames; start += chunk)
        {
            var length = Math.Min(chunk, audio.Frames - start);
            meter.Write(left.AsSpan(start, length),
                right is null ? silence.AsSpan(0, length) : right.AsSpan(start, length));
            progress?.Invoke((double)(start + length) / audio.Frames);
        }
        var integrated = meter.Read().Integrated;
        return double.IsNegativeInfinity(integrated) ? null : integrated;
    }

    /// <summary>
    /// BS.1770's K-weighting for one channel: the player's meter's high shelf near 1.7 kHz, then
    /// its high-pass near 38 Hz, put at the song's rate by the bilinear transform. Its state
    /// carries from one sample to the next.
    /// </summary>
    public sealed class KWeighting(int sampleRate)
    {
        private readonly (Lucent.Audio.LoudnessMeter.Biquad Shelf, Lucent.Audio.LoudnessMeter.Biquad HighPass) _filters =
            Lucent.Audio.LoudnessMeter.KWeights(sampleRate);
        private readonly double[] _state = new double[4];

        /// <summary>The weighted value of the next sample.</summary>
        public double Process(float sample) =>
            Lucent.Audio.LoudnessMeter.Weigh(sample, 0, _state, _filters.Shelf, _filters.HighPass);
    }
}
