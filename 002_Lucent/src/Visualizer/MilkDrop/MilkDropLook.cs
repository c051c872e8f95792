namespace Lucent.Visualizer.MilkDrop;

/// <summary>
/// Deliberately outside app settings: this is a process rendering choice, and
/// the settings type's public members are part of its test surface.
/// </summary>
public static class MilkDropLook
{
    /// <summary>
    /// Whether MilkDrop presets are allowed to break the original 1.04
    /// renderer's brightness cap. One switch for both paths: the CPU
    /// interpretation in <c>MilkDropEngine</c> (the real strength), and the
    /// GPU path in <c>MilkDrop.wgsl</c> where it is a cosmetic fractional
    /// correction.
    /// </summary>
    public static bool Modern { get; set; } = true;

    /// <summary>Whether a preset's own programme may take the frame past the clamp the originals apply at one.</summary>
    public static bool BringsIntoLight(PresetSource source) =>
        source.IsMilkDrop && Modern;
}
