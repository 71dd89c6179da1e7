using Xunit;

namespace ScreenReaderTool.Tests;

public sealed class SettingsAndDictationTests
{
    [Fact]
    public void SavedSettingsAreLoadedBack()
    {
        string data = Path.Combine(Path.GetTempPath(), "norriria-tests", Guid.NewGuid().ToString());
        string? previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        try
        {
            Assert.StartsWith(data, AppPaths.SettingsFile);
            new ProgramSettings { ElevenLabsVoiceId = "stemme-2", ElevenLabsVoiceName = "Anna", ElevenLabsPacingMode = "fast", ReadAfterSpellingCorrection = false }.Save();
            var loaded = ProgramSettings.Load();
            Assert.Equal(("stemme-2", "Anna", "fast", false),
                (loaded.ElevenLabsVoiceId, loaded.ElevenLabsVoiceName, loaded.ElevenLabsPacingMode, loaded.ReadAfterSpellingCorrection));
            var odd = ProgramSettings.FromLines(["ElevenLabsVoiceId=", "elevenlabspacingmode=hurtig", "ReadAfterSpellingCorrection=måske", "ingen-lighedstegn"]);
            Assert.Equal(("EU14UTtflRFtOAuWCuVe", "normal", true), (odd.ElevenLabsVoiceId, odd.ElevenLabsPacingMode, odd.ReadAfterSpellingCorrection));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
            if (Directory.Exists(data)) Directory.Delete(data, true);
        }
    }

    private static ScribeSessionResponse Session(Action<ScribeProviderConfig>? change = null)
    {
        var provider = new ScribeProviderConfig { Token = "scribe-token", TokenType = "realtime_scribe", Model = "scribe_v2_realtime", Language = "da", AudioFormat = "pcm_16000", CommitStrategy = "vad", TokenTtlSeconds = 60 };
        change?.Invoke(provider);
        var session = new ScribeSessionResponse { ScribeSessionId = Guid.NewGuid().ToString(), Mode = "direct", Elevenlabs = provider, UsageReporting = new() { Unit = "scribe_seconds" } };
        session.NormalizePublicResponse();
        return session;
    }

    [Fact]
    public async Task DictationRefusesAScribeSessionThatFailsItsChecks()
    {
        using var dictation = new DictationService();
        var expired = Session(provider => provider.TokenTtlSeconds = 1);
        expired.ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(-1);
        var timeBased = Session();
        timeBased.Elevenlabs!.CommitStrategy = "manual";
        var otherLanguage = Session();
        otherLanguage.Language = "en";
        foreach (var session in new[] { expired, timeBased, otherLanguage })
            Assert.Equal("CLIENT_UPDATE_REQUIRED", (await Assert.ThrowsAsync<NorriRiaApiException>(() => dictation.StartAsync(session))).Code);
        Assert.False(dictation.IsRunning);
    }
}
