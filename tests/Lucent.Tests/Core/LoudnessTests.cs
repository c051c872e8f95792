/*
 * Hands the loudness self test to SelfTestRun.Passes as one fact.
 */
using Lucent.Audio;
using Xunit;

namespace Lucent.Tests.Core;

public class LoudnessTests
{
    [Fact]
    public void LoudnessSelfTestFindsNoProblems() => SelfTestRun.Passes(LoudnessSelfTest.Run);
}
