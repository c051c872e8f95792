/*
 * Supplies the editor's fonts: a theme-resolved interface font and a fixed monospace family.
 */
using Avalonia.Controls;
using Avalonia.Media;

namespace Lucent.Mac.Editor;

internal static class EditorFonts
{
    /// <summary>
    /// Falls back to FontFamily.Default when "UiFont" is missing for the control's theme variant or
    /// isn't a FontFamily.
    /// </summary>
    public static FontFamily Ui(Control control) =>
        control.TryFindResource("UiFont", control.ActualThemeVariant, out var font) && font is FontFamily family ? family : FontFamily.Default;

    public static readonly FontFamily Mono = new("Menlo, Consolas, monospace");
}
