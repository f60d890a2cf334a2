using QuareVo.ChatUI.Core.Memory;
using QuareVo.ChatUI.Core.Security;
using QuareVo.ChatUI.Core.Tools;

namespace QuareVo.Tests;

public class SafetyTests
{
    private readonly PatternScamDetector _scams = new();

    [Fact]
    public void DistinctivePhraseWarnsOnItsOwn()
    {
        var warning = _scams.Inspect("WARNING: Your computer has been locked by the administrator.");

        Assert.NotNull(warning);
        Assert.Contains("a fake virus or security alert", warning.Advice);
    }

    [Fact]
    public void UrgencyWarnsOnlyWithMoneyCredentialsOrAPhone()
    {
        Assert.Null(_scams.Inspect("Act now! This offer ends immediately, last warning."));
        Assert.Null(_scams.Inspect("We accept gift card payments at the front desk."));

        var warning = _scams.Inspect("Act now: pay the fine with a gift card to keep your account.");

        Assert.NotNull(warning);
        Assert.Contains("a request to pay with gift cards", warning.Advice);
        Assert.Contains("urgent or threatening language", warning.Advice);
        Assert.NotNull(_scams.Inspect("Pay with bitcoin, then call our helpline on +1 (800) 555-0199."));
    }

    [Fact]
    public void RedactMasksLuhnCardsButNotPhoneNumbers()
    {
        var redacted = new SensitiveDataDetector().Redact("Card 4111 1111 1111 1111, call 0044 2071 8384 95, or token sk-abcdefghijklmnopqrstu");

        Assert.Equal("Card [redacted], call 0044 2071 8384 95, or token [redacted]", redacted);
        Assert.Equal("Use [redacted];Database=app and [redacted] then",
            new SensitiveDataDetector().Redact("Use Server=db;Password=hunter2;Database=app and -----BEGIN PRIVATE KEY-----\nMIIEvQIBADAN\n-----END PRIVATE KEY----- then"));
    }

    [Theory]
    [InlineData("list_processes", ToolRisk.ReadOnly)]          // the known list wins over "process"
    [InlineData("set_registry_value", ToolRisk.Destructive)]  // destructive before state-changing
    [InlineData("get_and_click", ToolRisk.StateChanging)]     // state-changing before read words
    [InlineData("scrape_url", ToolRisk.ReadOnly)]
    [InlineData("frobnicate", ToolRisk.StateChanging)]        // unknown asks first
    public void WindowsToolPolicyChecksInOrder(string tool, ToolRisk risk) => Assert.Equal(risk, WindowsToolPolicy.Classify(tool));
}
