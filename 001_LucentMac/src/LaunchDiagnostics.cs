namespace Lucent.Mac;

/// <summary>
/// How far the last launch got: each step of the start is appended to launch.log in the app's data
/// folder as it passes, so a start that dies before any window shows still leaves word of where.
/// </summary>
public static class LaunchDiagnostics
{
    public const string FileName = "launch.log";

    /// <summary>Starts the log afresh for this launch, noting where the app runs from.</summary>
    public static void Begin(string bundleDir, string dataDir)
    {
        try
        {
            Directory.CreateDirectory(dataDir);
            File.WriteAllText(Path.Combine(dataDir, FileName), string.Empty);
        }
        catch (Exception)
        {
            // A start is never stopped by its own diagnostics.
        }
        Record("launch_started", bundleDir, dataDir);
    }

    /// <summary>Notes that a step was passed, with a detail when there is one.</summary>
    public static void Record(string step, string? detail, string? dataDir)
    {
        if (dataDir is null) return;
        try
        {
            File.AppendAllText(Path.Combine(dataDir, FileName),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {step}{(detail is null ? string.Empty : " " + detail)}{Environment.NewLine}");
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Notes the step where the start failed, with the whole exception.</summary>
    public static void WriteException(string step, Exception exception, string? dataDir) =>
        Record(step, exception.ToString(), dataDir);
}
