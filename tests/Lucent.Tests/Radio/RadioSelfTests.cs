/*
 * Runs the recording, scrobble, cover, streamed song and playlist column self tests through
 * SelfTestRun, which fails a test on any error line or a nonzero count.
 */
using Lucent.Lastfm;
using Lucent.Recording;
using Lucent.Streaming;
using Xunit;

namespace Lucent.Tests.Radio;

/// <summary>The part's own self tests, each run as the app's self test runs it.</summary>
public class RadioSelfTests
{
    /// <summary>
    /// The second argument is a function that returns true whatever it is given.
    /// </summary>
    [Fact]
    public void RecordingSelfTestPasses() => SelfTestRun.Passes(log => RecordingSelfTest.Run(log, _ => true));

    [Fact]
    public void ScrobbleSelfTestPasses() => SelfTestRun.Passes(ScrobbleSelfTest.Run);

    [Fact]
    public void CoverSelfTestPasses() => SelfTestRun.Passes(CoverSelfTest.Run);

    [Fact]
    public void StreamedSongSelfTestPasses() => SelfTestRun.Passes(StreamedSongSelfTest.Run);

    [Fact]
    public void PlaylistColumnsSelfTestPasses() => SelfTestRun.Passes(Lucent.Library.PlaylistColumnsSelfTest.Run);
}
