/*
 * Reads keyboard and mouse state and drives the shared NSApplication and a window's NSWindow
 * through Objective-C message sends. Every public member first checks OperatingSystem.IsMacOS, so
 * on other platforms the queries return false and the commands do nothing. CoverScreen raises a
 * window above the menu bar and stretches it over its screen's frame. Uncovering only lowers the
 * level again.
 */
using Avalonia.Controls;
using Avalonia.Platform;

namespace Lucent.Mac.Interop;

internal static class AppKit
{
    /// <summary>
    /// Bit tested against the NSEvent modifierFlags value in IsCommandDown.
    /// </summary>
    private const long CommandKeyMask = 1 << 20;

    /// <summary>
    /// Passed to setPresentationOptions: when hiding; passing 0 instead turns the options off
    /// again.
    /// </summary>
    private const ulong AutoHideDockAndMenuBarOptions = 5; // 1 + 4
    private const ulong AboveMenuBarLevel = 25;
    private const ulong NormalLevel = 0;
    private const ulong FloatingLevel = 3;

    public static bool IsCommandDown
    {
        get
        {
            // Queried on the NSEvent class, so it reads the current state without needing an event
            // object.
            if (!OperatingSystem.IsMacOS()) return false;
            return (ObjC.Send(ObjC.Class("NSEvent"), "modifierFlags") & CommandKeyMask) != 0;
        }
    }

    public static bool IsMouseDown
    {
        get
        {
            if (!OperatingSystem.IsMacOS()) return false;
            // Only the lowest bit of pressedMouseButtons is tested.
            return (ObjC.Send(ObjC.Class("NSEvent"), "pressedMouseButtons") & 1) != 0;
        }
    }

    /// <summary>
    /// Each of these selectors takes a sender argument, which SendToApp fills with nint.Zero.
    /// </summary>
    public static void ShowAboutPanel() => SendToApp("orderFrontStandardAboutPanel:");

    public static void HideApp() => SendToApp("hide:");

    public static void HideOtherApps() => SendToApp("hideOtherApplications:");

    public static void ShowAllApps() => SendToApp("unhideAllApplications:");

    public static void AutoHideDockAndMenuBar(bool hide)
    {
        if (!OperatingSystem.IsMacOS()) return;
        try
        {
            var application = ObjC.Send(ObjC.Class("NSApplication"), "sharedApplication");
            ObjC.SendVoid(application, "setPresentationOptions:",
                hide ? AutoHideDockAndMenuBarOptions : 0UL);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
        }
    }

    public static void CoverScreen(Window window, bool cover)
    {
        // Returns quietly when there is no native handle or its NSWindow pointer is zero.
        if (!OperatingSystem.IsMacOS()
            || window.TryGetPlatformHandle() is not IMacOSTopLevelPlatformHandle { NSWindow: var nsWindow }
            || nsWindow == nint.Zero)
            return;

        try
        {
            if (!cover)
            {
                // Uncovering resets only the level: Topmost picks floating or normal, and the
                // frame set while covering is kept.
                ObjC.SendVoid(nsWindow, "setLevel:", window.Topmost ? FloatingLevel : NormalLevel);
                return;
            }

            var screen = ObjC.Send(nsWindow, "screen");
            // A window with no screen has no frame to cover, so nothing is changed.
            if (screen == nint.Zero) return;

            ObjC.SendVoid(nsWindow, "setLevel:", AboveMenuBarLevel);
            // The window's frame becomes the screen's whole frame, so it spans the menu bar area
            // as well.
            ObjC.SendVoid(nsWindow, "setFrame:display:",
                ObjC.ReadValue<ObjC.CGRect>(screen, "frame"), true);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
        }
    }

    private static void SendToApp(string selector)
    {
        if (!OperatingSystem.IsMacOS()) return;
        var application = ObjC.Send(ObjC.Class("NSApplication"), "sharedApplication");
        ObjC.SendVoid(application, selector, nint.Zero);
    }
}
