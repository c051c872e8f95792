using System;
using System.Linq;

namespace Lucent.Editor.Dsp;

/// <summary>
/// Checks the music measurements against music made for the purpose: the tempo, beats, first bar,
/// key and loops of two generated tracks, and measuring, making, moving and stretching lengths on
/// a steady grid.
/// </summary>
public static class MusicSelfTest
{
	private const int SampleRate = 44_100;

	/// <returns>How many of the checks failed.</returns>
	public static int Run(Action<string> log)
	{
		var failures = 0;
		// A minor key at 126.5 BPM starting .37 s in, and a major one at 92 BPM starting almost at once.
		failures += Check(log, 126.5, 0.37, tonic: 4, minor: true);
		failures += Check(log, 92, 0.05, tonic: 2, minor: false);
		failures += CheckLengths(log);
		return failures;
	}

	private static int Check(Action<string> log, double tempo, double lead, int tonic, bool minor)
	{
		var failures = 0;
		var music = MakeMusic(tempo, lead, 32, tonic, minor);
		var describe = $"{tempo} BPM in {new MusicalKey(tonic, minor, 1).Name}";
		var grid = BeatGrid.Analyze(music);
		if (grid is null)
		{
			log($"Music: no beat found in {describe}.");
			return 1;
		}
		if (Math.Abs(grid.Tempo - tempo) > .1)
		{
			log($"Music: {describe} measured at {grid.Tempo:0.00} BPM.");
			failures++;
		}
		// Every beat within 3 ms of the grid the music was played on.
		var perBeat = 2_646_000 / tempo;
		// How far each found beat lies from the nearest played beat, counted from the lead.
		var offByBeats = grid.Beats.Max(b => Math.Abs(b - lead * SampleRate
			- Math.Round((b - lead * SampleRate) / perBeat) * perBeat));
		// 132.3 frames is 3 ms at 44.1 kHz.
		if (offByBeats > 132.3)
		{
			log($"Music: in {describe}, a beat is {offByBeats / SampleRate * 1000:0.0} ms from where it was played.");
			failures++;
		}
		// And the bar itself must begin there -- not at the first beat, which can be a few beats
		// earlier than the downbeat the music was played from.
		var bar = grid.BarsAt((int)(lead * SampleRate) + 10, 1, music.Frames);
		if (bar is null || Math.Abs(bar.Value.Start - lead * SampleRate) > 132.3)
		{
			log($"Music: in {describe}, the first bar was put at {(bar?.Start ?? -1) / (double)SampleRate:0.000} s, not {lead:0.000} s.");
			failures++;
		}
		var key = KeyDetector.Analyze(music);
		// A null key fails both comparisons.
		if (key?.Tonic != tonic || key?.IsMinor != minor)
		{
			log($"Music: {describe} was heard as {(key?.Name ?? "no key")}.");
			failures++;
		}
		// The music repeats every four bars, so the best loop four bars long must be one of them,
		// and a close repeat.
		var loops = LoopFinder.Find(grid, SpectralFrames.Measure(music), music.Frames, 4, 3);
		// The length must read exactly "4 bars", and the repeat must score at least .8.
		if (loops.Count == 0 || grid.Measure(loops[0].Range).Text != "4 bars" || loops[0].Score < .8)
		{
			log($"Music: the loops found in {describe} were {(loops.Count == 0 ? "none."
				: string.Join(", ", loops.Select(l => $"{grid.Measure(l.Range).Text} at {l.Score:0.00}")))}");
			failures++;
		}
		if (failures == 0)
			log($"Music: {describe} measured as {grid.TempoText}, {key}, beats within {offByBeats / SampleRate * 1000:0.0} ms.");
		return failures;
	}

	/// <summary>
	/// Measuring lengths in bars and beats against an exact 120 BPM grid in 4/4, where a beat is
	/// 22,050 frames.
	/// </summary>
	private static int CheckLengths(Action<string> log)
	{
		// A steady grid, so no audio has to be analysed.
		var grid = BeatGrid.Steady(120, 0, 2_646_000, SampleRate);
		// 22,050 frames is one beat at 120 BPM, half a second.
		var beat = 22_050;
		var cases = new (FrameRange Region, string Expected)[]
		{
			(new FrameRange(0, beat * 8), "2 bars"),
			(new FrameRange(beat * 4, beat * 9), "2 bars 1 beat"),
			(new FrameRange(beat, beat * 3), "3 beats"),
			(new FrameRange(0, beat * 4), "1 bar"),
			(new FrameRange(0, beat * 5 + beat / 2), "about 1 bar 1.5 beats")
		};
		var failures = 0;
		foreach (var (region, expected) in cases)
		{
			var text = grid.Measure(region).Text;
			if (text != expected) { log($"Music: {region.Length / (double)beat} beats read as \"{text}\", not \"{expected}\"."); failures++; }
		}
		// Making a loop by bars is the same arithmetic against the grid, and moving or stretching
		// one steps and scales whole bars the same way -- two bars from the downbeat before the
		// position, then moved on by its own length, then twice as long.
		var bars = grid.BarsAt(beat * 9, 2, 2_646_000);
		if (bars != new FrameRange(beat * 8, beat * 8)
			|| grid.Move(bars!.Value, 1, 2_646_000) != new FrameRange(beat * 16, beat * 8)
			|| grid.Resize(bars.Value, 2, 2_646_000) != new FrameRange(beat * 8, beat * 16))
		{
			log($"Music: making, moving or stretching a loop by bars went wrong.");
			failures++;
		}
		return failures;
	}

	/// <summary>
	/// <paramref name="bars"/> bars of 4/4 at <paramref name="tempo"/> after <paramref name="lead"/>
	/// seconds, with a second to spare at the end: a kick on every beat, a snare on the backbeats, a
	/// high hat on the offbeats, and a chord per bar, four bars repeating, under
	/// <paramref name="tonic"/>. That — and no click track, which names nothing — is what these
	/// measurements have to be judged against.
	/// </summary>
	public static AudioBuffer MakeMusic(double tempo, double lead, int bars, int tonic, bool minor)
	{
		var perBeat = 60 / tempo;
		// The spare second lets the tails of the last hits fit.
		var frames = (int)((lead + bars * 4 * perBeat + 1) * SampleRate);
		var mix = new float[frames];
		// A fixed seed gives the same noise, and so the same results, on every run.
		var random = new Random(7);

		// One bar per chord, repeating every four: the length evidence that separates a 4-bar loop
		// from the 2-bar loops the repetition test keeps finding for itself.
		var progression = minor
			? new[] { (root: 0, isMinor: true), (root: 8, isMinor: false), (root: 5, isMinor: true), (root: 7, isMinor: true) }
			: new[] { (root: 0, isMinor: false), (root: 9, isMinor: true), (root: 5, isMinor: false), (root: 7, isMinor: false) };

		for (var bar = 0; bar < bars; bar++)
		{
			var (degree, chordMinor) = progression[bar % 4];
			// Root, third, fifth and octave.
			var chord = new[] { degree, degree + (chordMinor ? 3 : 4), degree + 7, degree + 12 };
			var at = (int)((lead + bar * 4 * perBeat) * SampleRate);
			var chordFrames = (int)(4 * perBeat * SampleRate);
			foreach (var note in chord)
			{
				// 130.81 Hz is C3, so the tonic is that many semitones above C3.
				var frequency = 130.81 * Math.Pow(2, (tonic + note) / 12.0);
				for (var i = 0; i < chordFrames && at + i < frames; i++)
				{
					var t = i / (double)SampleRate;
					// 400-frame ramps, about 9 ms, so each chord doesn't start and stop as a step.
					var fade = Math.Min(1.0, i / 400.0) * Math.Min(1.0, (chordFrames - i) / 400.0);
					mix[at + i] += (float)(0.06 * fade *
						(Math.Sin(2 * Math.PI * frequency * t) + 0.3 * Math.Sin(2 * Math.PI * frequency * 2 * t)));
				}
			}
			for (var beat = 0; beat < 4; beat++)
			{
				var when = (int)((lead + (bar * 4 + beat) * perBeat) * SampleRate);
				// The downbeat kick is louder than the other beats.
				Kick(mix, when, beat == 0 ? .9 : .6);
				// The backbeat: a 120 ms noise burst.
				if (beat % 2 == 1) Noise(mix, when, .35, .12, random);
				// The off-beat high hat: 30 ms of noise.
				Noise(mix, when + (int)(perBeat / 2 * SampleRate), .12, .03, random);
			}
		}
		// The same on both channels.
		return new AudioBuffer(new[] { mix, (float[])mix.Clone() }, SampleRate);
	}

	internal static void Kick(float[] samples, int at, double level)
	{
		double phase = 0;
		// A quarter second long, cut at the end of the buffer.
		for (var i = 0; i < SampleRate / 4 && at + i < samples.Length; i++)
		{
			var t = i / (double)SampleRate;
			phase += 2 * Math.PI * (50 + 100 * Math.Exp(-t * 30)) / SampleRate; // the falling sweep
			samples[at + i] += (float)(level * Math.Exp(-t * 12) * Math.Sin(phase));
		}
	}

	internal static void Noise(float[] samples, int at, double level, double seconds, Random random)
	{
		for (var i = 0; i < seconds * SampleRate && at + i < samples.Length; i++)
			samples[at + i] += (float)(level * Math.Exp(-i / (seconds * SampleRate / 5)) * (random.NextDouble() * 2 - 1));
	}
}
