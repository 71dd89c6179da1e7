using Xunit;

namespace ScreenReaderTool.Tests;

public sealed class AccessNoticeTests
{
    [Theory]
    [InlineData("NETWORK_UNVERIFIED", "NETWORK_UNVERIFIED", true)]
    [InlineData("NO_CREDIT", "NO_CREDIT", false)]
    [InlineData("SOMETHING_NEW", "PROVIDER_UNAVAILABLE", true)]
    public void FailuresSayWhatTheBackendErrorSaysAndOnlyConnectionFailuresRetry(string code, string key, bool retry)
    {
        var notice = AccessNotice.Failure(code);
        Assert.Equal(key, notice.Key);
        Assert.Equal(new NorriRiaApiException(notice.Key).UserMessage, notice.Message);
        Assert.Equal(retry, notice.CanRetry);
        Assert.False(notice.CanRegister);
        Assert.Null(notice.SchoolRegistrationUrl);
        Assert.False(AccessNotice.Failure(code, false).CanRetry);
    }

    [Fact]
    public void DemoAndExhaustedTrialOfferSchoolRegistrationWhileTheTestNoticeOnlyInforms()
    {
        var exhausted = AccessNotice.Failure("DEMO_EXHAUSTED");
        Assert.Equal("Prøven er brugt – bed skolen oprette NorriRia.", exhausted.Message);
        Assert.True(exhausted.CanRegister);
        Assert.False(exhausted.CanRetry);
        Assert.Equal("https://norriria.dk/", exhausted.SchoolRegistrationUrl?.AbsoluteUri);

        var demo = AccessNotice.Demo;
        Assert.Equal("DEMO_MODE", demo.Key);
        Assert.True(demo.CanRegister);
        Assert.False(demo.CanRetry);
        Assert.Equal(exhausted.SchoolRegistrationUrl, demo.SchoolRegistrationUrl);
        Assert.Contains("skolemail", demo.Message);

        var mock = AccessNotice.Mock;
        Assert.Equal("MOCK_TEST", mock.Key);
        Assert.False(mock.CanRetry || mock.CanRegister);
        Assert.Null(mock.SchoolRegistrationUrl);
        Assert.Contains("udviklingstest", mock.Message);
        Assert.Equal("Forstået", mock.DismissLabel);
    }
}
