/*
 * Appends timestamped error entries to errors.log in the app data folder and hands its tail to the
 * crash reporter. Every read and write takes the Gate lock, so trimming, appending and reading
 * don't overlap within the process, and failures are swallowed so logging can't raise a second
 * error.
 */
using System.Text;
using Avalonia.Threading;

namespace Lucent.Mac;

public static class ErrorLog {
    private static readonly object Gate = new();

    private const long MaxBytes = 262144;

    public static string Path { get; } = System.IO.Path.Combine(Settings.AppDataFolder.Path, "errors.log");

    // Catches exceptions that would otherwise vanish: ones thrown on the UI thread outside a
    // handled event, background-thread crashes, and faulted tasks that are never observed.
    public static void Watch() {
        // Each call subscribes again, so calling Watch twice would write every unhandled exception
        // twice.
        Dispatcher.UIThread.UnhandledException += (_, e) => Write("UI", e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Write("Background", e.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, e) => Write("Task", e.Exception);
    }

    public static void Write(string where, Exception? exception) {
        if (exception == null) return;
        try {
            lock (Gate) {
                Directory.CreateDirectory(Settings.AppDataFolder.Path);
                // Trimming runs before the append, so the file can exceed MaxBytes by up to one
                // entry.
                TrimIfLarge();
                string entry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {where} ({AppInfo.Version}): {exception}{Environment.NewLine}{Environment.NewLine}";
                File.AppendAllText(Path, entry, Encoding.UTF8);
            }
        } catch {
            // Logging must never throw.
        }
    }

    public static void Write(string where, string message) {
        try {
            lock (Gate) {
                Directory.CreateDirectory(Settings.AppDataFolder.Path);
                TrimIfLarge();
                string entry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {where} ({AppInfo.Version}): {message}{Environment.NewLine}{Environment.NewLine}";
                File.AppendAllText(Path, entry, Encoding.UTF8);
            }
        } catch {
        }
    }

    // The most recent entries, for the crash report.
    public static string ReadTail(int maxChars) {
        try {
            lock (Gate) {
                if (!File.Exists(Path)) return string.Empty;
                string text = File.ReadAllText(Path, Encoding.UTF8).Trim();
                // Keeps the last maxChars characters and prefixes an ellipsis, so the result can
                // be one character longer than maxChars.
                return text.Length <= maxChars ? text : "…" + text[^maxChars..];
            }
        } catch {
            return string.Empty;
        }
    }

    private static void TrimIfLarge() {
        FileInfo file = new(Path);
        if (!file.Exists || file.Length <= MaxBytes) return;
        string text = File.ReadAllText(Path, Encoding.UTF8);
        // Keeps the later half by character count: a 300,000-character file is cut to its last
        // 150,000, so the newest entries survive.
        File.WriteAllText(Path, text[(text.Length / 2)..], Encoding.UTF8);
    }
}
