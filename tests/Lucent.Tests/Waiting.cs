namespace Lucent.Tests;

/// <summary>Bounded waits for what the app does in its own time.</summary>
internal static class Waiting
{
    /// <summary>
    /// Looks at <paramref name="done"/> until it holds, waiting <paramref name="stepMs"/> between looks
    /// at most <paramref name="tries"/> times; whether it held in the end.
    /// </summary>
    public static async Task<bool> Until(Func<bool> done, int tries, int stepMs)
    {
        for (int i = 0; i < tries && !done(); i++) await Task.Delay(stepMs);
        return done();
    }
}
