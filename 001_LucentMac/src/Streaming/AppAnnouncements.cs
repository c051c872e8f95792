using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Lucent.Mac.Interop;
namespace Lucent.Mac.Streaming;

/// <summary>
/// The distributed notifications Spotify and Music announce when something changes -
/// the only way to notice a track change from out here, since neither has a player
/// with a reporting interface to accept.
/// </summary>
internal static unsafe partial class AppAnnouncements
{
    public const string Spotify = "com.spotify.client.PlaybackStateChanged";
    public const string Music = "com.apple.Music.playerInfo";

    private const string Runtime = "/usr/lib/libobjc.A.dylib";

    // A UnmanagedCallersOnly method has to be a static function, so handlers are added by
    // one shared callback that works out which notification arrived.
    private static readonly object Lock = new();
    /// <summary>
    /// Each name maps to one combined delegate, so several handlers can share a single
    /// notification.
    /// </summary>
    private static readonly Dictionary<string, EventHandler> Listeners = [];
    /// <summary>
    /// Tracks which names are already registered with the system, so each name is observed only
    /// once.
    /// </summary>
    private static readonly HashSet<string> Observed = [];
    private static nint _observer;

    public static void Listen(string name, EventHandler handler)
    {
        if (handler is null) return;

        lock (Lock)
        {
            Listeners[name] = (EventHandler)Delegate.Combine(Listeners.GetValueOrDefault(name), handler);
            // A repeated name only gains another handler; it is not registered a second time.
            if (!Observed.Add(name)) return;

            // A failure to register is swallowed, but the name stays in Observed, so it is not
            // tried again.
            try { Observe(name); }
            catch (Exception) { }
        }
    }

    public static void StopListening(string name, EventHandler handler)
    {
        // Removing the last handler leaves a null entry in the dictionary. The name stays
        // observed, so later announcements still arrive and are ignored.
        lock (Lock) Listeners[name] = (EventHandler)Delegate.Remove(Listeners.GetValueOrDefault(name), handler);
    }

    /// <summary>
    /// Registers the one shared observer for the name with the distributed notification center;
    /// the observer is made on first use, an instance of a class whose only method is OnAnnounced.
    /// </summary>
    private static void Observe(string name)
    {
        if (_observer == 0)
        {
            ObjC.Subclass("LucentAppAnnouncements", "NSObject",
                ("announced:", (nint)(delegate* unmanaged<nint, nint, nint, void>)&OnAnnounced, "v@:@"));
            _observer = ObjC.New("LucentAppAnnouncements");
        }
        nint center = ObjC.Send(ObjC.Class("NSDistributedNotificationCenter"), "defaultCenter");
        void_objc_msgSend_IntPtr_IntPtr_IntPtr_IntPtr(center, ObjC.Selector("addObserver:selector:name:object:"),
            _observer, ObjC.Selector("announced:"), WebKit.String(name), 0);
    }

    [UnmanagedCallersOnly]
    private static void OnAnnounced(nint self, nint selector, nint notification)
    {
        try
        {
            string name = WebKit.ReadString(ObjC.Send(notification, "name"));
            EventHandler? handler;
            // The delegate is read under the lock but invoked outside it, so a handler that calls
            // Listen or StopListening cannot deadlock.
            lock (Lock) handler = Listeners.GetValueOrDefault(name);
            // Handlers run on whatever thread delivers the notification, with a null sender.
            handler?.Invoke(null, EventArgs.Empty);
        }
        catch (Exception) { }
    }

    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    private static partial void void_objc_msgSend_IntPtr_IntPtr_IntPtr_IntPtr(nint receiver, nint selector, nint first, nint second, nint third, nint fourth);
}
