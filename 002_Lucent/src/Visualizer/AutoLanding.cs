using Lucent.Audio;

namespace Lucent.Visualizer;

/// <summary>When to cut over to the next preset. A cut lands on a drop the song is about to reach, or else on a landing point once the interval has run out.</summary>
public static class AutoLanding
{
	public const double DropCutSeconds = 0.5;

	/// <summary>Where to cut on a mapped track, and whether that point is a drop. It returns null while it's too early to plan a cut, or when there's nowhere to land.</summary>
	public static (double At, bool Drop)? Plan(BeatMap beats, double position, double waited, double interval, double lead)
	{
		// Quiet passages wait longer between cuts.
		if (beats.IntensityAt(position) < 0.35)
			interval *= 1.5;
		// Drops are only looked for from halfway through the interval, and at least 0.5 s ahead. A
		// drop is taken if it lands by 1.5 × interval; with a 20 s interval, no later than 30 s.
		if (beats.NextDrop(position + Math.Max(0.5, interval * 0.5 - waited)) is { } drop && waited + (drop - position) <= interval * 1.5)
			return (drop, true);
		// A landing point is only sought once the wait plus the lead reaches the interval.
		if (waited + lead < interval)
			return null;
		if (beats.LandingAfter(position + lead, 8) is { } landing)
			return (landing, false);
		return null;
	}

	/// <summary>Whether to cut now when only the heard sound is available. It returns true on a drop, false on a beat once the interval has passed, and null to keep waiting.</summary>
	public static bool? Heard(SongFollower follower, double waited, double interval, float beat)
	{
		// A drop is only cut to after 40% of the interval, so two drops close together don't cause
		// back-to-back cuts.
		if (follower.DropNow && waited >= interval * 0.4)
			return true;
		// Hold on through a build-up, within reason.
		if (follower.Moment.BuildUp > 0.3f && waited < interval * 1.5)
			return null;
		bool onBeat = follower.Live ? follower.BeatNow && follower.Moment.BarPhase < 0.2f : beat > 0.9f;
		// After the interval plus 8 s, the cut goes ahead off-beat, so a song with no clear beat
		// can't hold a preset indefinitely.
		if (waited > interval && onBeat || waited > interval + 8)
			return false;
		return null;
	}
}
