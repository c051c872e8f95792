/*
 * Graphics menu handlers pass their settings toggles through ChangeGraphics, and layout helpers
 * rearrange windows: DefaultLayout arranges and saves placements, then redocks on a later
 * dispatcher pass.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Rendering;
using Avalonia.Threading;
using Lucent.Audio;
using Lucent.Library;
using Lucent.Mac.Windows;
using Lucent.Settings;

namespace Lucent.Mac;

public partial class MainWindow : Window
{
    private void GfxHdr(object? s, RoutedEventArgs e) =>
        ChangeGraphics(() => _settings.Hdr = !_settings.Hdr);

    private void GfxFps(object? s, RoutedEventArgs e) =>
        ChangeGraphics(() => _settings.ShowFrameRate = !_settings.ShowFrameRate);

    private void GfxOptions(object? s, RoutedEventArgs e)
    {
        // Fullscreen is left before the popup opens, and toggling only when the popup is closed
        // means a repeat click keeps it open.
        if (_visuals.IsFullscreen) _visuals.ToggleFullscreen();
        if (!OptionsPopup.IsOpen) ToggleOptions();
    }

    private bool IsLinkHost() => _settings.LinkWindows;

    private void DefaultLayout()
    {
        ArrangeFirstTime();
        SavePlacements();
        // Background priority lets pending higher-priority UI work run before redocking.
        Dispatcher.UIThread.Post(() =>
        {
            RedockSmallWindows();
            if (!IsClassic) EnterSingleWindow();
        }, DispatcherPriority.Background);
        Toast.Show(this, "Default layout");
    }

    /// <summary>
    /// Same redocking as DefaultLayout, but run at once, without arranging, saving or a toast.
    /// </summary>
    private void ReDock()
    {
        RedockSmallWindows();
        if (!IsClassic) EnterSingleWindow();
    }
}
