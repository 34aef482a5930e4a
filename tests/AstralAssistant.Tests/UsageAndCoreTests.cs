/*
 * The usage-report and recommendation-core self-tests, run as Main runs them.
 */
namespace AstralAssistant.Tests;

public class UsageAndCoreTests
{
    [Fact]
    public void UsageSelfTestPasses() => TestEnvironment.SelfTestPasses(UsageSelfTest.Run);

    [Fact]
    public void CoreSelfTestPasses() => TestEnvironment.SelfTestPasses(SelfTest.Run);
}
