using System;
using System.Text;
using Lucent.Mac.Interop;

namespace Lucent.Mac.Streaming;

/// <summary>
/// What the user signed in with, kept in the Keychain, so that it survives a
/// relaunch.
/// </summary>
public static class SpotifyAccount
{
    const string Service = "Lucent Spotify sign-in";
    const string Account = "spotify.com";
    const string Label = "Lucent: Spotify sign-in";

    /// <summary>
    /// Gate guards _loaded and _token together, so a reader never sees one changed without the
    /// other.
    /// </summary>
    static readonly object Gate = new object();
    static bool _loaded;
    static string _token;

    /// <summary>The key from an earlier sign-in, or null.</summary>
    public static string Load()
    {
        lock (Gate)
        {
            // The Keychain is read at most once per launch. After that a null means "signed out",
            // not "not read yet".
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
        // The Keychain is written first, so if Write throws, this launch keeps the token it had.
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
            // Marked loaded so Load returns null straight away, even if the delete below fails.
            _loaded = true;
        }
        Keychain.Delete(Service, Account);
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
