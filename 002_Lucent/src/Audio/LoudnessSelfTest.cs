using System.Globalization;

namespace Lucent.Audio;
/// <summary>
/// Checks the loudness meter against EBU R 128's test tones, logging each problem it finds.
/// </summary>
public static class LoudnessSelfTest
{
    /// <summary>
    /// A 1 kHz sine at -23 dBFS, the format's own reference tone, reads -23 LUFS at 44.1, 48 and
    /// 96 kHz; the gate, the loudness range, the true peak and the capture's feeding of the meter
    /// are checked too. Returns the number of problems, 0 when all's right.
    /// </summary>
    public static int Run(Action<string> log)
    {
        var culture = CultureInfo.InvariantCulture;
        // The invariant culture gives -23.00 and never -23,00 in the log, whatever the machine's
        // locale.
        string Show(double value) => value.ToString("0.00", culture);
        var problems = 0;
        void Check(bool good, string problem)
        {
            // The ::error:: prefix marks each line as an error for CI logs that pick out that
            // form.
            if (!good) { problems++; log("::error::" + problem); }
        }

        foreach (var rate in new[] { 44100, 48000, 96000 })
        {
            var meter = new LoudnessMeter(rate);
            // Twenty seconds of -23 dBFS, long enough for every window.
            Tone(meter, rate, 1000, -23, 20);
            var reading = meter.Read();
            Check(Math.Abs(reading.Momentary + 23) < 0.1 && Math.Abs(reading.ShortTerm + 23) < 0.1
                && Math.Abs(reading.Integrated + 23) < 0.1,
                $"A 1 kHz tone at -23 dBFS read {Show(reading.Momentary)} / {Show(reading.ShortTerm)} / " +
                $"{Show(reading.Integrated)} LUFS (momentary / short-term / integrated) at {rate} Hz instead of -23.");

            // The gate: quiet stretches at -36 around a louder one fall under the relative gate,
            // the silence after them under the absolute one.
            meter.Restart();
            // The 60 s at -23 set the relative gate near -33, which leaves the -36 stretches out;
            // the silence reads below -70 and never enters the histogram.
            Tone(meter, rate, 1000, -36, 10);
            Tone(meter, rate, 1000, -23, 60);
            Tone(meter, rate, 1000, -36, 10);
            Silence(meter, rate, 10);
            reading = meter.Read();
            Check(Math.Abs(reading.Integrated + 23) < 0.1,
                $"-36, -23 and -36 dBFS then silence read {Show(reading.Integrated)} LUFS integrated at {rate} Hz " +
                "instead of -23.");

            // EBU 3342: the span between the 10% and 95% windows kept within 20 LU of what they average.
            meter.Restart();
            // Twenty seconds at each level give two plateaus 10 LU apart, and the windows between
            // them fall in the middle, so 10% and 95% land on the plateaus.
            Tone(meter, rate, 1000, -20, 20);
            Tone(meter, rate, 1000, -30, 20);
            reading = meter.Read();
            Check(Math.Abs(reading.Range - 10) < 1,
                $"A 10 dB step read a range of {Show(reading.Range)} LU at {rate} Hz instead of 10.");
        }

        // A tone at a quarter of the rate, its samples all 3 dB below its crests, reads its true
        // peak within 0.4 dB.
        var peakMeter = new LoudnessMeter(48000);
        // At a quarter of the rate with a π/4 phase, every sample sits at ±sin(45°) of the crest,
        // 3 dB under the true peak the oversampling has to find.
        Tone(peakMeter, 48000, 12000, -6.02, 1, Math.PI / 4);
        var truePeak = peakMeter.Read().TruePeak;
        Check(Math.Abs(truePeak + 6.02) < 0.4,
            "A tone peaking between samples at -6.02 dBFS read " + Show(truePeak) + " dBTP instead.");

        // End to end: the capture feeds the meter only while something listens, and a new song
        // restarts it at the song's rate.
        var capture = new AudioCapture();
        capture.Reset(48000);
        var song = Enumerable.Range(0, 4800).Select(i => (float)(0.5 * Math.Sin(2 * Math.PI * 1000 * i / 48000.0))).ToArray();
        capture.Write(song, song, song);
        // No listener yet, so a negative-infinity peak shows the meter got none of these samples.
        Check(double.IsNegativeInfinity(capture.Loudness.Read().TruePeak),
            "The capture fed the loudness meter while nothing showed it.");
        capture.Loudness.Listen();
        // Five writes of 100 ms give the meter enough pieces for a momentary reading.
        for (var i = 0; i < 5; i++) capture.Write(song, song, song);
        Check(capture.Loudness.Read().Momentary > -10, "The capture didn't feed the loudness meter while the analyzer showed it.");
        capture.Reset(44100);
        Check(double.IsNegativeInfinity(capture.Loudness.Read().Momentary) && capture.Loudness.SampleRate == 44100,
            "The loudness meter didn't start again for a new song.");
        capture.Loudness.StopListening();

        if (problems == 0) log("The analyzer's loudness meter reads EBU R 128's test tones right.");
        return problems;
    }

    private static void Tone(LoudnessMeter meter, int rate, double hertz, double dbfs, double seconds, double phase = 0)
    {
        var peak = Math.Pow(10, dbfs / 20);
        // Each chunk is one 100 ms piece, so the tone's phase carries across chunks through the
        // running at.
        var chunk = new float[rate / 10];
        long at = 0;
        for (var i = 0; i < seconds * 10; i++)
        {
            for (var n = 0; n < chunk.Length; n++)
            {
                chunk[n] = (float)(peak * Math.Sin(2 * Math.PI * hertz * at / rate + phase));
                at++;
            }
            meter.Write(chunk, chunk);
        }
    }

    private static void Silence(LoudnessMeter meter, int rate, double seconds)
    {
        var chunk = new float[rate / 10];
        for (var i = 0; i < seconds * 10; i++) meter.Write(chunk, chunk);
    }
}
