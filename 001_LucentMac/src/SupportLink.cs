using System;
using System.Diagnostics;

namespace Lucent.Mac;

/// <summary>
/// The single place the app asks for support, so the address is written once.
/// </summary>
public static class SupportLink
{
    public const string Url = "https://buymeacoffee.com/sample-creator";

    /// <summary>Opens the support page in the default browser. A failed launch is swallowed on purpose:
    /// support is a bonus, not a gate, and a blocked handler is not worth a modal.</summary>
    public static void Open()
    {
        // UseShellExecute is needed for a URL to open in the default browser instead of being run
        // as a program.
        try { Process.Start(new ProcessStartInfo(Url) { UseShellExecute = true }); }
        catch (Exception) { /* best-effort */ }
    }
}
