using System.Diagnostics;

namespace Lucent.Tests;

/// <summary>Starts the Python stand-ins in stubs/, each of which prints the address it answers on as its first line.</summary>
internal static class StandIn
{
    /// <summary>Starts stubs/<paramref name="script"/> with python3 and <paramref name="args"/>, and reads its first line; the rest of its output is left to read.</summary>
    public static Process Start(string script, out string address, params string[] args)
    {
        string path = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs", script));
        var process = Process.Start(new ProcessStartInfo("python3", [path, .. args]) { RedirectStandardOutput = true })!;
        address = process.StandardOutput.ReadLine()!;
        return process;
    }
}
