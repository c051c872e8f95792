using System.Collections.Generic;
using System.Linq;

namespace Lucent.Editor.Dsp;

/// <summary>One band of the EQ: a shape, where it sits, how wide, how loud.</summary>
public sealed class EqBand
{
	public FilterShape Shape { get; set; }
	public double Frequency { get; set; } = 1000;
	public double Q { get; set; } = 1;
	public double GainDb { get; set; }
	public bool Enabled { get; set; } = true;

	/// <summary>
	/// A shallow copy is enough, because every property is a value type.
	/// </summary>
	public EqBand Clone() => (EqBand)MemberwiseClone();

	public bool HasGain => Shape is FilterShape.Peak or FilterShape.LowShelf or FilterShape.HighShelf;

	/// <summary>
	/// Gain within 0.01 dB counts as flat. Pass filters are active whenever they are enabled.
	/// </summary>
	public bool IsActive => Enabled && (!HasGain || System.Math.Abs(GainDb) > 0.01);

	/// <summary>Seven bands: five that shape the sound, and a high-pass and a low-pass at the edges, off until wanted.</summary>
	public static List<EqBand> Defaults() =>
	[
		new EqBand { Shape = FilterShape.HighPass, Frequency = 30, Q = .707, Enabled = false },
		new EqBand { Shape = FilterShape.LowShelf, Frequency = 100, Q = .707 },
		new EqBand { Shape = FilterShape.Peak, Frequency = 400, Q = 1 },
		new EqBand { Shape = FilterShape.Peak, Frequency = 1500, Q = 1 },
		new EqBand { Shape = FilterShape.Peak, Frequency = 5000, Q = 1 },
		new EqBand { Shape = FilterShape.HighShelf, Frequency = 10000, Q = .707 },
		new EqBand { Shape = FilterShape.LowPass, Frequency = 20000, Q = .707, Enabled = false }
	];

	/// <summary>
	/// Copies each band, so edits to the new list leave the source list's bands unchanged.
	/// </summary>
	public static List<EqBand> CloneAll(IEnumerable<EqBand> bands) => bands.Select(b => b.Clone()).ToList();
}
