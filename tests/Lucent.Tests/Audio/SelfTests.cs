using Lucent.Audio;
using Xunit;

namespace Lucent.Tests.Audio;

public class SelfTests
{
    private static void Passes(Func<Action<string>, int> run)
    {
        var log = new List<string>();
        Assert.True(run(log.Add) == 0, string.Join("\n", log));
    }

    [Fact]
    public void SongMapSelfTestPasses() => Passes(SongMapSelfTest.Run);

    [Fact]
    public void EditorFeedSelfTestPasses() => Passes(EditorFeedSelfTest.Run);
}
