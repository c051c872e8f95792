using Lucent.Audio;

namespace Lucent.Visualizer;

/// <summary>Follows the song's beat and intensity. When a mapped track is playing, it uses that track's measured beats. Otherwise it uses what <see cref="LiveBeatTracker"/> hears.</summary>
public sealed class SongFollower
{
	public bool BeatNow { get; private set; }

	/// <summary>A drop the live tracker heard this tick. It is never set while a mapped track is followed.</summary>
	public bool DropNow { get; private set; }

	public bool Mapped { get; private set; }

	/// <summary>Whether the live tracker has locked on. It is false while a mapped track is followed.</summary>
	public bool Live { get; private set; }

	public SongMoment Moment { get; private set; }

	readonly LiveBeatTracker _live = new();

	float _intensity = 0.5f;

	// The mapped track followed on the previous tick, and the position it had reached.
	Lucent.Audio.BeatMap? _song;
	int _beatsBefore;
	double _position;

	public void Update(
		(BeatMap Song, double Position)? song,
		float deltaTime,
		AudioAnalyzer analyzer)
	{
		// Fed every tick, so what's been heard stays learned for when no map is followed.
		_live.Update(analyzer.BassNow, analyzer.PunchNow, analyzer.LoudnessNow, deltaTime);
		// Cleared each tick so a drop counts only on the tick it's heard. It stays false while a
		// map is followed.
		DropNow = false;
		if (song is { } followed)
		{
			(BeatMap beats, double position) = followed;
			Live = false;
			int beatsBefore = beats.BeatsBefore(position);
			double since = position - _position;
			// A beat only fires when the same map moved forward by under 0.5 s and passed a beat.
			// This way seeking, switching tracks or the first tick never flashes.
			BeatNow = ReferenceEquals(_song, beats) && beatsBefore > _beatsBefore && since > 0 && since < 0.5;
			_song = beats;
			_beatsBefore = beatsBefore;
			_position = position;
			Mapped = true;
			SongMoment moment = beats.At(position);
			// Measured intensity rises quickly, at rate 12, and falls at rate 2. The live path
			// uses 4 and 1, so a guessed reading moves more gently.
			Ease(moment.Intensity, deltaTime, 12, 2);
			Moment = moment with { Intensity = _intensity };
		}
		else
		{
			Mapped = false;
			// Clearing the map means that returning to it starts afresh, with no beat on the first
			// tick.
			_song = null;
			Live = _live.Locked;
			BeatNow = _live.BeatNow;
			DropNow = _live.DropNow;
			SongMoment moment = _live.Moment;
			Ease(moment.Intensity, deltaTime, 4, 1);
			Moment = moment with { Intensity = _intensity };
		}
	}

	void Ease(float target, float deltaTime, float rise, float fall)
	{
		float rate = target > _intensity ? rise : fall;
		// Frame-rate independent. At rate 2 over one 0.5 s tick the gap closes by 1 - e^-1, about
		// 63%.
		_intensity += (target - _intensity) * (1 - MathF.Exp(-deltaTime * rate));
	}
}

/// <summary>How much the song's build-up and drop count for. They count fully while a mapped track is followed and half while the live tracker is locked. They don't count otherwise, or while the toggle is off.</summary>
public static class SongLook
{
	public static bool On { get; set; } = true;

	public static (float BuildUp, float Drop) Of(SongFollower follower)
	{
		// Mapped beats count fully and a locked live guess counts for half. Anything else counts
		// for nothing.
		float following = !On ? 0f : follower.Mapped ? 1f : follower.Live ? 0.5f : 0f;
		return (follower.Moment.BuildUp * following, follower.Moment.Drop * following);
	}
}
