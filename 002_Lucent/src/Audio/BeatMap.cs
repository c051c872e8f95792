using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Lucent.Editor.Dsp;
using NAudio.Wave;

namespace Lucent.Audio
{
    /// <summary>
    /// The playing track's musical structure: where the beat falls (the steadiest spacing in the
    /// 60-200 BPM range, walked through the track), which of every four beats starts the bar
    /// (whichever carries the most low-end weight, unless the bar-level changes clearly say
    /// otherwise), where sixteen-beat phrases start, which parts of the song are louder or quieter,
    /// and where a drop lands.
    /// Built once per track when playback starts, off a background thread, and read many
    /// times a second after. Every reading is in seconds on the track's own clock.
    /// </summary>
    public sealed class BeatMap
    {
        private BeatMap(double tempo, double[] beats, double[] downbeats, double[] phraseStarts, SongSection[] sections, SongDrop[] drops)
        {
            Tempo = tempo;
            Beats = beats;
            Downbeats = downbeats;
            PhraseStarts = phraseStarts;
            Sections = sections;
            Drops = drops;
        }

        public double Tempo { get; }

        /// <summary>The track's own time (seconds) of every beat, in order.</summary>
        public IReadOnlyList<double> Beats { get; }

        /// <summary>
        /// The downbeats that start a sixteen-beat phrase: every fourth downbeat. Empty on a track
        /// with fewer than sixteen downbeats.
        /// </summary>
        public IReadOnlyList<double> PhraseStarts { get; }

        public IReadOnlyList<double> Downbeats { get; }

        /// <summary>
        /// The nearest good place to land after <paramref name="earliest"/> (seconds): the
        /// first phrase start within the hold the caller will wait for, or, if there is none
        /// that close, the first downbeat at all.
        /// </summary>
        public double? LandingAfter(double earliest, double preferPhraseWithin)
        {
            double? phrase = FirstAtOrAfter(PhraseStarts, earliest);
            if (phrase is double p && p - earliest <= preferPhraseWithin) return p;
            return FirstAtOrAfter(Downbeats, earliest);
        }

        private static double? FirstAtOrAfter(IReadOnlyList<double> times, double earliest)
        {
            foreach (double time in times)
                if (time >= earliest) return time;
            return null;
        }

        /// <summary>
        /// Learn the track. Null on a track that won't decode, one too long to be worth
        /// analysing, or one whose tempo can't be pinned down (ambient, rubato, no audible
        /// beat) - the caller falls back to a neutral read, never to a guess. Run off the
        /// audio thread.
        /// </summary>
        /// <remarks>
        /// Everything is read at a hundred frames a second. The full-band envelope is the song
        /// the ear hears; the low-end one is the kick and the bass.
        /// </remarks>
        public static BeatMap Analyze(string path, CancellationToken cancel)
        {
            float[] full, low;
            // Cancellation is passed on so the caller can tell it apart from a file that would not
            // decode, which reads as null.
            try { (full, low) = MeasureEnergy(path, cancel); }
            catch (OperationCanceledException) { throw; }
            catch (Exception) { return null; }

            return FromEnergy(full, low, cancel);
        }

        /// <summary>
        /// Fit an already-measured pair of envelopes.
        /// </summary>
        internal static BeatMap FromEnergy(float[] full, float[] low, CancellationToken cancel)
        {
            var fit = FindBeats(full, low, cancel);
            if (fit is null) return null;
            var (beats, bar, period) = fit.Value;

            // Where a steady grid fits the track, it replaces the walked beats.
            if (BeatGrid.FitSteady(full, low, beats, period) is (double start, double fitPeriod, int count, int fitBar))
            {
                // Grid frames are rounded to whole frames and any that would fall past the end of
                // the envelope are dropped, so every beat indexes a real frame.
                beats = Enumerable.Range(0, count).Select(i => (int)Math.Round(start + i * fitPeriod))
                                 .Where(f => f < full.Length).ToList();
                bar = fitBar;
                period = fitPeriod;
            }
            // Where loudness and bass clearly change on one beat of four, that beat starts the bar.
            bar = ChangesOnTheOne(full, low, beats) ?? bar;
            // Downbeats are every fourth beat counted from the chosen phase, so bar must be 0-3.
            var downbeats = beats.Where((_, i) => i % 4 == bar).ToList();
            double Seconds(int frame) => frame / (double)FramesPerSecond;

            // A sixteen-beat phrase starts on every fourth downbeat.
            var phrases = new List<int>();
            if (downbeats.Count >= 16)
            {
                double[] barLoudness = new double[downbeats.Count - 1];
                // Each entry is the mean log loudness from one downbeat to the next; the 1e-6
                // keeps silent frames finite.
                for (int i = 0; i < barLoudness.Length; i++) barLoudness[i] = Average(Enumerable.Range(downbeats[i], downbeats[i + 1] - downbeats[i]).Select(f => Math.Log(1e-6 + full[f])));
                // Of the four ways the bars could be grouped, keep the one at whose boundaries the
                // average loudness of four bars differs most from that of the four before.
                int phase = Enumerable.Range(0, 4).Select(offset => (offset, Average(Enumerable.Range(4, barLoudness.Length - 8).Where(i => i % 4 == offset).Select(at => Math.Abs(barLoudness[at..(at + 4)].Average() - barLoudness[(at - 4)..at].Average()))))).MaxBy(choice => choice.Item2).Item1;
                phrases = downbeats.Where((_, i) => i % 4 == phase).ToList();
            }

            var (sections, drops) = FindSections(full, low, beats, downbeats);

            // Tempo in BPM from the period in frames: 50 frames gives 60 * 100 / 50 = 120 BPM.
            return new BeatMap(60.0 * FramesPerSecond / period, beats.Select(Seconds).ToArray(), downbeats.Select(Seconds).ToArray(), phrases.Select(Seconds).ToArray(), sections, drops);
        }

        /// <summary>
        /// The beats in frames, which of every four starts the bar, and the beat period in frames.
        /// Null on a track under ten seconds, one without a clear tempo, or one with fewer than
        /// sixteen beats. When the half-beats carry much of the kick the grid is doubled (as long
        /// as that stays within 200 BPM); when they carry clearly more, the grid moves onto them.
        /// </summary>
        internal static (List<int> beats, int bar, double period)? FindBeats(float[] full, float[] low, CancellationToken cancel)
        {
            // A thousand frames is ten seconds at a hundred frames a second; anything shorter
            // gives too few onsets to trust a tempo.
            if (full.Length < 1000) return null;
            double[] onsets = Onsets(full);
            double[] kicks = Onsets(low);
            double? found = FindBeatPeriod(onsets);
            if (found is null) return null;
            cancel.ThrowIfCancellationRequested();

            List<int> beats = TrackBeats(onsets, found.Value);
            if (beats.Count < 16) return null;

            var halves = beats.Zip(beats.Skip(1), (a, b) => (a + b) / 2).ToList();
            double onBeat = Average(beats.Select(beat => Peak(kicks, beat)));
            double offBeat = Average(halves.Select(beat => Peak(kicks, beat)));
            double period = found.Value;
            // Doubling is tried first and only while the halved period stays at or under 200 BPM;
            // at a period of 40 frames (150 BPM) the halved 20 frames would be 300 BPM, so the
            // grid moves onto the halves only if they carry over 1.2 times the kick.
            if (offBeat > 0.5 * onBeat && 60.0 * FramesPerSecond / (period / 2) <= 200)
            {
                // Interleaves each beat with the half-beat after it; the last beat has no half
                // after it, so it is appended on its own. Sixteen beats become thirty-one.
                beats = beats.Zip(halves, (beat, half) => new[] { beat, half }).SelectMany(pair => pair).Append(beats[^1]).ToList();
                period /= 2;
            }
            else if (offBeat > 1.2 * onBeat)
            {
                // The half-beats become the beats but the period is unchanged, since they are
                // spaced the same as the beats they sit between.
                beats = halves;
            }

            // The bar starts on whichever of the four phases carries the most kick.
            int bar = Enumerable.Range(0, 4).Select(offset => (offset, Average(beats.Where((_, i) => i % 4 == offset).Select(beat => Peak(kicks, beat))))).MaxBy(choice => choice.Item2).Item1;
            return (beats, bar, period);
        }

        /// <summary>
        /// Turn already decoded channels into 100 Hz mean energy over the full band and over the
        /// low end, along with the hop in samples per frame.
        /// </summary>
        internal static (float[] full, float[] low, int hop) MeasureEnergy(float[][] channels, int rate)
        {
            // At 44100 Hz this is 441 samples per frame; the Max keeps a hop of at least one at
            // absurdly low rates.
            int hop = Math.Max(1, rate / FramesPerSecond);
            // 120 Hz corner: low enough that only the kick and the bass stay in it.
            float k = (float)(1 - Math.Exp(-2 * Math.PI * 120.0 / rate));
            // Samples past the last whole hop are dropped, so the envelope can end up to one hop
            // short.
            int frames = channels[0].Length / hop;
            var full = new float[frames];
            var low = new float[frames];
            float s = 0, r = 0;
            for (int i = 0; i < frames; i++)
            {
                float sum = 0, bassSum = 0;
                for (int j = i * hop; j < (i + 1) * hop; j++)
                {
                    // Mono summing is right twice over here: a drum hit is panned nowhere
                    // particular, and the song's own left/right is not a beat.
                    float v = 0;
                    foreach (var chan in channels) v += chan[j];
                    v /= channels.Length;
                    // s and r carry over from frame to frame so the filter has no restart clicks
                    // at frame edges.
                    s += k * (v - s);
                    r += k * (s - r);
                    sum += v * v;
                    bassSum += r * r;
                }
                full[i] = sum / hop;
                low[i] = bassSum / hop;
            }
            return (full, low, hop);
        }

        private static (float[] full, float[] low) MeasureEnergy(string path, CancellationToken cancel)
        {
            using WaveStream file = AudioReaderFactory.Open(path);
            // Over thirty minutes returns empty envelopes, which FindBeats turns into null through
            // its length check.
            if (file.TotalTime > TimeSpan.FromMinutes(30)) return (Array.Empty<float>(), Array.Empty<float>());

            ISampleProvider provider = file.ToSampleProvider();
            int rate = provider.WaveFormat.SampleRate;
            int channels = provider.WaveFormat.Channels;
            int hop = Math.Max(1, rate / FramesPerSecond);
            float k = (float)(1 - Math.Exp(-2 * Math.PI * 120.0 / rate));
            var full = new List<float>();
            var low = new List<float>();
            // A quarter-second of interleaved samples per read.
            float[] buffer = new float[rate / 4 * channels];

            float s = 0, r = 0, sum = 0, bassSum = 0;
            int inHop = 0;
            int read;
            while ((read = provider.Read(buffer, 0, buffer.Length)) > 0)
            {
                cancel.ThrowIfCancellationRequested();
                // Only whole sample frames are taken; a trailing partial frame in a read is
                // skipped.
                for (int i = 0; i + channels <= read; i += channels)
                {
                    float v = 0;
                    for (int ch = 0; ch < channels; ch++) v += buffer[i + ch];
                    v /= channels;
                    s += k * (v - s);
                    r += k * (s - r);
                    sum += v * v;
                    bassSum += r * r;
                    // Unlike the in-memory version, this keeps hop state across reads, so frames
                    // stay aligned however the reader splits its blocks; a final partial hop is
                    // dropped.
                    if (++inHop == hop)
                    {
                        full.Add(sum / hop);
                        low.Add(bassSum / hop);
                        sum = bassSum = 0;
                        inHop = 0;
                        // Each frame ends at its own hundredth of a second, so at 22050 Hz hops of
                        // 220 and 221 samples take turns and the frames keep time with the song.
                        hop = Math.Max(1, (int)((full.Count + 1L) * rate / FramesPerSecond - (long)full.Count * rate / FramesPerSecond));
                    }
                }
            }
            return (full.ToArray(), low.ToArray());
        }

        /// <summary>The song as an ear hears it: half-wave-rectified loudness changes, one per 100th of a second.</summary>
        internal static double[] Onsets(float[] energy)
        {
            var raw = new double[energy.Length];
            for (int i = 1; i < energy.Length; i++)
                raw[i] = Math.Max(0, Math.Log(1 + 1000 * energy[i]) - Math.Log(1 + 1000 * energy[i - 1]));
            // Less the recent average over the last half-second, so that a long string pad
            // rising does not look like five straight seconds of hits. What's left is the
            // same length as what came in.
            var onsets = new double[raw.Length];
            double sum = 0;
            for (int i = 0; i < raw.Length; i++)
            {
                sum += raw[i];
                // Fifty frames is half a second; before that the average runs over what has
                // arrived so far.
                if (i >= 50) sum -= raw[i - 50];
                onsets[i] = Math.Max(0, raw[i] - sum / Math.Min(i + 1, 50));
            }
            // Scaled so the root mean square is 1, so the same thresholds mean the same thing
            // on a quiet master and a loud one.
            double scale = Math.Sqrt(onsets.Select(x => x * x).Average());
            // A silent track has scale zero and is left all zeros rather than divided by zero.
            if (scale > 0)
                for (int i = 0; i < onsets.Length; i++) onsets[i] /= scale;
            return onsets;
        }

        // What every analysis here expresses time in: frames of a hundredth of a second.
        internal const int FramesPerSecond = 100;

        /// <summary>
        /// Section and drop thresholds are on the 0-1 level scale that Spread produces.
        /// </summary>
        private const double SameSection = 0.15;
        private const double DropRise = 0.25;
        private const double DropIntensity = 0.55;
        private const double DropBass = 0.25;
        private const int BuildBars = 8;
        /// <summary>
        /// Seconds a drop's after-glow lasts in At.
        /// </summary>
        private const double DropFade = 4;

        /// <summary>
        /// Which of every four beats starts the bar, judged by how much loudness and bass change
        /// between the two beats before each beat and the two from it. Null on a track under
        /// sixty-four beats, or where no phase stands clearly ahead of the next.
        /// </summary>
        private static int? ChangesOnTheOne(float[] full, float[] low, List<int> beats)
        {
            if (beats.Count < 64) return null;
            var loud = BeatLevels(full, beats);
            var bass = BeatLevels(low, beats);
            var score = new double[4];
            // t runs from 4 to four short of the end, so both two-beat windows on either side stay
            // well inside the beat list.
            for (int t = 4; t + 4 <= beats.Count; t++)
            {
                double motion = Math.Abs(Mean(loud, t, t + 2) - Mean(loud, t - 2, t))
                              + Math.Abs(Mean(bass, t, t + 2) - Mean(bass, t - 2, t));
                score[t % 4] += motion * motion;
            }
            var ranked = Enumerable.Range(0, 4).OrderByDescending(offset => score[offset]).ToArray();
            // The best phase must score at least 1.3 times the runner-up; a tie or near-tie gives
            // null.
            return score[ranked[0]] >= 1.3 * score[ranked[1]] ? ranked[0] : null;
        }

        private static double[] BeatLevels(float[] energy, List<int> beats)
        {
            var levels = new double[beats.Count];
            for (int i = 0; i < beats.Count; i++)
            {
                int start = beats[i];
                // The last beat has no successor, so its span is assumed as long as the one before
                // it; spans are clipped to the envelope's end.
                int end = Math.Min(energy.Length, i + 1 < beats.Count ? beats[i + 1] : start + (start - beats[Math.Max(0, i - 1)]));
                double sum = 0;
                for (int f = start; f < end; f++) sum += energy[f];
                // Decibels; 1e-9 keeps an empty or silent span finite, and the Max avoids dividing
                // by zero on an empty span.
                levels[i] = 10 * Math.Log10(1e-9 + sum / Math.Max(1, end - start));
            }
            return levels;
        }

        private static double Mean(double[] values, int from, int to)
        {
            // Ranges are clamped so windows reaching past either end shrink to what exists and
            // never come out empty.
            from = Math.Clamp(from, 0, values.Length - 1);
            to = Math.Clamp(to, from + 1, values.Length);
            double sum = 0;
            for (int i = from; i < to; i++) sum += values[i];
            return sum / (to - from);
        }

        /// <summary>
        /// The beat period in frames, found through the autocorrelation of the onsets over the
        /// 60-200 BPM range and refined to a fraction of a frame. Null when no period stands out:
        /// ambient pads, a rubato ending - a confident answer is not always available.
        /// </summary>
        private static double? FindBeatPeriod(double[] onsets)
        {
            const double MinTempo = 60, MaxTempo = 200, PreferredTempo = 120;
            // 200 BPM is 30 frames and 60 BPM is 100 frames.
            const int minFrames = (int)(FramesPerSecond * 60.0 / MaxTempo);
            const int maxFrames = (int)(FramesPerSecond * 60.0 / MinTempo);

            double mean = onsets.Average();
            var corr = new double[maxFrames + 2];   // one lag either side, so the peak can be fitted
            double energy = 0;
            for (int i = 0; i < onsets.Length; i++) energy += (onsets[i] - mean) * (onsets[i] - mean);
            // Correlation is also taken one lag beyond each end so the parabola fit at the edge
            // lags has neighbours.
            for (int lag = minFrames - 1; lag <= maxFrames + 1; lag++)
            {
                double sum = 0;
                for (int t = lag; t < onsets.Length; t++) sum += (onsets[t] - mean) * (onsets[t - lag] - mean);
                corr[lag] = sum;
            }

            // Log-Gaussian weight toward the 120 BPM peak: common tempos are common.
            int best = -1;
            double bestScore = double.MinValue;
            for (int lag = minFrames; lag <= maxFrames; lag++)
            {
                // Distance from 120 BPM in octaves; a lag of 25 frames (240 BPM) is one octave off
                // and weighted by e^-0.5, about 0.61.
                double octaves = Math.Log(60.0 * FramesPerSecond / lag / PreferredTempo, 2);
                double score = corr[lag] * Math.Exp(-0.5 * octaves * octaves);
                if (score > bestScore) { bestScore = score; best = lag; }
            }
            // The winning lag's correlation must be at least 5% of the total variance; silence or
            // noise fails here.
            if (best < 0 || energy <= 0 || corr[best] / energy < 0.05) return default;

            double a = corr[best - 1], b = corr[best], c = corr[best + 1];
            double denominator = a - 2 * b + c;
            // Parabola through the three points, clamped - only ever a fraction of a frame, to move within it.
            double offset = denominator < 0 ? Math.Clamp(0.5 * (a - c) / denominator, -0.5, 0.5) : 0;
            return best + offset;
        }

        /// <summary>
        /// Walk the beats through the track: each frame scores its own onset plus the best earlier
        /// beat from half to twice a period back, less a penalty for how far that spacing strays
        /// from the period. The beats are traced back from the best-scoring frame within the last
        /// period of the track.
        /// </summary>
        private static List<int> TrackBeats(double[] onsets, double period)
        {
            var score = new double[onsets.Length];
            var path = new int[onsets.Length];
            for (int t = 0; t < onsets.Length; t++)
            {
                double best = 0;
                path[t] = -1;
                // Spacings from half to twice the period are allowed; with a period of 50 that is
                // 25 to 100 frames.
                for (int d = (int)Math.Round(period / 2); d <= (int)Math.Round(period * 2); d++)
                {
                    int i = t - d;
                    if (i < 0) break;
                    double spacing = Math.Log(d / period);
                    // The penalty grows with the log ratio squared, so half and double spacing
                    // cost the same: 100 * ln(2)^2, about 48.
                    double candidate = score[i] - 100 * spacing * spacing;
                    // The first candidate is always taken, so path points back whenever any
                    // earlier frame is in reach; negative totals still add nothing to the score.
                    if (path[t] < 0 || candidate > best) { best = candidate; path[t] = i; }
                }
                score[t] = onsets[t] + Math.Max(0, best);
            }

            int end = onsets.Length - 1;
            int last = end;
            // The chain ends at the best frame within the last period, not the last frame, so a
            // trailing silence does not pin a beat to the very end.
            for (int i = Math.Max(0, end - (int)period); i <= end; i++)
                if (score[i] > score[last]) last = i;
            var beats = new List<int>();
            // Following path back ends at -1, at a frame with no reachable predecessor.
            for (int t = last; t >= 0; t = path[t]) beats.Add(t);
            beats.Reverse();
            return beats;
        }

        /// <summary>Loudest over two frames either side - what onset timing is judged on, so a hit a frame or two off still counts.</summary>
        internal static double Peak(double[] values, int frame)
        {
            double peak = 0;
            // Window clipped to the array, so frames near either end look at fewer neighbours.
            for (int i = Math.Max(0, frame - 2); i <= Math.Min(values.Length - 1, frame + 2); i++)
                peak = Math.Max(peak, values[i]);
            return peak;
        }

        private static double Average(IEnumerable<double> values)
        {
            double sum = 0;
            int n = 0;
            foreach (double v in values) { sum += v; n++; }
            // An empty sequence averages to zero rather than throwing.
            return n > 0 ? sum / n : 0;
        }

        public IReadOnlyList<SongSection> Sections { get; }
        public IReadOnlyList<SongDrop> Drops { get; }

        public double? NextDrop(double earliest)
        {
            foreach (SongDrop drop in Drops)
                if (drop.At >= earliest) return drop.At;
            return null;
        }

        /// <summary>
        /// With no sections a neutral 0.5 is returned.
        /// </summary>
        public double IntensityAt(double position) { var i = SectionAt(position); return i is { } index ? Sections[index].Intensity : 0.5; }

        /// <summary>Where the music is right now, in a form a show can lean on directly.</summary>
        public SongMoment At(double position)
        {
            double beat = 60.0 / Tempo;
            // Phase within the beat and the bar, each 0-1; a bar is taken as four beats.
            double phase = Phase(Beats, position, beat);
            double bar = Phase(Downbeats, position, beat * 4);
            double intensity = 0.5;
            double into = 0;
            if (SectionAt(position) is { } s)
            {
                SongSection current = Sections[s];
                intensity = current.Intensity;
                into = (position - current.Start) / Math.Max(0.001, current.End - current.Start);
                double ramp = beat * 4;
                if (s + 1 < Sections.Count)
                {
                    SongSection next = Sections[s + 1];
                    // Only a fall in intensity is eased in, over the last four beats, with a
                    // smoothstep; rises are left to land on the section boundary.
                    if (next.Intensity < intensity && position > current.End - ramp)
                    {
                        double t = (position - (current.End - ramp)) / ramp;
                        intensity += (next.Intensity - intensity) * t * t * (3 - 2 * t);
                    }
                }
            }
            double buildUp = 0, drop = 0;
            foreach (SongDrop d in Drops)
            {
                // A moment in one drop's build-up and in another's after-glow gets both; later
                // drops in the list overwrite earlier ones.
                if (position >= d.BuildStart && position < d.At)
                    buildUp = (position - d.BuildStart) / Math.Max(0.001, d.At - d.BuildStart);
                else if (position >= d.At && position < d.At + DropFade)
                    drop = Math.Exp(-1.5 * (position - d.At));
            }
            return new SongMoment((float)phase, (float)bar, (float)Math.Clamp(intensity, 0, 1), (float)buildUp, (float)drop, (float)Math.Clamp(into, 0, 1));
        }

        /// <summary>How many beats fall at or before this moment.</summary>
        public int BeatsBefore(double position)
        {
            // Found by bisection.
            int low = 0, high = Beats.Count;
            while (low < high)
            {
                int mid = (low + high) / 2;
                if (Beats[mid] <= position) low = mid + 1;
                else high = mid;
            }
            return low;
        }

        /// <summary>Which section this moment belongs to - the first extended back to the start and the last out to the end.</summary>
        private int? SectionAt(double position)
        {
            for (int i = 0; i < Sections.Count; i++)
                if (position < Sections[i].End || i == Sections.Count - 1)
                    return position >= Sections[i].Start || i == 0 ? i : null;
            return null;
        }

        private static double Phase(IReadOnlyList<double> times, double position, double length)
        {
            if (times.Count == 0) return 0;
            double first = times[0], last = times[^1];
            // Before the first time or from the last on, the grid is extended by the nominal
            // length; with one time there is nothing to bisect.
            if (position < first || position >= last || times.Count < 2)
            {
                // Extend the grid cleanly before the first beat and after the last.
                double origin = position < first ? first : last;
                double p = (position - origin) / length;
                return p - Math.Floor(p);
            }
            int lo = 0, hi = times.Count - 1;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                if (times[mid] <= position) lo = mid; else hi = mid;
            }
            // Between two listed times the phase follows their actual spacing, so uneven beats
            // still sweep 0 to 1.
            return (position - times[lo]) / Math.Max(0.001, times[hi] - times[lo]);
        }

        /// <summary>
        /// Split the song into sections of like level, bar by bar, and find the drops: a section
        /// start where the level and the bass rise sharply into a loud section. Each drop lands on
        /// the beat near that start where bass and loudness rise most, and its build-up begins up to
        /// eight bars before it.
        /// </summary>
        private static (SongSection[] sections, SongDrop[] drops) FindSections(float[] full, float[] low, List<int> beats, List<int> downbeats)
        {
            // Sections need the same sixteen downbeats as phrases, to fill the four-bar windows
            // either side.
            if (downbeats.Count < 16) return (Array.Empty<SongSection>(), Array.Empty<SongDrop>());

            double[] onsets = Onsets(full);
            int bars = downbeats.Count - 1;
            var loudness = new double[bars];
            var bass = new double[bars];
            var busy = new double[bars];
            for (int i = 0; i < bars; i++)
            {
                double loudSum = 0, bassSum = 0, onsetSum = 0;
                int length = downbeats[i + 1] - downbeats[i];
                for (int f = downbeats[i]; f < downbeats[i + 1]; f++)
                {
                    loudSum += Math.Log(1e-7 + full[f]);
                    bassSum += Math.Log(1e-7 + low[f]);
                    onsetSum += onsets[f];
                }
                loudness[i] = loudSum / length;
                bass[i] = bassSum / length;
                busy[i] = onsetSum / length;
            }
            // Loudness and bass are log values needing at least 1.5 of range to fill 0-1; busy
            // gets 0.3 so a track of flat activity is not stretched into false contrast.
            Spread(loudness, 1.5);
            Spread(bass, 1.5);
            Spread(busy, 0.3);

            var level = new double[bars];
            // Weights sum to one, keeping level in 0-1.
            for (int i = 0; i < bars; i++) level[i] = 0.45 * loudness[i] + 0.4 * bass[i] + 0.15 * busy[i];

            var change = new double[bars];
            for (int i = 1; i < bars; i++) change[i] = Math.Abs(Mean(level, i, i + 4) - Mean(level, i - 4, i));

            // A section starts where the level changes enough and most within three bars either side.
            var starts = new List<int> { 0 };
            for (int i = 1; i < bars; i++)
            {
                int from = Math.Max(1, i - 3);
                int strongest = Enumerable.Range(from, Math.Min(bars, i + 4) - from).MaxBy(x => change[x]);
                // A start must both clear SameSection and be the largest change within three bars
                // either side, so one gradual change yields one start.
                if (change[i] >= SameSection && strongest == i) starts.Add(i);
            }

            // The last section runs to the final bar.
            double SectionLevel(int s) => Mean(level, starts[s], s + 1 < starts.Count ? starts[s + 1] : bars);

            // Merge neighbours whose levels are too alike, the most alike first.
            while (starts.Count > 1)
            {
                int weakest = Enumerable.Range(1, starts.Count - 1).MinBy(s => Math.Abs(SectionLevel(s) - SectionLevel(s - 1)));
                // Merging stops once even the most alike neighbours differ by at least
                // SameSection; bar 0 is never removed.
                if (Math.Abs(SectionLevel(weakest) - SectionLevel(weakest - 1)) >= SameSection) break;
                starts.RemoveAt(weakest);
            }

            var sections = Enumerable.Range(0, starts.Count)
                .Select(s => new SongSection(
                    s == 0 ? 0 : ToSeconds(downbeats[starts[s]]),
                    s + 1 < starts.Count ? ToSeconds(downbeats[starts[s + 1]]) : ToSeconds(full.Length),
                    SectionLevel(s)))
                .ToArray();

            double[] beatLoud = BeatLevels(full, beats);
            double[] beatBass = BeatLevels(low, beats);
            double barLength = ToSeconds(downbeats[^1] - downbeats[0]) / (downbeats.Count - 1);

            var drops = new List<SongDrop>();
            for (int v = 1; v < starts.Count; v++)
            {
                int at = starts[v];
                double rise = sections[v].Intensity - sections[v - 1].Intensity;
                double bassRise = Mean(bass, at, at + 2) - Mean(bass, at - 2, at);
                if (rise < DropRise || sections[v].Intensity < DropIntensity || bassRise < DropBass) continue;

                // The drop is searched from a bar before the section start to two after, since
                // bar-level smoothing can place the start a bar off.
                int first = beats.FindIndex(beat => beat >= downbeats[Math.Max(0, at - 1)]);
                int last = beats.FindLastIndex(beat => beat < downbeats[Math.Min(bars, at + 2)]);
                if (first < 0 || last < first) continue;

                int hit = Enumerable.Range(first, last - first + 1)
                    .MaxBy(i => Mean(beatBass, i, i + 4) - Mean(beatBass, i - 4, i) + 0.5 * (Mean(beatLoud, i, i + 4) - Mean(beatLoud, i - 4, i)));
                double dropAt = ToSeconds(beats[hit]);
                // The build-up reaches back up to eight bars but never before the previous section
                // started.
                double buildStart = Math.Max(sections[v - 1].Start, dropAt - BuildBars * barLength);
                drops.Add(new SongDrop(buildStart, dropAt));
                // Both neighbouring sections are moved to the exact drop beat, so the boundary
                // falls on the hit.
                sections[v - 1] = sections[v - 1] with { End = dropAt };
                sections[v] = sections[v] with { Start = dropAt };
            }
            return (sections, drops.ToArray());
        }

        /// <summary>Rescale to 0-1 between the 10th and 90th percentiles, over a span of at least <paramref name="smallest"/>.</summary>
        private static void Spread(double[] values, double smallest)
        {
            double[] sorted = values.Order().ToArray();
            // Percentile indices are rounded inward; with ten values the 10th and 90th are indices
            // 0 and 9.
            double floor = sorted[(int)(0.1 * (sorted.Length - 1))];
            double span = Math.Max(sorted[(int)Math.Ceiling(0.9 * (sorted.Length - 1))] - floor, smallest);
            for (int i = 0; i < values.Length; i++)
                values[i] = Math.Clamp((values[i] - floor) / span, 0, 1);
        }

        internal static double ToSeconds(int frame) => frame / (double)FramesPerSecond;
    }
}
