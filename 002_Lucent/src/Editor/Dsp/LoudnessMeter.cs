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
    /// BS.1770's K-weighting for one channel: the high shelf near 1.7 kHz, then the high-pass
    /// near 38 Hz, put at the song's rate by the bilinear transform. Its state carries from one
    /// sample to the next.
    /// </summary>
    public sealed class KWeighting
    {
        private readonly double _b0, _b1, _b2, _a1, _a2;
        private readonly double _c0, _c1, _c2, _d1, _d2;
        private double _s1, _s2, _t1, _t2;

        public KWeighting(int sampleRate)
        {
            double k = Math.Tan(Math.PI * 1681.974450955533 / sampleRate), q = 0.7071752369554196;
            var gain = Math.Pow(10, 3.999843853973347 / 20);
            var root = Math.Pow(gain, 0.4996667741545416);
            var det = 1 + k / q + k * k;
            _b0 = (gain + root * k / q + k * k) / det;
            _b1 = 2 * (k * k - gain) / det;
            _b2 = (gain - root * k / q + k * k) / det;
            _a1 = 2 * (k * k - 1) / det;
            _a2 = (1 - k / q + k * k) / det;

            k = Math.Tan(Math.PI * 38.13547087602444 / sampleRate);
            q = 0.5003270373238773;
            det = 1 + k / q + k * k;
            _c0 = 1; _c1 = -2; _c2 = 1;
            _d1 = 2 * (k * k - 1) / det;
            _d2 = (1 - k / q + k * k) / det;
        }

        /// <summary>The weighted value of the next sample.</summary>
        public double Process(float sample)
        {
            double x = sample;
            var shelf = _b0 * x + _s1;
            _s1 = _b1 * x - _a1 * shelf + _s2;
            _s2 = _b2 * x - _a2 * shelf;
            var pass = _c0 * shelf + _t1;
            _t1 = _c1 * shelf - _d1 * pass + _t2;
            _t2 = _c2 * shelf - _d2 * pass;
            return pass;
        }
    }
}
