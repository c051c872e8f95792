using System;
using Lucent.Mac.Interop;
using Lucent.Recording;

namespace Lucent.Mac.Identification;

/// <summary>
/// The ACRCloud key in the Keychain — the same item `security add-generic-password -s "Lucent
/// ACRCloud key" -a "acrcloud.com"` writes, so the key can be put there from a terminal.
/// </summary>
public static class SongIdAccount
{
    /// <summary>
    /// These must match the terminal command in the summary, or a key stored from a terminal is not
    /// found.
    /// </summary>
    const string Service = "Lucent ACRCloud key";
    const string Account = "acrcloud.com";
    const string Label = "Lucent: ACRCloud key for song identification";

    /// <summary>
    /// The key, or null when there is none — the Keychain does not answer off macOS.
    /// </summary>
    public static AcrCloudKey Load()
    {
        if (!OperatingSystem.IsMacOS())
        {
            return null;
        }

        try
        {
            var value = Keychain.Read(Service, Account, Label);
            // The item holds the key's text form as UTF-8, the same encoding Save writes.
            return value is null ? null : AcrCloudKey.FromText(System.Text.Encoding.UTF8.GetString(value));
        }
        // A Keychain that cannot be loaded or read is "no key".
        catch (Exception failure) when (
            failure is KeychainException or DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }

    /// <summary>What is stored now — false only where the Keychain does not answer.</summary>
    public static bool Save(AcrCloudKey key)
    {
        try
        {
            Keychain.Write(Service, Account, Label, System.Text.Encoding.UTF8.GetBytes(key.ToText()));
            return true;
        }
        catch (Exception failure) when (
            failure is KeychainException or DllNotFoundException or EntryPointNotFoundException)
        {
            return false;
        }
    }

    /// <summary>Back to no key.</summary>
    public static void Clear()
    {
        try
        {
            // Deleting when no key is stored is not reported as an error to the caller.
            Keychain.Delete(Service, Account);
        }
        catch (Exception failure) when (
            failure is KeychainException or DllNotFoundException or EntryPointNotFoundException)
        {
        }
    }
}
