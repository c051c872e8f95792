/*
 * Finds onset candidates once, then filters them cheaply for any sensitivity. Analyze measures the
 * energy of the first difference of the channel sum in roughly 5 ms hops, in dB. A hop's rise is
 * its level above the loudest of the four hops before it. Hops that are the strongest rise within
 * ±8 hops and pass the most permissive thresholds are kept, and each is refined to an attack
 * frame. At turns sensitivity into thresholds and caches the result for the last sensitivity,
 * which Next and Previous binary-search.
 */
namespace Lucent.Editor.Dsp;

/// <summary>
/// Offline transient detection.
/// </summary>
public sealed class Transients
{
    public const double DefaultSensitivity = 50;
    private const double HopSeconds = 0.005;
    private const double MinGapSeconds = 0.04;
    private const int LookBack = 4;
    private const double MostSensitiveRiseDb = 2;
    private const double LeastSensitiveRiseDb = 18;
    private const double LeastSensitiveFloorDb = -30;
    private const double MostSensitiveFloorDb = -60;
    private const int RefineBlock = 16;

    private readonly int[] _frames;
    private readonly double[] _riseDb;
    private readonly double[] _levelDb;
    private double _cachedSensitivity = double.NaN;
    private int[] _cached = [];

    private Transients(int[] frames, double[] riseDb, double[] levelDb)
    {
        _frames = frames;
        _riseDb = riseDb;
        _levelDb = levelDb;
    }

    public int CandidateCount => _frames.Length;

    public static Transients Analyze(AudioBuffer audio)
    {
        int frames = audio.Frames;
        // At 48 kHz the hop is 240 frames. The minimum of 32 applies only at very low rates.
        int hop = Math.Max(32, (int)Math.Round(audio.SampleRate * HopSeconds));
        int hops = frames / hop;
        // Fewer than six hops leaves nothing to compare against the lookback, so an empty result
        // is returned.
        if (hops < 1 + LookBack + 1)
            return new Transients([], [], []);

        var level = new double[hops];
        // Seeding with frame 0 makes the first difference zero.
        double previous = Mix(audio, 0);
        for (int h = 0; h < hops; h++)
        {
            double sum = 0;
            int end = (h + 1) * hop;
            for (int f = h * hop; f < end; f++)
            {
                double sample = Mix(audio, f);
                double d = sample - previous;
                sum += d * d;
                previous = sample;
            }
            // The tiny offset keeps silence finite at −120 dB instead of negative infinity.
            level[h] = 10 * Math.Log10(sum / hop + 1e-12);
        }

        double peak = level.Max();
        double[] rise = new double[hops];
        for (int i = LookBack; i < hops; i++)
        {
            // For i below LookBack, the rise stays 0 and can never pass a threshold.
            double background = level[i - 1];
            for (int back = 2; back <= LookBack; back++)
                background = Math.Max(background, level[i - back]);
            rise[i] = level[i] - background;
        }

        // A 40 ms gap with 5 ms hops gives a window of 8 hops on each side.
        int window = Math.Max(1, (int)Math.Round(MinGapSeconds / HopSeconds));
        var accepted = new List<(int, double, double)>();
        for (int i = LookBack; i < hops; i++)
        {
            // Applies the loosest thresholds here, a 2 dB rise and within 60 dB of the peak, so At
            // can only narrow the set.
            if (rise[i] < MostSensitiveRiseDb || level[i] - peak < MostSensitiveFloorDb)
                continue;

            bool isPeak = true;
            for (int o = Math.Max(0, i - window); o <= Math.Min(hops - 1, i + window) && isPeak; o++)
            {
                // Only a strict local maximum of rise survives. On a tie, the earlier hop wins, so
                // equal rises within the window keep just the first one.
                if (o != i && (rise[o] > rise[i] || (rise[o] == rise[i] && o < i)))
                    isPeak = false;
            }

            if (isPeak)
                accepted.Add((Attack(audio, i, hop), rise[i], level[i] - peak));
        }

        // Refined frames can land out of hop order, and Search needs ascending frames.
        accepted.Sort((a, b) => a.Item1.CompareTo(b.Item1));
        return new Transients(
            accepted.Select(a => a.Item1).ToArray(),
            accepted.Select(a => a.Item2).ToArray(),
            accepted.Select(a => a.Item3).ToArray());
    }

    public IReadOnlyList<int> At(double sensitivity)
    {
        // The clamped value is the cache key, so out-of-range inputs share a cache entry with 0 or
        // 100.
        sensitivity = Math.Clamp(sensitivity, 0, 100);
        if (sensitivity != _cachedSensitivity)
        {
            double p = sensitivity / 100;
            // Interpolates linearly between the extremes; sensitivity 50 gives a 10 dB minimum
            // rise and a −45 dB floor.
            double minRise = LeastSensitiveRiseDb + (MostSensitiveRiseDb - LeastSensitiveRiseDb) * p;
            double floor = LeastSensitiveFloorDb + (MostSensitiveFloorDb - LeastSensitiveFloorDb) * p;
            _cached = Enumerable.Range(0, _frames.Length)
                .Where(i => _riseDb[i] >= minRise && _levelDb[i] >= floor)
                .Select(i => _frames[i]).ToArray();
            _cachedSensitivity = sensitivity;
        }
        // Returns the cached array itself, so repeated calls return the same instance.
        return _cached;
    }

    public int? Next(int frame, double sensitivity)
    {
        var hits = At(sensitivity);
        // Searching for frame + 1 finds the first hit strictly after frame.
        int i = Search(hits, frame + 1);
        return i < hits.Count ? hits[i] : null;
    }

    public int? Previous(int frame, double sensitivity)
    {
        var hits = At(sensitivity);
        // One before the first hit at or after frame is the last hit strictly before it.
        int i = Search(hits, frame) - 1;
        return i >= 0 ? hits[i] : null;
    }

    private static int Search(IReadOnlyList<int> frames, int frame)
    {
        // Lower-bound search that returns the count when every element is below frame.
        int low = 0, high = frames.Count;
        while (low < high)
        {
            int mid = (low + high) / 2;
            if (frames[mid] < frame) low = mid + 1;
            else high = mid;
        }
        return low;
    }

    private static int Attack(AudioBuffer audio, int h, int hop)
    {
        // Scans from the start of hop h − 2 to the end of hop h, starting no earlier than frame 1
        // so f − 1 is valid. Example: hop 240 and h = 10 give frames 1920 to 2640, which is 45
        // blocks.
        int start = Math.Max(1, (h - LookBack + 2) * hop);
        int count = (Math.Min(audio.Frames, (h + 1) * hop) - start) / RefineBlock;
        if (count < 2)
            return h * hop;

        var slope = new double[count];
        for (int i = 0; i < count; i++)
        {
            double most = 0;
            int begin = start + i * RefineBlock;
            for (int f = begin; f < begin + RefineBlock; f++)
                most = Math.Max(most, Math.Abs(Mix(audio, f) - Mix(audio, f - 1)));
            slope[i] = most;
        }

        int strongest = Array.IndexOf(slope, slope.Max());
        // The floor is the minimum over blocks before the strongest one, or block 0 alone when the
        // strongest is block 0 or 1.
        double floor = slope.Take(Math.Max(1, strongest)).Min();
        // The threshold sits 25% of the way from the floor to the strongest slope.
        double threshold = floor + (slope[strongest] - floor) * 0.25;
        for (int i = 0; i <= strongest; i++)
        {
            // Returns the start of the last upward threshold crossing at or before the strongest
            // block. This marks the final rise into the attack rather than earlier noise bumps.
            if (slope[i] >= threshold && (i == 0 || slope[i - 1] < threshold))
            {
                int candidate = i;
                for (int j = i + 1; j <= strongest; j++)
                {
                    if (slope[j - 1] < threshold && slope[j] >= threshold)
                        candidate = j;
                }
                return start + candidate * RefineBlock;
            }
        }

        return h * hop;
    }

    private static double Mix(AudioBuffer audio, int frame)
    {
        double sum = 0;
        foreach (var channel in audio.Channels)
            sum += channel[frame];
        return sum;
    }
}
