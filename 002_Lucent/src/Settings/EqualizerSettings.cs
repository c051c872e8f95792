using Lucent.Audio;

namespace Lucent.Settings;

/// <summary>
/// The equalizer as the user left it: on or off, its layout of bands, each band's gain, the
/// preamp, the preset chosen and the presets saved. Kept inside <see cref="AppSettings"/>.
/// </summary>
public sealed class EqualizerSettings
{
    public bool Enabled { get; set; } = true;

    /// <summary>How many bands the sliders show; the classic ten unless another layout is chosen.</summary>
    public int BandCount { get; set; } = EqualizerBands.Classic.Count;

    /// <summary>The gain in dB of each band, one for each of <see cref="BandCount"/>.</summary>
    public List<double> Gains { get; set; } = [.. new double[EqualizerBands.Classic.Count]];

    public double PreampDb { get; set; }

    /// <summary>The preset the gains came from, or null once a slider has moved them.</summary>
    public string? PresetName { get; set; }

    /// <summary>Where the window was last, or null to place it beside the player.</summary>
    public double? WindowLeft { get; set; }
    public double? WindowTop { get; set; }

    public List<SavedEqualizerPreset> CustomPresets { get; set; } = new();
}
