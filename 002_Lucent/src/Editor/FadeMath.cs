namespace Lucent.Editor;

using System;
using System.Collections.Generic;

/// <summary>How a fade gets louder from nothing until full volume.</summary>
/// <remarks>
/// A fade out runs the same curves with the clock turned backwards, so a fast or a slow start
/// trades places with the other there.
/// </remarks>
public enum FadeShape
{
	Linear,
	/// <summary>Louder almost as soon as it starts, then climbs the rest of the way slowly.</summary>
	FastStart,
	/// <summary>Stays quiet a while, then climbs quickly at the end.</summary>
	SlowStart,
	/// <summary>The middle of an S, slow to start and slow to finish, with the fastest climb in the middle.</summary>
	SCurve,
	/// <summary>Bends the opposite way, so two copies of the signal summed stay at a steady loudness all the way through a crossfade.</summary>
	EqualPower
}

public static class FadeShapes
{
	/// <summary>
	/// Listed in the order they are offered, which is the order the enum declares them.
	/// </summary>
	public static IReadOnlyList<FadeShape> All { get; } =
		[FadeShape.Linear, FadeShape.FastStart, FadeShape.SlowStart, FadeShape.SCurve, FadeShape.EqualPower];

	/// <summary>
	/// Any value without a name of its own falls to the last arm and reads as S-curve.
	/// </summary>
	public static string Title(FadeShape shape) => shape switch
	{
		FadeShape.Linear => "Linear",
		FadeShape.FastStart => "Fast start",
		FadeShape.SlowStart => "Slow start",
		FadeShape.EqualPower => "Equal power",
		_ => "S-curve"
	};

	/// <summary>
	/// The volume a fade is at, from 0 (silent) to 1 (full).
	/// </summary>
	/// <remarks>
	/// <paramref name="t"/> is how far through the fade this moment is: 0 at the very start, 1 at
	/// the end. <paramref name="rising"/> is true for a fade in (silence first, so 0 is quiet),
	/// false for a fade out (full volume first, so 0 is the end and full is the start). Working out
	/// how far through a particular fade something sits, from its position and length, is left to
	/// whoever calls this.
	/// <para>
	/// A fade out runs the clock the other way through the same curves, and a fast start there uses
	/// the curve a slow start uses going up, and the other way around, so that a fast start drops
	/// quickly at the beginning in both directions.
	/// </para>
	/// </remarks>
	public static double Gain(double t, bool rising, FadeShape shape)
	{
		// Anything outside the fade is held at its end value, so 1.7 gives full volume going in,
		// and -0.2 gives full volume going out.
		t = Math.Clamp(t, 0, 1);
		// From here on, up is 0 where the fade is silent and 1 where it is full, whichever way it
		// runs.
		var up = rising ? t : 1 - t;
		// Going out, the two quadratic curves swap, so a fast start still moves quickly at the
		// beginning of the fade as heard: at t 0.1, a fade out with FastStart gives 0.81, where
		// SlowStart would give 0.99.
		var fast = rising ? FadeShape.FastStart : FadeShape.SlowStart;
		var slow = rising ? FadeShape.SlowStart : FadeShape.FastStart;
		return shape switch
		{
			FadeShape.Linear => up,
			_ when shape == fast => 1 - (1 - up) * (1 - up),
			_ when shape == slow => up * up,
			FadeShape.EqualPower => Math.Sin(Math.PI / 2 * up),
			_ => .5 - .5 * Math.Cos(Math.PI * up)
		};
	}
}

/// <summary>A place that asks for a fade, meaning a clip, whether it fades in or out there, and the shape.</summary>
public sealed record FadeSpot(int Clip, bool FadeIn, bool Crossfade, FadeShape Shape);
