using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Lucent.Mac.Interop;
using Lucent.Mac.Windows;
using Lucent.Stores;
using WebKitInterop = Lucent.Mac.Interop.WebKit;

namespace Lucent.Mac.Stores;

/// <summary>
/// The macOS Bandcamp sign-in window. A WebKit browser collects the session cookies, and the
/// signed-in user's name is read with them.
/// </summary>
public sealed partial class BandcampSignInWindow : Window
{
    private const string SignInPage = "https://bandcamp.com/login";
    private const string EditMenuTitle = "Edit";

    private static BandcampSignInWindow? _current;
    private static TaskCompletionSource<IReadOnlyList<Cookie>>? _cookieRequest;

    private (string Session, string Username)? Result { get; set; }

    internal BandcampSignInWindow()
    {
        Title = "Sign in to Bandcamp - Lucent";
        Width = 520;
        Height = 720;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = Brushes.White;
        Content = new BrowserHost();
        _current = this;
        // Esc closes it unsigned, as the title bar does; off the Mac the page is blank and there may be no title bar.
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };

        // This runs on every activation. AddEditMenu returns early if an Edit item already exists,
        // so items are not duplicated.
        Activated += (_, _) => AddEditMenu();
        Closed += (_, _) =>
        {
            // This removes the top-level Edit item only when AddEditMenu added it, leaving one that
            // was already present.
            RemoveEditMenu();
            // A newer window may already have replaced _current. Only this window's own entry is
            // cleared.
            if (ReferenceEquals(_current, this))
            {
                _current = null;
            }
        };
    }

    /// <summary>Shows the sign-in browser and resolves once the user is signed in, or the window
    /// is closed (null). Only the two values the app stores ever leave this type.</summary>
    public static async Task<(string Session, string Username)?> SignInAsync(Window? owner)
    {
        BandcampSignInWindow window = new();
        await window.ShowAndWaitAsync(owner);
        // This is null when the window was closed before a session was confirmed.
        return window.Result;
    }

    /// <summary>Removes all website data of every type from WebKit's default data store.</summary>
    public static void ClearBrowserData()
    {
        if (!OperatingSystem.IsMacOS())
        {
            return;
        }

        try
        {
            nint dataStore = ObjC.Send(ObjC.Class("WKWebsiteDataStore"), "defaultDataStore");
            nint types = ObjC.Send(ObjC.Class("WKWebsiteDataStore"), "allWebsiteDataTypes");
            // distantPast as the modified-since date selects data of any age.
            nint distantPast = ObjC.Send(ObjC.Class("NSDate"), "distantPast");
            // The completion block does nothing. The removal is not awaited.
            WebKitInterop.SendVoid(dataStore, "removeDataOfTypes:modifiedSince:completionHandler:", types, distantPast, DoneBlock());
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or TypeInitializationException)
        {
            // Not on macOS.
        }
    }

    private bool _checking;

    private async Task CheckSignedInAsync(nint cookieStore)
    {
        // Navigations can finish in quick succession. This keeps checks from overlapping and stops
        // any checking once a result is set.
        if (_checking || Result is not null)
        {
            return;
        }
        _checking = true;
        try
        {
            List<Cookie> cookies = [.. (await GetCookiesAsync(cookieStore)).Where(AppliesToBandcamp)];
            // Without a non-empty identity cookie there is no session to confirm, so no request is
            // made.
            if (!cookies.Any(cookie => cookie.Name == "identity" && cookie.Value.Length > 0))
            {
                return;
            }
            // This builds a Cookie header from the name=value pairs, e.g. a=1 and b=2 become "a=1;
            // b=2". The same string is returned as the session.
            string header = string.Join("; ", cookies.Select(cookie => cookie.Name + "=" + cookie.Value));
            using BandcampClient client = new(header);
            // The username fetch is what confirms the cookies form a working session. A failure
            // lands in the catch below and browsing continues.
            string username = await client.GetUsernameAsync(CancellationToken.None);
            Result = (header, username);
            // Closing ends ShowDialog, so SignInAsync returns the Result set just above.
            Close();
        }
        catch (Exception ex) when (ex is BandcampSignInException or BandcampPageException or HttpRequestException or JsonException)
        {
            // Not signed in yet, or the fan page shape is unreadable: keep browsing.
        }
        finally
        {
            _checking = false;
        }
    }

    /// <summary>Include cookies set for bandcamp.com itself on its root path only.</summary>
    private static bool AppliesToBandcamp(Cookie cookie)
    {
        // A leading dot is ignored, so ".bandcamp.com" matches but "x.bandcamp.com" does not.
        bool onBandcamp = cookie.Domain.TrimStart('.').Equals("bandcamp.com", StringComparison.OrdinalIgnoreCase);
        // The pattern binds as Path is ("" or "/"), so only root-path cookies pass.
        return onBandcamp && cookie.Path is "" or "/";
    }

    private readonly record struct Cookie(string Name, string Value, string Domain, string Path);

    private static Task<IReadOnlyList<Cookie>> GetCookiesAsync(nint cookieStore)
    {
        // Continuations run asynchronously so the awaiting check never resumes inside the native
        // cookie callback.
        TaskCompletionSource<IReadOnlyList<Cookie>> request = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // Only one cookie request is tracked at a time. OnCookies takes this one and completes it.
        _cookieRequest = request;
        ObjC.SendVoid(cookieStore, "getAllCookies:", CookiesBlock());
        return request.Task;
    }

    /// <summary>The block WebKit calls with the store's cookies, made once.</summary>
    private static unsafe nint CookiesBlock() =>
        _cookiesBlock != 0 ? _cookiesBlock
            : _cookiesBlock = WebKitInterop.GlobalBlock((nint)(delegate* unmanaged<nint, nint, void>)&OnCookies, "v@?@");

    /// <summary>A completion block that does nothing, made once.</summary>
    private static unsafe nint DoneBlock() =>
        _doneBlock != 0 ? _doneBlock
            : _doneBlock = WebKitInterop.GlobalBlock((nint)(delegate* unmanaged<nint, void>)&OnDone, "v@?");

    /// <summary>
    /// The web view's navigation and UI delegate class, defined once: it checks the cookies when
    /// a page finishes and keeps pop-up windows in the same view.
    /// </summary>
    private static unsafe nint DelegateClass()
    {
        if (_delegateClass != 0)
            return _delegateClass;
        _delegateClass = WebKitInterop.DefineClass("LucentBandcampSignInDelegate",
            ("webView:didFinishNavigation:", (nint)(delegate* unmanaged<nint, nint, nint, nint, void>)&OnNavigationFinished, "v@:@@"),
            ("webView:createWebViewWithConfiguration:forNavigationAction:windowFeatures:",
                (nint)(delegate* unmanaged<nint, nint, nint, nint, nint, nint, nint>)&OnNewWindow, "@@:@@@@"));
        WebKitInterop.AddProtocol(_delegateClass, "WKNavigationDelegate");
        WebKitInterop.AddProtocol(_delegateClass, "WKUIDelegate");
        return _delegateClass;
    }

    private static nint _cookiesBlock;
    private static nint _doneBlock;
    private static nint _delegateClass;
    private static bool _editMenuAdded;
    private static readonly (string Title, string Action, string Key)[] EditCommands =
    {
        ("Undo", "undo:", "z"), ("Redo", "redo:", "Z"), ("", "", ""),
        ("Cut", "cut:", "x"), ("Copy", "copy:", "c"), ("Paste", "paste:", "v"), ("Select All", "selectAll:", "a"),
    };

    /// <summary>Removes the Edit menu that AddEditMenu added.</summary>
    private static void RemoveEditMenu()
    {
        if (!OperatingSystem.IsMacOS())
        {
            return;
        }
        try
        {
            nint application = ObjC.Send(ObjC.Class("NSApplication"), "sharedApplication");
            nint appMenu = application == nint.Zero ? nint.Zero : ObjC.Send(application, "mainMenu");
            nint existing = appMenu == nint.Zero ? nint.Zero : ObjC.Send(appMenu, "itemWithTitle:", WebKitInterop.String(EditMenuTitle));
            if (_editMenuAdded && existing != nint.Zero)
            {
                ObjC.SendVoid(appMenu, "removeItem:", existing);
                _editMenuAdded = false;
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or TypeInitializationException)
        {
            // Not on macOS.
        }
    }

    /// <summary>Adds an Edit menu to the main menu, unless one is already there, so the
    /// standard editing shortcuts reach the sign-in browser.</summary>
    private static void AddEditMenu()
    {
        if (!OperatingSystem.IsMacOS())
        {
            return;
        }
        try
        {
            nint application = ObjC.Send(ObjC.Class("NSApplication"), "sharedApplication");
            nint appMenu = application == nint.Zero ? nint.Zero : ObjC.Send(application, "mainMenu");
            // An existing Edit menu is left as it is.
            if (appMenu == nint.Zero || ObjC.Send(appMenu, "itemWithTitle:", WebKitInterop.String(EditMenuTitle)) != nint.Zero)
            {
                return;
            }
            nint editMenu = ObjC.Send(ObjC.Send(ObjC.Class("NSMenu"), "alloc"), "initWithTitle:", WebKitInterop.String(EditMenuTitle));
            foreach ((string title, string action, string key) in EditCommands)
            {
                // An entry with an empty title stands for a separator.
                if (title.Length == 0)
                {
                    ObjC.SendVoid(editMenu, "addItem:", ObjC.Send(ObjC.Class("NSMenuItem"), "separatorItem"));
                    continue;
                }
                nint item = WebKitInterop.Send(
                    ObjC.Send(ObjC.Class("NSMenuItem"), "alloc"),
                    "initWithTitle:action:keyEquivalent:",
                    WebKitInterop.String(title), ObjC.Selector(action), WebKitInterop.String(key));
                ObjC.SendVoid(editMenu, "addItem:", item);
                // The menu keeps its own reference after addItem:, so the alloc reference is
                // released here.
                ObjC.Release(item);
            }
            nint editItem = WebKitInterop.Send(
                ObjC.Send(ObjC.Class("NSMenuItem"), "alloc"),
                "initWithTitle:action:keyEquivalent:",
                WebKitInterop.String(EditMenuTitle), nint.Zero, WebKitInterop.String(string.Empty));
            ObjC.SendVoid(editItem, "setSubmenu:", editMenu);
            ObjC.SendVoid(appMenu, "addItem:", editItem);
            _editMenuAdded = true;
            // The main menu and the item now hold the submenu and the item, so both alloc
            // references are released.
            ObjC.Release(editItem);
            ObjC.Release(editMenu);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or TypeInitializationException)
        {
            // Not on macOS.
        }
    }

    /// <param name="block">The completion block; it carries no state.</param>
    [UnmanagedCallersOnly]
    private static void OnDone(nint block)
    {
    }

    /// <param name="array">The array of cookies in the store.</param>
    [UnmanagedCallersOnly]
    private static unsafe void OnCookies(nint block, nint array)
    {
        List<Cookie> cookies = [];
        try
        {
            nuint count = WebKitInterop.Count(array);
            for (nuint i = 0; i < count; i++)
            {
                nint cookie = WebKitInterop.ObjectAt(array, i);
                cookies.Add(new(
                    WebKitInterop.ReadString(ObjC.Send(cookie, "name")),
                    WebKitInterop.ReadString(ObjC.Send(cookie, "value")),
                    WebKitInterop.ReadString(ObjC.Send(cookie, "domain")),
                    WebKitInterop.ReadString(ObjC.Send(cookie, "path"))));
            }
        }
        catch (Exception)
        {
            // A cookie with an unexpected shape must not abort the callers.
        }
        // The pending request is taken and cleared before completing, so a later callback with no
        // request pending does nothing.
        TaskCompletionSource<IReadOnlyList<Cookie>>? request = _cookieRequest;
        _cookieRequest = null;
        request?.TrySetResult(cookies);
    }

    /// <param name="self">The shared delegate instance.</param>
    /// <param name="selector">webView:didFinishNavigation:</param>
    /// <remarks>Every finished navigation checks the store's cookies for a signed-in session.</remarks>
    [UnmanagedCallersOnly]
    private static void OnNavigationFinished(nint self, nint selector, nint webView, nint navigation)
    {
        try
        {
            nint configuration = ObjC.Send(webView, "configuration");
            nint cookieStore = ObjC.Send(ObjC.Send(configuration, "websiteDataStore"), "httpCookieStore");
            // The delegate runs on WebKit's callback. The check runs on the UI thread and reads
            // _current when it runs, so a window closed in the meantime is skipped.
            Dispatcher.UIThread.Post(async () =>
            {
                BandcampSignInWindow? current = _current;
                if (current is not null)
                {
                    await current.CheckSignedInAsync(cookieStore);
                }
            });
        }
        catch (Exception)
        {
            // The next navigation finish checks again.
        }
    }

    /// <param name="self">The shared delegate instance.</param>
    /// <param name="selector">webView:createWebViewWithConfiguration:forNavigationAction:windowFeatures:</param>
    /// <remarks>Target=_blank navigations are loaded in the same view instead of a new one.</remarks>
    [UnmanagedCallersOnly]
    private static nint OnNewWindow(nint self, nint selector, nint webView, nint configuration, nint action, nint features)
    {
        try
        {
            nint request = ObjC.Send(action, "request");
            if (request != nint.Zero)
            {
                ObjC.Send(webView, "loadRequest:", request);
            }
        }
        catch (Exception)
        {
            // The navigation is dropped.
        }
        // Returning zero tells WebKit no new view was created. The request was loaded into the
        // existing view instead.
        return nint.Zero;
    }
}
