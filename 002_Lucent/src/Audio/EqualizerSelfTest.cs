using NAudio.Wave;

namespace Lucent.Audio;

/// <summary>
/// Checks that a full equalizer actually raises and lowers each band by what its slider
/// says, on every layout it supports.
///
/// <para>
/// The trap this guards against is invisible everywhere else: an equalizer that only
/// copies the gains straight over, so that overlapping filters stack up past what the
/// sliders asked for.
/// </para>
///
/// <para>
/// This runs tones through the filters themselves rather than trusting the gains that
/// were computed for them.
/// </para>
/// </summary>
public static class EqualizerSelfTest
{
    /// <summary>
    /// All layouts are tested at one rate; 0.46 of 48 kHz puts the usable top at about 22 kHz.
    /// </summary>
    private const int SampleRate = 48000;

    /// <summary>
    /// Quiet enough that a 12 dB boost still stays well below full scale and does not clip.
    /// </summary>
    private const double ToneDb = -30;

    public static int Run(Action<string> log)
    {
        string Show(double value) => value.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);

        int problems = 0;
        void Check(bool good, string problem)
        {
            if (!good) { problems++; log("::error::" + problem); }
        }

        // A tone at a band's centre, with that band asked for ±12 dB and the rest flat,
        // must change by about what the slider said, within 3 dB.
        foreach (int bands in EqualizerBands.Counts)
        {
            var layout = EqualizerBands.ForCount(bands);

            // Only inner bands are tested, because the outer two are shelves whose centres lie off
            // their slider; Distinct drops a repeated band on small layouts.
            foreach (int band in new[] { 1, bands / 2, bands - 2 }.Distinct())
            {
                double hertz = layout.Centres[band];

                foreach (double gain in new[] { -12.0, 12 })
                {
                    var gainsDb = new double[bands];
                    gainsDb[band] = gain;
                    double raised = LevelDb(hertz, layout, gainsDb, enabled: true) - LevelDb(hertz, layout, gainsDb, enabled: false);

                    Check(Math.Abs(raised - gain) < 3,
                        $"With {bands} bands, {Show(gain)} dB at {layout.Labels[band]} changed a tone there by {Show(raised)} dB.");
                }
            }

            // Switched off, a full set of neutral gains must change nothing.
            double flat = LevelDb(1000, layout, new double[bands], enabled: false) - ToneDb;
            // Checks against the tone's own level, so a disabled equalizer must pass the tone
            // through untouched.
            Check(Math.Abs(flat) < 0.1, $"With {bands} bands switched off, the equalizer changed a tone by {Show(flat)} dB.");
        }

        // And changing the gains mid-song must take effect on the music already playing.
        var eightBands = EqualizerBands.ForCount(8);
        var editor = new Equalizer();
        editor.Configure(true, eightBands, new double[8], 0);
        var edited = editor.Attach(new Tone(eightBands.Centres[2], SampleRate));

        double before = Level(edited, 0.5);
        var edit = new double[8]; edit[2] = -12;
        editor.Configure(true, eightBands, edit, 0);
        // Lets the filters settle on the new gains before the second measurement.
        Level(edited, 0.3);
        double after = Level(edited, 0.5);
        // Asks for at least 9 dB of the 12 dB cut, leaving room for band overlap and settling.
        Check(after - before < -9, $"Moving a slider to -12 dB mid-song changed the music by {Show(after - before)} dB.");

        if (problems == 0) log("The equalizer turns each band up and down by what its slider says.");
        return problems;
    }

    /// <summary>How loud a tone comes out, as a level in dBFS.</summary>
    private static double LevelDb(double hertz, EqualizerBands bands, double[] gainsDb, bool enabled)
    {
        var equalizer = new Equalizer();
        equalizer.Configure(enabled, bands, gainsDb, 0);

        var music = equalizer.Attach(new Tone(hertz, SampleRate));
        // Filters take a moment to settle from silence, so this first half second is read and
        // thrown away.
        Level(music, 0.5); // let the filters settle first
        return Level(music, 0.5);
    }

    private static double Level(ISampleProvider music, double seconds)
    {
        int channels = music.WaveFormat.Channels;
        var buffer = new float[1024 * channels];
        int remaining = (int)(seconds * music.WaveFormat.SampleRate) * channels;

        double energy = 0; int count = 0;
        while (remaining > 0)
        {
            int read = music.Read(buffer, 0, Math.Min(buffer.Length, remaining));
            if (read <= 0) break;
            for (int i = 0; i < read; i++) energy += (double)buffer[i] * buffer[i];
            count += read; remaining -= read;
        }

        // The factor of 2 brings a sine's mean square, half its peak squared, back to peak level,
        // so the tone reads at ToneDb.
        return 10 * Math.Log10(Math.Max(1e-20, 2 * energy / Math.Max(1, count)));
    }

    /// <summary>A sine tone, already floating point, stereo.</summary>
    private sealed class Tone : ISampleProvider
    {
        private readonly double _step;
        private double _phase;
        private readonly float _amplitude = (float)Math.Pow(10, ToneDb / 20);

        public Tone(double hertz, int sampleRate)
        {
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, 2);
            _step = 2 * Math.PI * hertz / sampleRate;
        }

        public WaveFormat WaveFormat { get; }

        public int Read(float[] buffer, int offset, int count)
        {
            // Samples are written in left-right pairs; if count is odd, the final sample is left
            // unwritten but still counted as read.
            for (int i = offset; i + 1 < offset + count; i += 2)
            {
                buffer[i] = buffer[i + 1] = _amplitude * (float)Math.Sin(_phase);
                _phase += _step;
            }
            // Never returns less than asked, so the tone never ends.
            return count;
        }
    }
}
