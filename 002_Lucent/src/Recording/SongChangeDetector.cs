namespace Lucent.Recording;

using Lucent.Editor.Dsp;

/// <summary>Notices that a room's music has turned over.</summary>
/// <remarks>
/// ACRCloud identifies one song from a clip, so a session that ran through three of them needs
/// three calls. Rather than guess at cue sheets (none are published in a form that survives), the
/// recording is watched as it comes in and asked again when the room clearly starts playing
/// something else. The measures are deliberately simple: which pitch classes are strong this
/// half-second (chroma), how loud each pitch band is (rough timbre), and their total (how much of
/// the recording is music at all). Half a second either way of a genuine crossfade is all this
/// needs to notice, so nothing filters out the transients.
/// </remarks>
public sealed class SongChangeDetector
{
    private const double HopSeconds = 0.5;
    private const int Context = 40;
    private const int FftSize = 8192;

    private readonly int _sampleRate;
    private readonly int _hop;
    private readonly Fft _fft = new(FftSize);
    private readonly double[] _window = new double[FftSize];
    private readonly double[] _re = new double[FftSize];
    private readonly double[] _im = new double[FftSize];
    private readonly float[] _recent = new float[FftSize];
    private readonly List<double[]> _features = [];
    private readonly List<double> _loudness = [];
    private readonly List<double> _novelty = [];
    private readonly double _minimumGapHops;
    private int _recentAt;
    private int _sinceHop;
    private long _firstHop;
    private double _noveltySum, _noveltySquares;
    private int _noveltyCount;
    /// <summary>
    /// Starts far in the past so the first change is never held back by the gap rules, while hop
    /// minus this value still cannot overflow.
    /// </summary>
    private long _lastChange = -(1L << 62);
    private long _silentSince = -1;

    public SongChangeDetector(int sampleRate, TimeSpan? minimumGap = null)
    {
        _sampleRate = sampleRate;
        _hop = (int)(sampleRate * HopSeconds);
        // The minimum gap is counted in hops. The default of 90 seconds is 180 hops.
        _minimumGapHops = (minimumGap ?? TimeSpan.FromSeconds(90)).TotalSeconds / HopSeconds;
        for (int i = 0; i < FftSize; i++) _window[i] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (FftSize - 1));
    }

    private static readonly double[] BandEdges = [30, 150, 400, 1200, 3500, 8000, 16000];

    /// <summary>Feed the next audio (downmixed to mono, in order); returns the instants at which a new song appears to have begun. Audio between instants belongs to whatever began most recently.</summary>
    public IReadOnlyList<long> Add(ReadOnlySpan<float> mono)
    {
        List<long>? startedAt = null;
        foreach (float sample in mono)
        {
            _recent[_recentAt] = sample;
            _recentAt = (_recentAt + 1) % FftSize;
            if (++_sinceHop < _hop) continue;
            _sinceHop = 0;
            if (Measure() is { } change)
            {
                (startedAt ??= []).Add(change);
            }
        }
        return startedAt ?? (IReadOnlyList<long>)[];
    }

    private long? Measure()
    {
        for (int i = 0; i < FftSize; i++)
        {
            // Reading from _recentAt onward unrolls the ring buffer oldest-first, so the window
            // lines up with time order.
            _re[i] = _recent[(_recentAt + i) % FftSize] * _window[i];
            _im[i] = 0;
        }
        _fft.Transform(_re, _im);
        var feature = new double[12 + BandEdges.Length - 1];
        double loudness = 0; double binHz = (double)_sampleRate / FftSize;
        for (int bin = 1; bin < FftSize / 2; bin++)
        {
            double power = _re[bin] * _re[bin] + _im[bin] * _im[bin];
            double frequency = bin * binHz;
            loudness += power;
            if (frequency is >= 55 and <= 5000)
            {
                // Rounds to the nearest semitone relative to A440. The double modulo keeps
                // negative semitone counts (notes below 440 Hz) in the range 0..11.
                int pitch = ((int)Math.Round(12 * Math.Log2(frequency / 440.0)) % 12 + 12) % 12;
                feature[pitch] += Math.Sqrt(power);
            }
            for (int band = 0; band < BandEdges.Length - 1; band++)
            {
                if (frequency >= BandEdges[band] && frequency < BandEdges[band + 1]) { feature[12 + band] += power; break; }
            }
        }
        double chroma = 0;
        for (int p = 0; p < 12; p++) chroma += feature[p];
        for (int p = 0; p < 12; p++) feature[p] = chroma > 0 ? feature[p] / chroma : 0;
        // Each band becomes its share of total power in dB, divided by 30, so that the band values
        // sit on a scale comparable to the chroma values, which sum to 1. The 1e-9 keeps an empty
        // band from giving -infinity.
        for (int b = 0; b < 6; b++) feature[12 + b] = loudness > 0 ? 10 * Math.Log10(feature[12 + b] / loudness + 1e-9) / 30 : 0;
        long hop = _firstHop + _features.Count;
        // A rough level in dB for the window. Anything under -60 counts as silence, both here and
        // in Mean.
        double level = 10 * Math.Log10(loudness / FftSize * 4.0 / FftSize + 1e-12);

        _features.Add(feature);
        _loudness.Add(level);
        long? found = null;

        if (level < -60)
        {
            if (_silentSince < 0) _silentSince = hop;
        }
        else
        {
            // A gap in the music means the song there has stopped. Whatever follows is new.
            if (_silentSince >= 0 && hop - _silentSince >= 4 && hop - _lastChange >= 20 && hop > 10)
            {
                found = Accept(hop);
            }
            _silentSince = -1;
        }

        if (found is null && _features.Count > 2 * Context) found = LookForBlend();

        // All three lists are trimmed together so their indexes stay aligned. _firstHop keeps the
        // absolute hop numbers running. 4*Context leaves room for the before/after windows and the
        // peak search.
        if (_features.Count > 4 * Context) // keep only the most recent measures
        {
            int discard = _features.Count - 4 * Context;
            _features.RemoveRange(0, discard);
            _loudness.RemoveRange(0, discard);
            _novelty.RemoveRange(0, Math.Min(discard, _novelty.Count));
            _firstHop += discard;
        }
        return found;
    }

    private long? LookForBlend()
    {
        // Compares the mean of the Context measures before `recent` with the Context measures
        // after it. This is why Measure waits for more than 2*Context measures.
        int recent = _features.Count - Context;
        double[] before = Mean(recent - Context, recent), after = Mean(recent, recent + Context);
        double difference = 0, texture = 0;
        for (int p = 0; p < 12; p++) difference += Math.Abs(before[p] - after[p]);
        for (int b = 12; b < Features; b++) texture += (before[b] - after[b]) * (before[b] - after[b]);
        double novelty = difference + Math.Sqrt(texture);

        while (_novelty.Count < recent) _novelty.Add(0);
        _novelty.Add(novelty);
        _noveltySum += novelty; _noveltySquares += novelty * novelty; _noveltyCount++;

        // A change of mind, not a bar line: the local peak, standing clear before and after (so
        // a crossfade counts once), that is also unusual for this recording as a whole.
        int candidate = _novelty.Count - 1 - Context / 2;
        long hop = _firstHop + candidate;
        // Both the running statistics and the candidate's neighbourhood need enough history. The
        // minimum gap also suppresses a second report within the same long crossfade.
        if (candidate < Context / 2 || _noveltyCount < 2 * Context || hop - _lastChange < _minimumGapHops) return null;
        double height = _novelty[candidate];
        for (int other = candidate - Context / 2; other <= candidate + Context / 2; other++)
            if (other != candidate && other >= 0 && other < _novelty.Count && _novelty[other] >= height) return null;
        double average = _noveltySum / _noveltyCount;
        double deviation = Math.Sqrt(Math.Max(0, _noveltySquares / _noveltyCount - average * average));
        // The fixed floor of 0.12 keeps a very steady recording, whose deviation is tiny, from
        // turning small wobbles into changes.
        return height > average + 1.5 * deviation && height > 0.12 ? Accept(hop) : null;
    }

    /// <summary>
    /// Maps a hop back to a sample offset. The measure taken at the end of hop h covers the FftSize
    /// samples ending at (h+1)*_hop, so the returned instant is the middle of that window, never
    /// below zero. Example at 44100 Hz: _hop is 22050, so hop 200 gives 200*22050 + 22050 - 4096 =
    /// 4,427,954.
    /// </summary>
    private long Accept(long hop) { _lastChange = hop; return Math.Max(0, hop * _hop + _hop - FftSize / 2); }

    private double[] Mean(int from, int to)
    {
        var mean = new double[Features];
        int counted = 0;
        for (int i = Math.Max(0, from); i < to && i < _features.Count; i++)
        {
            // Silent measures are left out so that a gap does not pull the average toward zero and
            // create a false contrast.
            if (_loudness[i] < -60) continue;
            for (int f = 0; f < Features; f++) mean[f] += _features[i][f];
            counted++;
        }
        if (counted > 0) for (int f = 0; f < Features; f++) mean[f] /= counted;
        return mean;
    }

    private const int Features = 12 + 6;
}
