using Xunit;

namespace ScreenReaderTool.Tests;

public sealed class AccessNoticeTests
{
    [Theory]
    [InlineData("NO_CREDIT", "NO_CREDIT", false)]
    [InlineData("SOMETHING_NEW", "PROVIDER_UNAVAILABLE", false)]
    [InlineData("DEMO_EXHAUSTED", "DEMO_EXHAUSTED", true)]
    public void FailuresSayWhatTheBackendErrorSaysAndOnlyAnExhaustedTrialOffersSchoolRegistration(string code, string key, bool register)
    {
        var notice = AccessNotice.Failure(code);
        Assert.Equal(key, notice.Key);
        Assert.Equal(new NorriRiaApiException(notice.Key).UserMessage, notice.Message);
        Assert.Equal(register, notice.CanRegister);
        Assert.Equal(register ? "https://norriria.dk/" : null, notice.SchoolRegistrationUrl?.AbsoluteUri);
    }
}
