using Lucent.Audio;

namespace Lucent.Mac;

/// <summary>
/// A looping four-bar demo track synthesized straight into the audio capture, so the Analyzer can
/// be exercised without an internet stream or a local music library: 120 BPM, a pitch-swept kick,
/// a noise snare on the off-beats, hi-hats, a harmonic bassline, a detuned stereo pad over each
/// bar's chord, and a short looping lead melody.
/// </summary>
internal static class AnalyzerSampleMusic
{
    private const int SampleRate = 44100;
    private const double Tempo = 120.0;

    /// <summary>Feeds seconds of sample music to the supplied capture in 1/60 s frames, calling
    /// frame after each one, so the resulting analyzer state is deterministic regardless of how
    /// long this method takes on a busy machine.</summary>
    public static void Play(AudioCapture capture, double seconds, Action<double> frame)
    {
        const double frameSeconds = 1.0 / 60.0;
        // This is (int)(44100 / 60) = 735 samples per frame, with no remainder, so no audio is
        // lost between frames.
        int frameSize = (int)(SampleRate * frameSeconds);
        // The capture is reset before every run, and the random source is given a fixed seed.
        // Together these make each preview start from the same state.
        capture.Reset(SampleRate);
        var random = new Random(7);
        var mono = new float[frameSize];
        var left = new float[frameSize];
        var right = new float[frameSize];
        // Integer, exactly-additive sample counter: a double would drift and make repeated
        // previews differ slightly.
        long sample = 0;
        for (double elapsed = 0; elapsed < seconds; elapsed += frameSeconds)
        {
            for (int i = 0; i < frameSize; i++)
            {
                var (a, b) = Sample(sample / (double)SampleRate, random);
                left[i] = a;
                right[i] = b;
                // The mono feed is the average of the two channels. Each channel is already
                // clamped to ±1, so the average stays within ±1 too.
                mono[i] = (a + b) / 2;
                sample++;
            }
            capture.Write(mono, left, right);
            frame(frameSeconds);
        }
    }

    // Bar i (two-second window, 120 BPM): root frequency + the chord's tones.
    private static readonly (double Root, double[] Chord)[] Bars =
    [
        (55.00, [220.00, 261.63, 329.63]), // A1 under Am
        (43.65, [174.61, 220.00, 261.63]), // F1 under F
        (65.41, [196.00, 261.63, 329.63]), // C2 under C
        (49.00, [196.00, 246.94, 293.66]), // G1 under G
    ];

    /// <summary>
    /// This holds the previous noise value for the hi-hat difference filter. It is static, so it
    /// carries over from one Play call to the next.
    /// </summary>
    private static double _lastNoise;

    // An eight-note lead melody, one note per eighth note (0.25 s).
    private static readonly double[] Lead = [659.25, 587.33, 523.25, 587.33, 659.25, 783.99, 880.00, 783.99];

    private static (float Left, float Right) Sample(double t, Random random)
    {
        // At 120 BPM one beat is 0.5 s. The value of frac therefore runs from 0 to 0.5, and four
        // beats make a two-second bar.
        const double half = 60.0 / Tempo;        // one beat
        double step = t / half;
        double frac = (step - Math.Floor(step)) * half;      // position within the beat
        int eighth = (int)Math.Floor(step);
        // The bar changes every 4 steps and cycles through the four chords, so the whole loop
        // lasts 8 s.
        var bar = Bars[(eighth / 4) % Bars.Length];
        int offbeat = eighth % 2;

        // Kick: an exponential pitch sweep from 135 Hz down to 45 Hz with a fast decay.
        double kickFreq = 45.0 + 90.0 * Math.Exp(-frac * 30);
        double kickAmp = Math.Exp(-frac * 7);
        double kickSample = Math.Sin(2 * Math.PI * kickFreq * frac) * kickAmp * 0.55;

        // Snare: noise plus a 190 Hz body, only on the off-beats.
        double snare = 0;
        if (offbeat == 1)
            snare = ((random.NextDouble() * 2 - 1) * 0.28 + Math.Sin(2 * Math.PI * 190 * frac) * 0.15) * Math.Exp(-frac * 16);

        // Hi-hat: high-passed noise on every eighth note, with the decay restarting each eighth
        // (frac % (half/2)) so it never rings into the next hit.
        double groupFrac = frac % (half / 2);
        double noise = random.NextDouble() * 2 - 1;
        // Subtracting the previous noise value cuts the low frequencies, which gives the noise a
        // hi-hat brightness.
        double hat = (noise - _lastNoise) * 0.09 * Math.Exp(-groupFrac * 45);
        _lastNoise = noise;

        // Bassline: six saw harmonics on the bar's root, an octave higher in the second half of
        // each beat.
        double bassFreq = frac < half / 2 ? bar.Root : bar.Root * 2;
        double bass = 0;
        for (int h = 1; h <= 6; h++) bass += Math.Sin(2 * Math.PI * bassFreq * h * t) / h;
        // The decay restarts every 0.25 s, and the level never falls below 60 %, so the bass keeps
        // sustaining.
        bass *= 0.16 * (0.6 + 0.4 * Math.Exp(-(frac % (half / 2)) * 6));

        // Pad: four harmonics of each chord tone, detuned differently per channel (and phase-offset
        // on the right) so it spreads across the stereo field.
        double padLeft = 0;
        double padRight = 0;
        foreach (double f in bar.Chord)
            for (int d = 1; d <= 4; d++)
            {
                double amp = 0.03 / d;
                padLeft += Math.Sin(2 * Math.PI * f * d * 0.997 * t) * amp;
                // Scaling the two channels by 0.997 and 1.003 makes them beat against each other.
                // For 220 Hz this is 218.3 Hz against 220.7 Hz.
                padRight += Math.Sin(2 * Math.PI * f * d * 1.003 * t + 1.1) * amp;
            }

        // Lead melody: one tone per eighth note from the looping line, with harmonics falling off
        // as 1/h², low enough in level that the bass and pad stay the dominant parts.
        int melodyIndex = (int)Math.Floor(t / (half / 2));
        // Notes change every 0.25 s, so the eight-note line repeats every 2 s.
        double leadFreq = Lead[melodyIndex % Lead.Length];
        double lead = 0;
        for (int h = 1; h <= 5; h++) lead += Math.Sin(2 * Math.PI * leadFreq * h * t) / (h * h);
        lead *= 0.09 * Math.Exp(-groupFrac * 5);

        double mono = kickSample + snare + bass;
        double left = mono + padLeft + lead * 1.2 + hat * 0.7;
        double right = mono + padRight + lead * 0.8 + hat * 1.3;
        // The layers can add up to more than ±1, so each channel is clamped to keep the float
        // samples within full scale.
        return ((float)Math.Clamp(left, -1, 1), (float)Math.Clamp(right, -1, 1));
    }
}
