/*
 * Runs three self-tests built into the library code through one helper, with one fact each so that
 * a failure names its self-test.
 */
using Lucent.Library;
using Xunit;

namespace Lucent.Tests.Library;

public class SelfTests
{
    [Fact]
    public void LibraryGroupsSelfTestPasses() => SelfTestRun.Passes(LibraryGroupsSelfTest.Run);

    [Fact]
    public void ColumnWidthsSelfTestPasses() => SelfTestRun.Passes(ColumnWidthsSelfTest.Run);

    [Fact]
    public void TempoKeySelfTestPasses() => SelfTestRun.Passes(TempoKeySelfTest.Run);
}
