/*
 * Two facts, each handing a core self test, song map or editor feed, to SelfTestRun.Passes.
 */
using Lucent.Audio;
using Xunit;

namespace Lucent.Tests.Audio;

public class SelfTests
{
    [Fact]
    public void SongMapSelfTestPasses() => SelfTestRun.Passes(SongMapSelfTest.Run);

    [Fact]
    public void EditorFeedSelfTestPasses() => SelfTestRun.Passes(EditorFeedSelfTest.Run);
}
