using Lucent.Lastfm;
using Lucent.Recording;
using Lucent.Streaming;
using Xunit;

namespace Lucent.Tests.Radio;

/// <summary>The part's own self tests, each run as the app's self test runs it.</summary>
public class RadioSelfTests
{
    static void Passes(Func<Action<string>, int> run)
    {
        var log = new List<string>();
        int count = run(log.Add);
        Assert.DoesNotContain(log, line => line.StartsWith("::error::"));
        Assert.Equal(0, count);
    }

    [Fact]
    public void RecordingSelfTestPasses() => Passes(log => RecordingSelfTest.Run(log, _ => true));

    [Fact]
    public void ScrobbleSelfTestPasses() => Passes(ScrobbleSelfTest.Run);

    [Fact]
    public void CoverSelfTestPasses() => Passes(CoverSelfTest.Run);

    [Fact]
    public void StreamedSongSelfTestPasses() => Passes(StreamedSongSelfTest.Run);

    [Fact]
    public void PlaylistColumnsSelfTestPasses() => Passes(Lucent.Library.PlaylistColumnsSelfTest.Run);
}
