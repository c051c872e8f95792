namespace Lucent.Editor.Dsp;

/// <summary>A stretch of whole bars that could loop, and how seamlessly (0 to 1).</summary>
public sealed record LoopCandidate(FrameRange Range, double Score)
{
    /// <summary>The score as a percentage: "92%".</summary>
    public string ScoreText => Score.ToString("0%", System.Globalization.CultureInfo.CurrentCulture);
}

/// <summary>
/// Finds the places a given number of bars loops well: a loop played round is seamless when the
/// music that really followed it sounds like its own start again, so each span from a downbeat is
/// compared, spectrum by spectrum, with the span of the same length after it (or, at the end of
/// the music, before it).
/// </summary>
public static class LoopFinder
{
    /// <summary>Band levels further apart than this, in dB, count as nothing alike.</summary>
    private const double BandRangeDb = 30;

    /// <summary>
    /// The best <paramref name="count"/> loops of <paramref name="bars"/> bars, best first, none
    /// overlapping another. Spans that are mostly silence are left out.
    /// </summary>
    public static IReadOnlyList<LoopCandidate> Find(BeatGrid grid, SpectralFrames frames, int totalFrames, int bars, int count = 5)
    {
        var found = new List<LoopCandidate>();
        if (bars < 1 || frames.Count == 0) return found;
        var beats = bars * BeatGrid.BeatsPerBar;
        foreach (var downbeat in grid.Downbeats())
        {
            var start = (int)Math.Round(grid.FrameAt(downbeat));
            var end = (int)Math.Round(grid.FrameAt(downbeat + beats));
            if (start < 0 || end > totalFrames || end <= start) continue;
            // The span after, where there is one whole; else the span before.
            var after = (int)Math.Round(grid.FrameAt(downbeat + 2 * beats));
            var before = (int)Math.Round(grid.FrameAt(downbeat - beats));
            int other;
            if (after <= totalFrames && after / frames.Hop <= frames.Count) other = end;
            else if (before >= 0) other = before;
            else continue;
            if (Similarity(frames, start, end, other) is { } score)
                found.Add(new LoopCandidate(new FrameRange(start, end - start), score));
        }

        var best = new List<LoopCandidate>();
        foreach (var candidate in found.OrderByDescending(c => c.Score))
        {
            if (best.Count >= count) break;
            if (best.Any(b => b.Range.Start < candidate.Range.End && candidate.Range.Start < b.Range.End)) continue;
            best.Add(candidate);
        }
        return best;
    }

    /// <summary>
    /// How alike the span from <paramref name="start"/> to <paramref name="end"/> is to the same
    /// length from <paramref name="other"/>: the mean, over its spectra, of how alike their
    /// chords (chroma) and their band levels are. Null when the span is mostly silent.
    /// </summary>
    private static double? Similarity(SpectralFrames frames, int start, int end, int other)
    {
        var first = (start + frames.Hop - 1) / frames.Hop;
        var last = Math.Min(frames.Count, end / frames.Hop);
        var shift = (int)Math.Round((other - start) / (double)frames.Hop);
        double total = 0;
        int compared = 0, heard = 0;
        for (var f = first; f < last; f++)
        {
            var g = f + shift;
            if (g < 0 || g >= frames.Count) continue;
            compared++;
            if (frames.Level[f] <= SpectralFrames.SilentLevel && frames.Level[g] <= SpectralFrames.SilentLevel) continue;
            heard++;
            total += 0.5 * Cosine(frames.Chroma[f], frames.Chroma[g]) + 0.5 * Closeness(frames.Bands[f], frames.Bands[g]);
        }
        return heard == 0 || heard * 2 < compared ? null : total / heard;
    }

    private static double Cosine(double[] a, double[] b)
    {
        double dot = 0, aa = 0, bb = 0;
        for (var i = 0; i < a.Length; i++)
        {
            dot += a[i] * b[i];
            aa += a[i] * a[i];
            bb += b[i] * b[i];
        }
        // Two frames without a single tone are alike in having none.
        if (aa == 0 && bb == 0) return 1;
        return aa == 0 || bb == 0 ? 0 : dot / Math.Sqrt(aa * bb);
    }

    private static double Closeness(double[] a, double[] b)
    {
        double difference = 0;
        for (var i = 0; i < a.Length; i++) difference += Math.Abs(a[i] - b[i]);
        return Math.Max(0, 1 - difference / a.Length / BandRangeDb);
    }
}
