namespace Lucent.Settings;

/// <summary>
/// An equalizer curve the user saved under a name: the gain at each band's centre.
/// </summary>
public sealed class SavedEqualizerPreset
{
    public string Name { get; set; } = "";

    /// <summary>The bands' centres in hertz, one for each gain.</summary>
    public List<double> Frequencies { get; set; } = new();

    /// <summary>The gain in dB at each frequency.</summary>
    public List<double> Gains { get; set; } = new();
}
