/*
 * Holds the Last.fm sign-in token, kept as UTF-8 bytes in the Keychain under a fixed service and
 * account and cached in memory under a lock. Load reads the Keychain at most once per launch. Save
 * and Clear update both the Keychain and the cache. A failed read counts as signed out.
 */
using System.Text;
using Lucent.Mac.Interop;

namespace Lucent.Mac.Lastfm;

public static class LastfmAccount
{
    private const string Service = "Lucent Last.fm sign-in";
    private const string Account = "last.fm";
    private const string Label = "Lucent: Last.fm sign-in";
    private static readonly object Gate = new();

    /// <summary>
    /// Kept apart from _token so that a missing sign-in (null) is also cached and not read again on
    /// every Load.
    /// </summary>
    private static bool _loaded;
    private static string? _token;

    public static string? Load()
    {
        lock (Gate)
        {
            if (!_loaded)
            {
                _token = Read();
                _loaded = true;
            }
            return _token;
        }
    }

    /// <summary>Keeps the sign-in in the Keychain, and for the rest of this launch.</summary>
    public static void Save(string token)
    {
        // Written before the lock is taken, so if the Keychain write throws, the cached token is
        // left unchanged.
        Keychain.Write(Service, Account, Label, Encoding.UTF8.GetBytes(token));
        lock (Gate)
        {
            _token = token;
            _loaded = true;
        }
    }

    /// <summary>Forgets the sign-in, for this launch and in the Keychain.</summary>
    public static void Clear()
    {
        lock (Gate)
        {
            _token = null;
            // Marked loaded so that a later Load returns null without reading the Keychain, even
            // if the delete below fails.
            _loaded = true;
        }
        Keychain.Delete(Service, Account);
    }

    private static string? Read()
    {
        // Without macOS there is no Keychain, so this returns null, meaning signed out.
        if (!OperatingSystem.IsMacOS()) return null;
        try
        {
            var bytes = Keychain.Read(Service, Account, Label);
            return bytes is not null ? Encoding.UTF8.GetString(bytes) : null;
        }
        catch (Exception ex) when (
            ex is KeychainException or DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }
}
