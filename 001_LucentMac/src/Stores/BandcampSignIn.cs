using System;
using System.Text;
using Lucent.Mac.Interop;

namespace Lucent.Mac.Stores;

/// <summary>
/// The Cookie: header from Bandcamp's own login window -- the session cookies
/// (carrying the account) off `bandcamp.com`, kept in the Keychain so that
/// what happened in that window is remembered across launches, with no file
/// and no permission of its own.
/// </summary>
public static class BandcampSignIn
{
    const string Service = "Lucent Bandcamp sign-in";
    const string Account = "bandcamp.com";
    const string Label = "Lucent: Bandcamp sign-in";

    /// <summary>
    /// Gate guards _loaded and _cookies together, and every member that touches them takes it, so a
    /// reader never sees one changed without the other.
    /// </summary>
    static readonly object Gate = new object();
    static bool _loaded;
    static string _cookies;

    /// <summary>
    /// The Cookie: header from a previous sign-in, or null when there wasn't
    /// one.
    /// </summary>
    public static string Load()
    {
        lock (Gate)
        {
            // Read runs at most once per launch. After that a null means "no sign-in" rather than
            // "not read yet", which is why _loaded is kept apart from _cookies.
            if (!_loaded)
            {
                _cookies = Read();
                _loaded = true;
            }

            return _cookies;
        }
    }

    public static void Save(string cookies)
    {
        // The Keychain is written before the cached copy changes, so if Write throws, this launch
        // keeps the cookies it had.
        Keychain.Write(Service, Account, Label, Encoding.UTF8.GetBytes(cookies));
        lock (Gate)
        {
            _cookies = cookies;
            _loaded = true;
        }
    }

    /// <summary>Forgets the sign-in, for this launch and in the Keychain.</summary>
    public static void Clear()
    {
        lock (Gate)
        {
            _cookies = null;
            // Marked loaded so a later Load returns null without asking the Keychain, even if the
            // delete below fails.
            _loaded = true;
        }
        Keychain.Delete(Service, Account);
    }

    /// <summary>
    /// Uses these cookies for this launch only -- not written back to the
    /// Keychain: a one-off attempt has no business overwriting what worked before.
    /// </summary>
    internal static void UseForPreview(string cookies)
    {
        lock (Gate)
        {
            _cookies = cookies;
            _loaded = true;
        }
    }

    static string Read()
    {
        // Anywhere but macOS there is no Keychain, and that reads as no sign-in.
        if (!OperatingSystem.IsMacOS())
            return null;

        // The Keychain's own defaults reach any signed-in copy of the app, so a
        // miss here is the normal case while the sign-in is still waiting for the
        // store to allow it (swcd's -34018 is `errSecMissingEntitlement`), and a
        // fault the framework resolves at call time must not be fatal for that.
        try
        {
            var bytes = Keychain.Read(Service, Account, Label);
            return bytes == null ? null : Encoding.UTF8.GetString(bytes);
        }
        catch (Exception ex) when (
            ex is KeychainException or DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }
}
