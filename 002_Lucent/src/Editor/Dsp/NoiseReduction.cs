namespace Lucent.Editor.Dsp;

/// <summary>
/// A long-term average of the noise's spectrum, learned from a region the user marks as silence.
/// Only magnitudes are kept, since the reduction is a gain applied per bin.
/// </summary>
public sealed class NoiseProfile
{
    /// <summary>
    /// A 2048-point frame with a 512 hop gives 75% overlap. NoiseReducer uses the same values, so
    /// profile bins line up with its bins.
    /// </summary>
    public const int Size = 2048;
    public const int Hop = 512;

    NoiseProfile(double[][] magnitudes, int sampleRate)
    {
        Magnitudes = magnitudes;
        SampleRate = sampleRate;
    }

    /// <summary>
    /// One array of Size/2 + 1 average magnitudes per channel of the learned audio.
    /// </summary>
    public double[][] Magnitudes { get; }  // channel × bins
    public int SampleRate { get; }

    /// <summary>
    /// Average the spectrum over a span of audio. Mean rather than peak, so one stray event does
    /// not raise the whole floor.
    /// </summary>
    public static NoiseProfile? Learn(AudioBuffer audio, FrameRange range)
    {
        // A span shorter than two frames gives null rather than an unreliable estimate.
        if (range.Length < Size * 2) return null;

        int bins = Size / 2 + 1;
        var window = AudioAnalysis.Hann(Size);
        var fft = new Fft(Size);
        var re = new double[Size];
        var im = new double[Size];
        var magnitudes = new double[audio.ChannelCount][];

        for (int c = 0; c < audio.ChannelCount; c++)
        {
            var sum = new double[bins];
            int frames = 0;
            var channel = audio.Channels[c];
            // Only whole frames inside the range are used; the tail after the last hop is ignored.
            for (int start = range.Start; start + Size <= range.End; start += Hop)
            {
                for (int i = 0; i < Size; i++) { re[i] = channel[start + i] * window[i]; im[i] = 0; }
                fft.Transform(re, im, inverse: false);
                for (int i = 0; i < bins; i++)
                    sum[i] += Math.Sqrt(re[i] * re[i] + im[i] * im[i]);
                frames++;
            }
            // Dividing by at least 1 protects against zero frames, although the length check
            // already guarantees several.
            magnitudes[c] = sum.Select(s => s / Math.Max(1, frames)).ToArray();
        }

        return new NoiseProfile(magnitudes, audio.SampleRate);
    }
}

/// <summary>
/// Spectral gating against a learned noise profile. Each bin is compared with the profile; bins that
/// rise clearly above it keep unity gain and the rest are attenuated to the floor. The gain curve is
/// smoothed across neighbouring bins and its fall is limited by a release, so the output does not
/// flutter, which is what "musical noise" sounds like when it is missing.
/// </summary>
public static class NoiseReducer
{
    public static AudioBuffer Process(AudioBuffer input, NoiseProfile profile,
        double reductionDb, double sensitivityDb, Action<double>? progress = null,
        CancellationToken cancellation = default)
    {
        int channels = input.ChannelCount;
        // For example, a reduction of 20 dB gives a floor gain of 0.1, whatever sign is passed.
        double floor = Math.Pow(10, -Math.Abs(reductionDb) / 20.0);

        // How far above the noise profile a bin must rise to count as signal rather than noise.
        double threshold = Math.Pow(10, sensitivityDb / 20.0);

        // Per-frame release, so a gain falls from unity to the floor over 60 ms rather than at once.
        double release = Math.Pow(floor, NoiseProfile.Hop / (0.06 * input.SampleRate));

        var window = AudioAnalysis.Hann(NoiseProfile.Size);
        // Channels beyond the profile's count reuse its last channel, for example a mono profile
        // applied to stereo.
        var noise = Enumerable.Range(0, channels).Select(c => profile.Magnitudes[Math.Min(c, profile.Magnitudes.Length - 1)]).ToArray();

        // A full frame of zeros on each side, so the first and last samples receive full
        // overlap-add weight.
        int padded = input.Frames + NoiseProfile.Size * 2;
        int frameCount = (padded - NoiseProfile.Size) / NoiseProfile.Hop + 1;
        var outs = Enumerable.Range(0, channels).Select(_ => new float[padded]).ToArray();
        var norm = new float[padded];
        var fft = new Fft(NoiseProfile.Size);
        var reFrame = Enumerable.Range(0, channels).Select(_ => new double[NoiseProfile.Size]).ToArray();
        var imFrame = Enumerable.Range(0, channels).Select(_ => new double[NoiseProfile.Size]).ToArray();
        int bins = NoiseProfile.Size / 2 + 1;
        var envelope = new double[bins];
        var smoothed = new double[bins];
        var gains = new double[bins];
        // Starts at unity, so the release leaves the start of the audio unattenuated rather than
        // gated at once.
        var previous = Enumerable.Repeat(1.0, bins).ToArray();

        for (int frame = 0; frame < frameCount; frame++)
        {
            if (frame % 64 == 0)
            {
                cancellation.ThrowIfCancellationRequested();
                progress?.Invoke((double)frame / frameCount);
            }

            int center = frame * NoiseProfile.Hop;
            for (int c = 0; c < channels; c++)
            {
                var channel = input.Channels[c];
                for (int i = 0; i < NoiseProfile.Size; i++)
                {
                    // The frame at offset center covers input samples from center - Size; reads
                    // outside the input are zero.
                    int src = center + i - NoiseProfile.Size;
                    reFrame[c][i] = src >= 0 && src < channel.Length ? channel[src] * window[i] : 0;
                    imFrame[c][i] = 0;
                }
                fft.Transform(reFrame[c], imFrame[c], inverse: false);
            }

            // Detect on the loudest channel so a noise surviving in one lane does not go unreduced
            // simply because it vanished from another.
            for (int i = 0; i < bins; i++)
            {
                double worst = 0;
                for (int c = 0; c < channels; c++)
                {
                    double magnitude = Math.Sqrt(reFrame[c][i] * reFrame[c][i] + imFrame[c][i] * imFrame[c][i]);
                    // A ratio of at least 1 means the bin reaches the threshold above its noise
                    // level; the small constant avoids dividing by zero where the profile is
                    // silent.
                    worst = Math.Max(worst, magnitude / (noise[c][i] * threshold + 1e-12));
                }
                envelope[i] = worst;
            }

            // What survives the threshold is then locally coherent: an isolated spike next to empty
            // bins is kept at the floor rather than trusted, since real signal bins travel together.
            for (int i = 0; i < bins; i++)
            {
                int lo = Math.Max(0, i - 1), hi = Math.Min(bins - 1, i + 1);
                double total = 0;
                for (int j = lo; j <= hi; j++) total += envelope[j];
                // A bin opens fully only when the mean ratio across it and its two neighbours
                // reaches the threshold; otherwise it drops to the floor.
                gains[i] = total / (hi - lo + 1) >= 1.0 ? 1.0 : floor;
            }

            // A short smoothing window across neighbouring bins softens the gain curve without the
            // dulling that a wide one would cause.
            for (int i = 0; i < bins; i++)
            {
                int lo = Math.Max(0, i - 3), hi = Math.Min(bins - 1, i + 3);
                double sum = 0;
                int count = 0;
                for (int j = lo; j <= hi; j++) { sum += gains[j]; count++; }
                double spatial = sum / count;
                // Gain rises at once but falls no faster than the release allows, and it is never
                // below the floor.
                smoothed[i] = Math.Max(Math.Max(spatial, floor), previous[i] * release);
                previous[i] = smoothed[i];
            }

            // Zero-phase spectral gating: multiply the spectrum by a real gain curve, so every bin's
            // phase is left exactly as recorded and only its magnitude is scaled.
            for (int c = 0; c < channels; c++)
            {
                for (int i = 0; i < bins; i++)
                {
                    double g = smoothed[i];
                    reFrame[c][i] *= g;
                    imFrame[c][i] *= g;
                    // Mirror bins get the same gain so the spectrum stays conjugate-symmetric and
                    // the inverse stays real.
                    if (i > 0 && i < bins - 1)
                    {
                        int mirror = NoiseProfile.Size - i;
                        reFrame[c][mirror] *= g;
                        imFrame[c][mirror] *= g;
                    }
                }
                fft.Transform(reFrame[c], imFrame[c], inverse: true);

                var output = outs[c];
                for (int i = 0; i < NoiseProfile.Size; i++)
                    output[center + i] += (float)(reFrame[c][i] / NoiseProfile.Size * window[i]);
            }

            for (int i = 0; i < NoiseProfile.Size; i++)
                norm[center + i] += (float)(window[i] * window[i]);
        }

        var planes = new float[channels][];
        for (int c = 0; c < channels; c++)
        {
            var destination = new float[input.Frames];
            for (int i = 0; i < input.Frames; i++)
                destination[i] = outs[c][i + NoiseProfile.Size] / Math.Max(norm[i + NoiseProfile.Size], 0.001f);
            planes[c] = destination;
        }

        progress?.Invoke(1.0);
        return new AudioBuffer(planes, input.SampleRate);
    }
}
