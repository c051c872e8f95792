using Lucent.Audio;
using Xunit;

namespace Lucent.Tests.Core;

public class LoudnessTests
{
    [Fact]
    public void LoudnessSelfTestFindsNoProblems()
    {
        var log = new List<string>();
        var count = LoudnessSelfTest.Run(log.Add);
        Assert.Empty(log.Where(line => line.StartsWith("::error::")));
        Assert.Equal(0, count);
    }
}
