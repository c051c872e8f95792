/*
 * Turns an exception chain into a report that can be serialized and then into a Sentry event
 * object. FromException walks the chain from the outermost exception inward and records a type, a
 * scrubbed message and stack frames for each entry. ToSentryEvent reverses both the exception
 * order and the frame order. It adds platform details taken from a CrashReportHost, reading
 * Platform, SystemVersion and GraphicsCards through delegates. Each delegate call is guarded, so a
 * failing probe yields "unknown" instead of aborting the report.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace Lucent.Diagnostics;

public sealed class CrashReport
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public DateTime Time { get; set; } = DateTime.UtcNow;
    public string Kind { get; set; } = "Unhandled exception";
    public string Version { get; set; } = string.Empty;
    public double Uptime { get; set; }
    public List<CrashException> Exceptions { get; set; } = [];
    public string RecentErrors { get; set; } = string.Empty;
    public string SystemLog { get; set; } = string.Empty;

    public static CrashReport FromException(Exception exception)
    {
        var report = new CrashReport();
        // The chain goes outermost first. For an AggregateException with children, only the first
        // child is followed and its siblings are dropped. Collection stops at six entries, which
        // also bounds self-referencing chains. Example: an AggregateException wrapping two
        // IOExceptions yields the aggregate, then the first IOException, then that IOException's
        // inner exception.
        for (Exception? current = exception; current is not null && report.Exceptions.Count < 6; current = current is AggregateException inner && inner.InnerExceptions is { Count: > 0 } children ? children[0] : current.InnerException)
        {
            report.Exceptions.Add(CrashException.From(current));
        }
        // Process.StartTime is local time, so it is subtracted from DateTime.Now rather than
        // UtcNow. If the process query throws, Uptime stays 0.
        try { report.Uptime = (DateTime.Now - Process.GetCurrentProcess().StartTime).TotalSeconds; } catch { }
        return report;
    }

    public JsonObject ToSentryEvent(CrashReportHost host)
    {
        var values = new JsonArray();
        // Exceptions were captured outermost first, so iterating backwards puts the innermost
        // cause first in "values".
        for (int i = Exceptions.Count - 1; i >= 0; i--)
        {
            var exception = Exceptions[i];
            var frames = new JsonArray();
            // StackTrace lists the most recent call first, so reversing puts the most recent call
            // last.
            for (int j = exception.Frames.Count - 1; j >= 0; j--) frames.Add(exception.Frames[j].ToSentryFrame());
            // Every exception is marked unhandled, and the report's Kind is used as the mechanism
            // type.
            var entry = new JsonObject { ["type"] = exception.Type, ["value"] = exception.Message, ["mechanism"] = new JsonObject { ["type"] = Kind, ["handled"] = false } };
            // A "stacktrace" key is only emitted when at least one frame survived capture.
            if (frames.Count > 0) entry["stacktrace"] = new JsonObject { ["frames"] = frames };
            values.Add(entry);
        }
        // Uptime is rounded to whole seconds. The two text extras are only added when they are
        // non-empty.
        var extra = new JsonObject { ["uptime_seconds"] = Math.Round(Uptime) };
        if (RecentErrors.Length > 0) extra["recent_errors"] = RecentErrors;
        if (SystemLog.Length > 0) extra["system_crash_log"] = SystemLog;

        return new JsonObject
        {
            ["event_id"] = Id,
            ["timestamp"] = Time.ToString("o"),
            ["platform"] = "csharp",
            ["level"] = "fatal",
            ["release"] = "lucent@" + Version,
            ["environment"] = "production",
            ["user"] = new JsonObject { ["ip_address"] = null },
            ["sdk"] = new JsonObject { ["name"] = "lucent", ["version"] = Version, ["settings"] = new JsonObject { ["infer_ip"] = "never" } },
            ["tags"] = new JsonObject { ["platform"] = host.Platform, ["kind"] = Kind },
            ["contexts"] = new JsonObject { ["os"] = new JsonObject { ["name"] = host.Platform, ["version"] = Safe(host.SystemVersion) }, ["gpu"] = new JsonObject { ["name"] = Safe(host.GraphicsCards) }, ["runtime"] = new JsonObject { ["name"] = ".NET", ["version"] = Environment.Version.ToString() }, ["device"] = new JsonObject { ["arch"] = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant() }, ["app"] = new JsonObject { ["app_name"] = "Lucent", ["app_version"] = Version } },
            ["exception"] = new JsonObject { ["values"] = values },
            ["extra"] = extra,
        };
    }

    /// <summary>
    /// Invokes a host probe lazily and scrubs its text. Any exception from the probe or the
    /// scrubber becomes "unknown".
    /// </summary>
    private static string Safe(Func<string> read) { try { return CrashReportScrubber.Scrub(read()); } catch { return "unknown"; } }
}

public sealed class CrashException
{
    public string Type { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public List<CrashFrame> Frames { get; set; } = [];

    public static CrashException From(Exception exception)
    {
        // FullName can be null for some generic types, so Name is the fallback.
        var crash = new CrashException { Type = exception.GetType().FullName ?? exception.GetType().Name, Message = CrashReportScrubber.Scrub(exception.Message) };
        try
        {
            // StackTrace is built with file info so file and line numbers can be read, and only
            // the first 80 frames are kept. An exception partway through keeps the frames gathered
            // so far.
            foreach (var frame in new StackTrace(exception, true).GetFrames().Take(80))
            {
                var method = frame.GetMethod();
                // Frames whose method cannot be resolved are skipped rather than recorded as blank
                // entries.
                if (method is null) continue;
                string? module = method.Module.Assembly.GetName().Name;
                // A null DeclaringType leaves Function as ".Method". Backslashes become slashes so
                // Path.GetFileName strips the directory on any OS; for example, "C:\src\A.cs"
                // becomes "A.cs". Line numbers of 0 or below become null. InApp is set when the
                // assembly name starts with "Lucent", compared ordinally.
                crash.Frames.Add(new CrashFrame { Function = method.DeclaringType?.FullName + "." + method.Name, Module = module, File = frame.GetFileName()?.Replace('\\', '/') is { } file ? Path.GetFileName(file) : null, Line = frame.GetFileLineNumber() is > 0 and var line ? line : null, InApp = module?.StartsWith("Lucent", StringComparison.Ordinal) == true });
            }
        }
        catch { }
        return crash;
    }
}

public sealed class CrashFrame
{
    public string Function { get; set; } = string.Empty;
    public string? Module { get; set; }
    public string? File { get; set; }
    public int? Line { get; set; }
    public bool InApp { get; set; }
    /// <summary>
    /// Optional keys are omitted instead of being written as null.
    /// </summary>
    public JsonObject ToSentryFrame()
    {
        var frame = new JsonObject { ["function"] = Function, ["in_app"] = InApp };
        if (Module is not null) frame["package"] = Module;
        if (File is not null) frame["filename"] = File;
        if (Line is not null) frame["lineno"] = Line;
        return frame;
    }
}

/// <summary>
/// Carries the platform name, version and lazily evaluated probes supplied by the hosting app.
/// </summary>
public sealed class CrashReportHost
{
    public required string Platform { get; init; }
    public required string Version { get; init; }
    /// <summary>
    /// These are called through Safe, so they may throw without breaking report creation.
    /// </summary>
    public required Func<string> SystemVersion { get; init; }
    public required Func<string> GraphicsCards { get; init; }
    public required Func<int, string> RecentErrors { get; init; }
    public required Func<DateTime, IEnumerable<CrashReport>> FindSystemCrashes { get; init; }
}
