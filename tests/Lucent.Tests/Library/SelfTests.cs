using Lucent.Library;
using Xunit;

namespace Lucent.Tests.Library;

public class SelfTests
{
    static void Passes(Func<Action<string>, int> run)
    {
        var log = new List<string>();
        int count = run(log.Add);
        Assert.DoesNotContain(log, line => line.StartsWith("::error::"));
        Assert.Equal(0, count);
    }

    [Fact]
    public void LibraryGroupsSelfTestPasses() => Passes(LibraryGroupsSelfTest.Run);

    [Fact]
    public void ColumnWidthsSelfTestPasses() => Passes(ColumnWidthsSelfTest.Run);

    [Fact]
    public void TempoKeySelfTestPasses() => Passes(TempoKeySelfTest.Run);
}
