using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
namespace Lucent.Mac.Streaming;

/// <summary>
/// Opens apps and web links by handing them to the system's own "open" tool, which
/// finds the right app by bundle identifier however it's installed.
/// </summary>
internal static class AppOpener
{
    private const string Open = "/usr/bin/open";

    /// <summary>
    /// The name must be a process name without an extension; each returned Process is disposed, and
    /// only the count is kept.
    /// </summary>
    public static bool IsRunning(string name)
    {
        var processes = Process.GetProcessesByName(name);
        foreach (var process in processes) process.Dispose();
        return processes.Length > 0;
    }

    public static Task OpenAppAsync(string bundleId, string missing, CancellationToken cancel) =>
        RunAsync(["-b", bundleId], missing, cancel);

    /// <summary>
    /// With no browser, open picks the system default for the link; otherwise -a names the app to
    /// use.
    /// </summary>
    public static Task OpenWebsiteAsync(string url, string? browser, CancellationToken cancel) =>
        RunAsync(browser is null ? [url] : ["-a", browser, url], $"Lucent couldn't open {url} in your web browser.", cancel);

    private static async Task RunAsync(string[] arguments, string problem, CancellationToken cancel)
    {
        // Standard error is redirected and must be drained, which the lines below do.
        var startInfo = new ProcessStartInfo(Open) { UseShellExecute = false, RedirectStandardError = true };
        foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);

        using var process = Process.Start(startInfo) ?? throw new Lucent.Streaming.RemoteProblem(problem, null);
        // Reading all of standard error first keeps open from blocking on a full pipe before it
        // exits.
        await process.StandardError.ReadToEndAsync(cancel);     // so it can't block with a full pipe
        await process.WaitForExitAsync(cancel);
        // A non-zero exit, for example an unknown bundle identifier, raises the caller's message
        // as a RemoteProblem.
        if (process.ExitCode != 0) throw new Lucent.Streaming.RemoteProblem(problem, null);
    }
}
