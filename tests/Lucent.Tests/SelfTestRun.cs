using Xunit;

namespace Lucent.Tests;

/// <summary>Runs one of the project's self tests as the app's self-test mode does, and asserts it found nothing wrong.</summary>
internal static class SelfTestRun
{
    /// <summary>Returns what the self test logged, for a test that reads it afterwards.</summary>
    public static IReadOnlyList<string> Passes(Func<Action<string>, int> run)
    {
        var log = new List<string>();
        int count = run(log.Add);
        Assert.DoesNotContain(log, line => line.StartsWith("::error::"));
        Assert.True(count == 0, string.Join("\n", log));
        return log;
    }
}
