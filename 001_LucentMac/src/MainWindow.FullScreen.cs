using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using Lucent.Mac.Windows;

namespace Lucent.Mac;

/// <summary>
/// Lucent's own full screen on the Mac, with tidying and resetting the layout, offered from the window's menus.
/// </summary>
public partial class MainWindow
{
    void SetUpLucentFullScreen()
    {
        LucentFullScreen.IsOn = () => _settings.LucentFullScreen;
        LucentFullScreen.Toggle = ToggleLucentFullScreen;
        LucentFullScreen.Tidy = TidyLayout;
        LucentFullScreen.Reset = ResetLayout;
        // The player counts as enlarged only in a normal, tall window with a player height of 400
        // or more.
        LucentFullScreen.PlayerEnlarged = () => _settings.PlayerHeight >= 400 && Height > 500 && WindowState == WindowState.Normal;
        LucentFullScreen.NormalPlayerSize = NormalPlayerSize;
        // Lucent's full screen covers only this window, the library and the playlist window.
        LucentFullScreen.Covers = window => ReferenceEquals(window, this) || ReferenceEquals(window, _libraryWindow) || ReferenceEquals(window, _queue);
        _snapper.Swapped += RememberSwap;
        if (WindowToggles.ContextMenu is { } chipMenu)
        {
            LucentFullScreen.AddTo(chipMenu, this);
        }
        LucentFullScreen.AddTo(NowPlayingMenu, this);
        var playerMenu = new ContextMenu();
        LucentFullScreen.AddTo(playerMenu, this);
        LucentPlayer.ContextMenu = playerMenu;
        TitleBar.AddHandler(PointerPressedEvent, OnTitleBarPressed, Avalonia.Interactivity.RoutingStrategies.Tunnel, handledEventsToo: false);
        // This class handler runs for every window that opens from now on, so each gets
        // size and close handlers.
        Window.WindowOpenedEvent.AddClassHandler<Window>((window, _) =>
        {
            window.SizeChanged += OnAnyWindowSizeChanged;
            window.Closed += OnAnyWindowClosed;
        });
        Window.WindowOpenedEvent.AddClassHandler<Window>(PreserveTileContent);
    }
}
