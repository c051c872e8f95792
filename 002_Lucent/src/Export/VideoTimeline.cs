using Lucent.Playlist;

namespace Lucent.Export;

/// <summary>
/// The frame-by-frame clock of a rendered video: how long it is, how much
/// music goes down per frame, and when each second begins.
/// </summary>
public sealed class VideoTimeline
{
	/// <summary>The song starts this early, so a track or artwork never pops in on frame zero.</summary>
	const double WarmUpSeconds = 2;

	public VideoTimeline(VideoRecordingOptions options, int sampleRate, TimeSpan songLength)
	{
		FrameRate = options.FrameRate;
		SampleRate = sampleRate;
		// Integer division: 44100 Hz at 60 fps gives 735 samples per frame, but 44100 at 25 gives
		// exactly 1764; any remainder is dropped, so audio drifts by that many samples per frame.
		SamplesPerFrame = sampleRate / FrameRate;

		// A position past the end of the song means the end.
		var total = songLength.TotalSeconds;
		// Clamping end against start keeps the span never negative, even when To is earlier than
		// From.
		var start = Math.Clamp(options.From.TotalSeconds, 0, total);
		var end = Math.Clamp(options.To?.TotalSeconds ?? total, start, total);

		// Round *up*: a segment that ends mid-frame should include that frame.
		Frames = (long)Math.Ceiling((end - start) * FrameRate - 1e-6);

		// Anything shorter than half a second is refused.
		if (Frames < FrameRate / 2)
			throw new InvalidOperationException("That's too short to record: choose at least half a second.");

		// Rounded, not ceiled: a start of 10.008 s at 60 fps lands on frame 600 rather than 601.
		FirstFrame = (long)Math.Round(start * FrameRate);
		// The warm-up borrows song time before the segment, so it can never exceed FirstFrame: a
		// segment starting at 0.5 s at 60 fps gets 30 warm-up frames, not 120.
		WarmUpFrames = (int)Math.Min((long)(WarmUpSeconds * FrameRate), FirstFrame);
	}

	public int FrameRate { get; }
	public int SampleRate { get; }
	public int SamplesPerFrame { get; }
	public long Frames { get; }

	/// <summary>The first frame of the song: the start of the segment.</summary>
	public long FirstFrame { get; }

	/// <summary>Frames that run before the song does, while the scene is still coming together.</summary>
	public int WarmUpFrames { get; }

	public float DeltaTime => 1f / FrameRate;

	/// <summary>How much of the song the video *starts* without, in samples.</summary>
	public long SkippedSamples => (FirstFrame - WarmUpFrames) * SamplesPerFrame;

	public TimeSpan Length => TimeSpan.FromSeconds((double)Frames / FrameRate);

	/// <summary>
	/// What a frame's scene is being told it is: the song clock of its position in
	/// the *recording*, which starts the instant the warm-up begins.
	/// </summary>
	public double Clock(long frame)
	{
		// Frame zero of the recording is WarmUpFrames before FirstFrame, so this clock reads 0 at
		// the first warm-up frame.
		return (frame + WarmUpFrames) / (double)FrameRate;
	}

	/// <summary>Where in the *song* this frame lands.</summary>
	public double SongPosition(long frame)
	{
		// Unlike Clock, this ignores the warm-up: frame zero maps to the segment start.
		return (FirstFrame + frame) / (double)FrameRate;
	}

	public VideoRecordingProgress Progress(long frame, double seconds)
	{
		// The rate at which frames are recorded, in seconds of video per second.
		var speed = seconds > 0.5 ? frame / (double)FrameRate / seconds : 0;
		// Progress is the fraction of Frames recorded; Frames is at least FrameRate / 2 by the
		// constructor, so the division is non-zero for any frame rate of 2 or more.
		var at = TimeSpan.FromSeconds(frame / (double)FrameRate);
		return new($"Recording… {TimeFormat.Format(at)} of {TimeFormat.Format(Length)}", (double)frame / Frames, speed);
	}
}
