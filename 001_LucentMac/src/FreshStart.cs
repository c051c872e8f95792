using Lucent.Settings;

namespace Lucent.Mac;

/// <summary>
/// Starting Lucent as if for the first time: when LUCENT_FRESH_START is set, the app's data folder is
/// moved aside (kept beside it, with the time in its name) before anything reads it.
/// </summary>
public static class FreshStart
{
    public static void Apply()
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("LUCENT_FRESH_START"))) return;
        string folder = AppDataFolder.Path.TrimEnd(Path.DirectorySeparatorChar);
        if (!Directory.Exists(folder)) return;
        Directory.Move(folder, $"{folder} before fresh start {DateTime.Now:yyyy-MM-dd HH.mm.ss}");
    }
}
