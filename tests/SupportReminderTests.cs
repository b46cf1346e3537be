namespace TViewAlertsCopier.Tests;

public class SupportReminderTests
{
    [Fact]
    public void SelfTestOfTheSupportReminderPasses() => SupportTests.Core();
}
