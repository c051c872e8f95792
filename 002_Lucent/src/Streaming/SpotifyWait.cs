using System;
using System.IO;
using System.Globalization;

namespace Lucent.Streaming;

/// <summary>The single, shared account of how long Lucent ought to stop asking Spotify for anything after
/// Spotify has rate-limited it. Lucent is one application, so it is one account. Long waits are persisted in
/// the app data folder, because closing the app doesn't make Spotify's counter forget.</summary>
public static class SpotifyWait
{
    private static readonly object Gate = new();
    /// <summary>
    /// DateTime.MinValue means no wait is in force.
    /// </summary>
    private static DateTime? _until; // UTC; loaded the first time it's asked for

    private static string FilePath
        => Path.Combine(Lucent.Settings.AppDataFolder.Path, "Spotify wait.txt");

    /// <summary>The UTC time before which nothing should go to Spotify.</summary>
    public static DateTime Until {
        get {
            lock (Gate) {
                // The file is read at most once; after that only memory is consulted.
                _until ??= Load();
                return _until.Value;
            }
        }
    }

    public static bool IsWaiting => DateTime.UtcNow < Until;

    /// <summary>How long until Lucent may speak to Spotify again (zero when it already may).</summary>
    public static TimeSpan Left {
        get { var left = Until - DateTime.UtcNow; return left.Ticks > 0 ? left : TimeSpan.Zero; }
    }

    /// <summary>Keeps a later wait, capped at <see cref="Longest"/>. Never shortens: several clients
    /// retrying can only ever agree on the slowest.</summary>
    public static void WaitFor(TimeSpan wait)
    {
        if (wait <= TimeSpan.Zero) return;
        // The cap is applied before comparing, so even a huge Retry-After waits at most a day.
        var until = DateTime.UtcNow + (wait > Longest ? Longest : wait);
        lock (Gate) {
            _until ??= Load();
            // A wait that ends no later than the current one is dropped, so concurrent callers
            // can't shorten it.
            if (until <= _until.Value) return;
            _until = until;
        }
        // Written outside the lock; the test uses the requested wait, not the capped one. Short
        // waits stay in memory only.
        if (wait >= TimeSpan.FromMinutes(1)) Save(until); // a wait worse than a glitch: survive a relaunch
    }

    /// <summary>Spelled for people ("about 2 hours", "a moment"), not durations.</summary>
    public static string LeftText() {
        var left = Left;
        // 1.5 hours and up shows hours, over 1.5 minutes shows minutes, anything shorter "a
        // moment"; 100 minutes reads "about 2 hours".
        return left > TimeSpan.FromHours(1.5) ? $"about {left.TotalHours:0} hours"
            : left > TimeSpan.FromMinutes(1.5) ? $"about {left.TotalMinutes:0} minutes"
            : "a moment";
    }

    private static DateTime Load() {
        try {
            if (!File.Exists(FilePath)) return DateTime.MinValue;
            // Only a UTC time less than a day ahead is taken.
            if (DateTime.TryParse(File.ReadAllText(FilePath).Trim(), CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out var until) && until.Kind == DateTimeKind.Utc
                && until - DateTime.UtcNow < Longest)
                return until;
        } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        return DateTime.MinValue;
    }

    private static void Save(DateTime until) {
        try {
            Directory.CreateDirectory(Lucent.Settings.AppDataFolder.Path);
            File.WriteAllText(FilePath, until.ToString("O", CultureInfo.InvariantCulture));
        } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>The longest wait taken, whoever asked for it: a day.</summary>
    private static readonly TimeSpan Longest = TimeSpan.FromHours(24);
}
