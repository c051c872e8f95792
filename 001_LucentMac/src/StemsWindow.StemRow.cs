using Lucent.Mac.Editor;

namespace Lucent.Mac;

public partial class StemsWindow
{
	private sealed partial class StemRow
	{
		/// <summary>The instrument's waveform, filled brighter while it is heard.</summary>
		public StemWaveform Waveform { get; }
	}
}
