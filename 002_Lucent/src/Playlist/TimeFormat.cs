/*
 * Turns a span of time into clock text, showing hours only from one hour up.
 */
namespace Lucent.Playlist;

public static class TimeFormat
{
    /// <summary>"m:ss" or "h:mm:ss".</summary>
    public static string Format(TimeSpan time)
        => time.TotalHours >= 1 ? time.ToString(@"h\:mm\:ss") : time.ToString(@"m\:ss");
}
