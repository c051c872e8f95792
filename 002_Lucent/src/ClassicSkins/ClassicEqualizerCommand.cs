namespace Lucent.ClassicSkins;

/// <summary>
/// The equalizer window's own buttons: the ON switch, the PRESETS menu, and closing.
/// </summary>
public enum ClassicEqualizerCommand { ToggleOn, Presets, Close }
