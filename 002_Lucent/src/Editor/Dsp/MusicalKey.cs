using System;

namespace Lucent.Editor.Dsp;

/// <summary>
/// The key a sound is in: a tonic pitch class and a mode, with how sure the detector was of it.
/// </summary>
public readonly record struct MusicalKey(int Tonic, bool IsMinor, double Confidence)
{
	/// <summary>
	/// Major tonics are spelled with flats and minor tonics with sharps, except E♭ and B♭.
	/// </summary>
	private static readonly string[] MajorNames = ["C", "D♭", "D", "E♭", "E", "F", "F♯", "G", "A♭", "A", "B♭", "B"];
	private static readonly string[] MinorNames = ["C", "C♯", "D", "E♭", "E", "F", "F♯", "G", "G♯", "A", "B♭", "B"];

	/// <summary>How it reads: D♭ major, C♯ minor -- each tonic spelled the conventional way for its mode.</summary>
	public string Name => $"{Note} {(IsMinor ? "minor" : "major")}";

	/// <summary>As written in tags: Ab, F#m, Dm.</summary>
	public string TagText => Note.Replace("♯", "#").Replace("♭", "b") + (IsMinor ? "m" : "");

	/// <summary>The Camelot code: 1A..12A for minor keys, 1B..12B for major ones.</summary>
	public string Camelot
	{
		get
		{
			// The Camelot wheel numbers a minor key with its relative major: A minor is 8A beside C major's 8B.
			var major = IsMinor ? (Tonic + 3) % 12 : Tonic;
			// C major (0) gives 8, so 8B. G (7) gives 57 % 12 = 9, so 9B. A minor moves to C (0),
			// so 8A.
			var wheel = (8 + 7 * major) % 12; // (8 + 7m) mod 12 maps semitones to the 12 numbers
			// The wheel runs 1..12, so 0 is shown as 12.
			return $"{(wheel == 0 ? 12 : wheel)}{(IsMinor ? "A" : "B")}";
		}
	}

	/// <summary>Clear of random keyings: the best profile beats the runner-up by this much.</summary>
	public const double SureConfidence = 0.08;

	public bool IsSure => Confidence >= SureConfidence;

	/// <summary>
	/// Tonic must lie in 0..11, or the lookup throws.
	/// </summary>
	private string Note => (IsMinor ? MinorNames : MajorNames)[Tonic];

	public override string ToString() => $"{Name} ({Camelot})";
}
