using Xunit;

namespace ScreenReaderTool.Tests;

public sealed class NorriRiaApiClientTests
{
    private readonly FakeBackend _backend = new();
    private readonly NorriRiaApiClient _client;
    private readonly string _installId = Guid.NewGuid().ToString();

    public NorriRiaApiClientTests() => _client = new NorriRiaApiClient("http://localhost:5080/", _backend);

    [Fact]
    public async Task RefusedActivationCarriesTheLicenceServersCodeAndMessage()
    {
        var error = await Assert.ThrowsAsync<NorriRiaApiException>(() => _client.ActivateAsync(
            new ActivationRequest { Username = "elev@skolen.dk", InstallId = _installId, DeviceName = "PC" }, default));
        Assert.Equal(("INVALID_USERNAME", 403, "elev@skolen.dk hører ikke til en skole med NorriRia."), (error.Code, error.HttpStatusCode, error.ServerMessage));
        Assert.Equal(error.ServerMessage, error.UserMessage);
    }

    [Fact]
    public async Task VoicesAreFetchedWithTheDeviceToken()
    {
        _backend.Answer = (_, request, _) => FakeBackend.Json(200, new { voices = new[] { new { id = request.Headers.Authorization!.Parameter, name = "Stemme", @default = true } } });
        var voices = await _client.VoicesAsync("device-token", default);
        Assert.Equal("device-token", Assert.Single(voices).Id);
        Assert.EndsWith("/api/public/v1/voices", _backend.Received[0].Path);
    }

    [Fact]
    public async Task ReadSessionIsNormalisedOrRefusedWhenItBreaksTheContract()
    {
        _backend.Answer = (_, request, _) => FakeBackend.Json(200, FakeBackend.ReadSession(request));
        var session = await _client.ReadSessionAsync(new ReadRequest { InstallId = _installId, InputKind = "image", VoiceId = "stemme 1" }, null, Guid.NewGuid(), default);
        Assert.Equal(_installId, _backend.Received[0].Request.Headers.GetValues("X-Install-Id").Single());
        Assert.Equal(("read", "stemme 1", "eleven_flash_v2_5", "text_to_speech", "tts_websocket"),
            (session.Type, session.Elevenlabs!.VoiceId, session.Elevenlabs.ModelId, session.Elevenlabs.Protocol, session.Elevenlabs.TokenType));
        Assert.Equal(session.ReadSessionId, session.SessionId);
        Assert.Equal(["text"], session.Openai!.OutputModalities!);
        Assert.NotNull(session.Streaming);

        _backend.Answer = (_, request, _) => { var broken = FakeBackend.ReadSession(request); broken.UsageReporting = null; return FakeBackend.Json(200, broken); };
        Assert.Equal("CLIENT_UPDATE_REQUIRED", (await Assert.ThrowsAsync<NorriRiaApiException>(() =>
            _client.ReadSessionAsync(new ReadRequest { InstallId = _installId, InputKind = "text" }, "token", Guid.NewGuid(), default))).Code);
        Assert.Equal("INVALID_REQUEST", (await Assert.ThrowsAsync<NorriRiaApiException>(() =>
            _client.ReadSessionAsync(new ReadRequest { InstallId = "ikke-et-id", InputKind = "text" }, null, Guid.NewGuid(), default))).Code);
    }

    [Fact]
    public async Task ScribeSessionIsNormalisedOrRefusedWhenItBreaksTheContract()
    {
        string unit = "scribe_seconds";
        _backend.Answer = (path, request, _) => path != "/api/public/v1/scribe-session" || request.Headers.Authorization is not { Scheme: "Bearer", Parameter: { } bearer }
            ? FakeBackend.Json(401, new { error = new { code = "AUTH_FAILED" } }) : FakeBackend.Json(200, new
        {
            scribe_session_id = request.Headers.GetValues("Idempotency-Key").Single(), mode = "direct",
            usage_reporting = new { batch = true, recommended_interval_seconds = 60, max_batch_size = 100, unit },
            elevenlabs = new
            {
                token = "scribe-" + bearer, token_type = "realtime_scribe", model = "scribe_v2_realtime", language = "da",
                audio_format = "pcm_16000", commit_strategy = "vad", token_ttl_seconds = 120,
            },
        });
        var key = Guid.NewGuid();
        var session = await _client.ScribeSessionAsync(new DeviceRequest { InstallId = _installId }, "token", key, default);
        Assert.Equal(("scribe", "elevenlabs", "scribe-token", "scribe_v2_realtime", "pcm_16000", key.ToString()),
            (session.Type, session.Provider, session.Token, session.ModelId, session.AudioFormat, session.SessionId));
        Assert.InRange(session.ExpiresAt, DateTimeOffset.UtcNow.AddSeconds(100), DateTimeOffset.UtcNow.AddSeconds(121));

        unit = "characters";
        Assert.Equal("CLIENT_UPDATE_REQUIRED", (await Assert.ThrowsAsync<NorriRiaApiException>(() =>
            _client.ScribeSessionAsync(new DeviceRequest { InstallId = _installId }, "token", Guid.NewGuid(), default))).Code);
    }

    [Fact]
    public async Task MissingRoutesAndThrottlingAreReportedAsTheBackendSaysThem()
    {
        Assert.Equal("BACKEND_NOT_READY", (await Assert.ThrowsAsync<NorriRiaApiException>(() => _client.HeartbeatAsync(new InstallRequest(), "token", default))).Code);

        _backend.Answer = (_, _, _) =>
        {
            var answer = FakeBackend.Json(429, new { error = new { code = "RATE_LIMITED", message = "Vent lidt" } });
            answer.Headers.RetryAfter = new(TimeSpan.FromSeconds(7));
            return answer;
        };
        var error = await Assert.ThrowsAsync<NorriRiaApiException>(() => _client.VoicesAsync("token", default));
        Assert.Equal(("RATE_LIMITED", 7, true, null), (error.Code, error.RetryAfterSeconds, error.Retryable, error.ServerMessage));
    }
}
