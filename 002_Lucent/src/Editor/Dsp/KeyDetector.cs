using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Lucent.Editor.Dsp;

/// <summary>
/// What key a track is in, by chroma correlation (Krumhansl-Kessler): the key is the one whose
/// profile its folded chroma correlates with best over a whole extent -- per bar would flip between
/// verse and chorus, so detection works on whole tracks or whole regions.
///
/// The confidence is how far the best key beats the next one that is not its relative; callers
/// that would rather say nothing than a wrong key read it through IsSure.
/// </summary>
public static class KeyDetector
{
	/// <summary>Over the whole track.</summary>
	public static MusicalKey? Analyze(AudioBuffer audio, CancellationToken cancel = default) =>
		Analyze(SpectralFrames.Measure(audio, cancel), 0, int.MaxValue);

	/// <summary>Over the given frames only; null when fewer than two seconds of them are louder than silence.</summary>
	public static MusicalKey? Analyze(SpectralFrames frames, int first, int count)
	{
		var total = new double[12];
		var counted = 0;
		// Widened to long so first + count cannot overflow when count is int.MaxValue. The range
		// stops at the last frame.
		var last = (int)Math.Min(frames.Count, (long)first + count);
		for (var t = Math.Max(0, first); t < last; t++)
		{
			// Frames at or below the silent level add no chroma and don't count toward the
			// two-second minimum.
			if (frames.Level[t] <= SpectralFrames.SilentLevel) continue;
			counted++;
			var chroma = frames.Chroma[t];
			for (var i = 0; i < 12; i++) total[i] += chroma[i];
		}
		// At 44.1 kHz a frame is 4096 samples, about 10.77 frames a second, so this needs at least
		// 22 audible frames.
		if (counted < frames.FramesPerSecond * 2) return null;

		// Every tonic, major and minor.
		var scored = new List<(int Tonic, bool Minor, double Score)>(24);
		for (var tonic = 0; tonic < 12; tonic++)
		{
			scored.Add((tonic, false, Correlation(total, MajorProfile, tonic)));
			scored.Add((tonic, true, Correlation(total, MinorProfile, tonic)));
		}
		scored.Sort((a, b) => b.Score.CompareTo(a.Score));

		var best = scored[0];
		// The runner-up is not the relative key: C major against A minor share their notes, so
		// what separates them is the weakest part of the signal, and a close relative says
		// nothing about how sure the reading is.
		var relative = best.Minor ? (best.Tonic + 3) % 12 : (best.Tonic + 9) % 12;
		// Only the relative in the other mode is skipped. Best C major (0) skips A minor (9), but
		// C minor can still be the runner-up.
		var second = scored.Skip(1).First(s => s.Tonic != relative || s.Minor == best.Minor);
		// Confidence is the score gap. The list is sorted best first, so the gap is never below
		// zero.
		return new MusicalKey(best.Tonic, best.Minor, Math.Max(0, best.Score - second.Score));
	}

	// The Krumhansl-Kessler probe-tone ratings.
	private static readonly double[] MajorProfile = [6.35, 2.23, 3.48, 2.33, 4.38, 4.09, 2.52, 5.19, 2.39, 3.66, 2.29, 2.88];
	private static readonly double[] MinorProfile = [6.33, 2.68, 3.52, 5.38, 2.60, 3.53, 2.54, 4.75, 3.98, 2.69, 3.34, 3.17];

	/// <summary>Pearson correlation of the chroma against a profile rotated onto the tonic.</summary>
	private static double Correlation(double[] chroma, double[] profile, int tonic)
	{
		var mean = chroma.Average();
		var profileMean = profile.Average();
		double dot = 0, cn = 0, pn = 0;
		for (var i = 0; i < 12; i++)
		{
			var c = chroma[i] - mean;
			// The profile is read by scale degree: chroma index i sits i - tonic semitones above
			// the tonic, wrapped into 0..11.
			var p = profile[(i - tonic + 12) % 12] - profileMean;
			dot += c * p;
			cn += c * c;
			pn += p * p;
		}
		// A flat chroma has no variance and scores zero instead of dividing by zero.
		return cn <= 0 ? 0 : dot / Math.Sqrt(cn * pn);
	}
}
