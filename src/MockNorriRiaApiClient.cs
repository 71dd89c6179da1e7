/*
 * Serves canned, in-memory responses for the NorriRia API interface so the activation, demo,
 * claim, reading, scribe and usage flows can run without a server. Public settable properties
 * steer the outcomes (activation status, denial code, demo balance, claim state, usage failure),
 * while counters and report lists record what callers did. Most calls pass through Check, which
 * honours cancellation and then throws DeniedCode if set, and device-scoped calls also require the
 * exact token "mock-device". Tokens chain: bootstrap hands out a bootstrap or demo token, claim
 * accepts either, and polling returns the device token once Claimed is true.
 */
using System.Collections.Concurrent;

namespace ScreenReaderTool;

internal sealed class MockNorriRiaApiClient : INorriRiaApiClient
{
    public string ActivationStatus { get; set; } = "trial";
    public string? DeniedCode { get; set; }
    public bool Claimed { get; set; }
    /// <summary>
    /// Demo balance in DKK; each demo read subtracts 0.01, so the default of 10 allows 1000 reads
    /// before DEMO_EXHAUSTED.
    /// </summary>
    public decimal RemainingDkk { get; set; } = 10m;
    public int BatchCalls { get; private set; }
    public string? UsageFailureCode { get; set; }
    public int ReadSessions { get; private set; }
    public int BootstrapCalls { get; private set; }
    public List<UsageReport> Reports { get; } = new();
    public List<UsageBatchReport> BatchReports { get; } = new();
    /// <summary>
    /// ClientRefs already accepted by batch reporting, kept across calls so a resent report is
    /// stored only once.
    /// </summary>
    private readonly HashSet<string> _recorded = new(StringComparer.Ordinal);
    private string? _owner, _claim;
    public UsageReportingConfig? ReadUsageReporting { get; set; }
    /// <summary>
    /// Fixed client pacing: claim polling every 2 s, a heartbeat every 900 s (15 min) and an API
    /// timeout of 30 s.
    /// </summary>
    private static ClientControls Controls() => new()
    {
        ClaimPollIntervalMs = 2_000, HeartbeatIntervalSeconds = 900,
        ApiTimeoutMs = 30_000
    };
    private void Check(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Setting DeniedCode makes every method that calls Check fail with that code, after the
        // cancellation test.
        if(DeniedCode is not null)
            throw new NorriRiaApiException(DeniedCode, null, false, null);
    }
    private void CheckDevice(string token)
    {
        if(token != "mock-device") throw new NorriRiaApiException("AUTH_FAILED", null, false, null);
    }
    public int ActivationCalls { get; private set; }
    public Task<ActivationResponse> ActivateAsync(ActivationRequest request, CancellationToken cancellation)
    {
        ActivationCalls++;
        Check(cancellation);
        // Only the "activated" status yields a device token; any other status returns a null
        // token.
        return Task.FromResult(new ActivationResponse
        {
            Status = ActivationStatus, Domain = "skolen.dk", SchoolName = "Udviklingstest",
            DeviceToken = ActivationStatus == "activated" ? "mock-device" : null
        });
    }
    public Task<BootstrapResponse> BootstrapAsync(InstallRequest request, string? deviceToken, CancellationToken cancellation)
    {
        Check(cancellation);
        if(deviceToken is not null) CheckDevice(deviceToken);
        BootstrapCalls++;
        // Mode is chosen in order: a device token gives "active", otherwise a positive balance
        // gives "demo" with a demo token, otherwise "claim_required" with ClaimAvailable set. A
        // bootstrap token is issued whenever no device token was sent.
        return Task.FromResult(new BootstrapResponse
        {
            Mode = deviceToken is not null ? "active" : RemainingDkk > 0 ? "demo" : "claim_required",
            Pipeline = "realtime_streaming_v1",
            BootstrapToken = deviceToken is null ? "mock-bootstrap" : null,
            BootstrapExpiresAt = deviceToken is null ? DateTimeOffset.UtcNow.AddMinutes(15) : null,
            DemoToken = deviceToken is null && RemainingDkk > 0 ? "mock-demo" : null,
            DemoExpiresAt = deviceToken is null && RemainingDkk > 0 ? DateTimeOffset.UtcNow.AddMinutes(15) : null,
            ClaimAvailable = deviceToken is null && RemainingDkk <= 0 ? true : null,
            SchoolName = deviceToken is not null ? "Udviklingstest" : null,
            SchoolStatus = deviceToken is not null ? "trial" : null,
            Voices = new[] { new VoiceOption { Id = "mock-voice", Name = "Mads · test", Language = "da", Default = true } },
            Controls = Controls()
        });
    }
    public Task<ClaimResponse> ClaimAsync(InstallRequest request, string credential, Guid key, CancellationToken cancellation)
    {
        Check(cancellation);
        if(credential != "mock-bootstrap" && credential != "mock-demo")
            throw new NorriRiaApiException("AUTH_FAILED", null, false, null);
        // The claim and owner tokens are created on the first claim and reused afterwards, so
        // repeated claims return the same pair that PollClaimAsync checks.
        _owner ??= Guid.NewGuid().ToString(); _claim ??= Guid.NewGuid().ToString();
        return Task.FromResult(new ClaimResponse
        {
            ClaimToken = _claim,
            ClaimOwnerToken = _owner,
            ClaimUrl = "https://portal.example.invalid/opret?claim=" + _claim,
            ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(30)
        });
    }
    public Task<VoiceOption[]> VoicesAsync(string token, CancellationToken cancellation) =>
        Task.FromResult(new[] { new VoiceOption { Id = "mock-voice", Name = "Mads · test", Language = "da", Default = true } });
    public Task<ClaimStatus> PollClaimAsync(string token, string owner, CancellationToken cancellation)
    {
        Check(cancellation);
        if(token != _claim || owner != _owner) throw new NorriRiaApiException("AUTH_FAILED", null, false, null);
        // Setting Claimed to true turns "pending" into "claimed" and releases the device token.
        return Task.FromResult(new ClaimStatus
        {
            Status = Claimed ? "claimed" : "pending",
            SchoolName = Claimed ? "Udviklingstest" : null,
            DeviceToken = Claimed ? "mock-device" : null
        });
    }
    public Task<ReadSessionResponse> ReadSessionAsync(ReadRequest request, string? token, Guid key, CancellationToken cancellation)
    {
        Check(cancellation);
        if(token is not null) CheckDevice(token);
        // Counted after the device-token check but before the balance and voice checks, so
        // rejected reads still count.
        ReadSessions++;
        // The balance only gates requests without a device token, and any voice other than
        // "mock-voice" is refused.
        if(token is null && RemainingDkk <= 0) throw new NorriRiaApiException("DEMO_EXHAUSTED", null, false, null);
        if(request.VoiceId != "mock-voice") throw new NorriRiaApiException("VOICE_NOT_ALLOWED", null, false, null);
        // The pacing tag maps pace "slow" and "fast" to prefix tags, any other pace gives an empty
        // tag, and the voice id echoes the request.
        return Task.FromResult(new ReadSessionResponse
        {
            SessionId = Guid.NewGuid().ToString(),
            Type = "read", Mode = "direct",
            Streaming = new StreamingConfig(),
            UsageReporting = ReadUsageReporting ?? new UsageReportingConfig(),
            Openai = new OpenAiSessionConfig
            {
                ClientSecret = "mock-secret",
                ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(1).ToUnixTimeSeconds(),
                Model = "mock", OutputModalities = new[] { "text" },
                Instructions = "Mock", PromptVersion = "mock-v1", MaxOutputTokens = 4500
            },
            Elevenlabs = new ElevenLabsSessionConfig
            {
                Protocol = "text_to_dialogue",
                TokenType = "ttd_websocket",
                Token = "mock-token", ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(1),
                ModelId = "eleven_v4_turbo",
                VoiceId = request.VoiceId, Language = "da", OutputFormat = "pcm_24000",
                PacingTag = request.Pace == "slow" ? "[slowly] " : request.Pace == "fast" ? "[rushed] " : ""
            }
        });
    }
    public Task<ScribeSessionResponse> ScribeSessionAsync(DeviceRequest request,string token,Guid key,CancellationToken cancellation){
        Check(cancellation);CheckDevice(token);
        return Task.FromResult(new ScribeSessionResponse{
            SessionId=Guid.NewGuid().ToString(),Type="scribe",Provider="elevenlabs",
            TokenType="realtime_scribe",Token="mock-token",
            ExpiresAt=DateTimeOffset.UtcNow.AddMinutes(1),ModelId="scribe_v2_realtime",
            Language="da",AudioFormat="pcm_16000",ProviderTimeoutMs=45_000});
    }

    public async IAsyncEnumerable<DemoEvent> DemoReadAsync(DemoReadRequest request, string token, Guid key, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellation)
    {
        // As this is an async iterator, these checks and the charge run on the first
        // MoveNextAsync, not when the method is called.
        Check(cancellation);
        if(token != "mock-demo") throw new NorriRiaApiException("AUTH_FAILED", null, false, null);
        if(RemainingDkk <= 0) throw new NorriRiaApiException("DEMO_EXHAUSTED", null, false, null);
        // Clamped at zero so the balance never goes negative.
        RemainingDkk = Math.Max(0, RemainingDkk - 0.01m);
        // Emits session.started, a text delta echoing text input (or a fixed sentence for other
        // input kinds), one audio chunk of zero bytes, then session.completed.
        yield return new DemoEvent { Event = "session.started", SessionId = Guid.NewGuid().ToString(), OutputFormat = "pcm_24000" };
        await Task.Delay(10, cancellation);
        yield return new DemoEvent { Event = "text.delta", Delta = request.Input.Kind == "text" ? request.Input.Text : "Dette er en udviklingstest." };
        yield return new DemoEvent { Event = "audio.chunk", AudioBase64 = Convert.ToBase64String(new byte[4800]) };
        yield return new DemoEvent { Event = "session.completed" };
    }
    public Task ReportUsageAsync(UsageReport report, string token, CancellationToken cancellation)
    {
        Check(cancellation);
        if(token != "mock-device" && token != "mock-demo")
            throw new NorriRiaApiException("AUTH_FAILED", null, false, null);
        Reports.Add(report); return Task.CompletedTask;
    }
    public Task<UsageBatchResponse> ReportUsageBatchAsync(UsageBatchRequest request, string? token, CancellationToken cancellation)
    {
        // Skips Check, so DeniedCode does not affect batch reporting; only UsageFailureCode does.
        cancellation.ThrowIfCancellationRequested();
        // Counted before the failure test, so failed attempts are included.
        BatchCalls++;
        // Thrown with true as its third argument, unlike the other errors here.
        if(UsageFailureCode is not null)
            throw new NorriRiaApiException(UsageFailureCode, null, true, null);
        // A null token is allowed here; only a non-null token must be "mock-device".
        if(token is not null) CheckDevice(token);
        int created = 0;
        foreach(var report in request.Reports)
            if(_recorded.Add(report.ClientRef)) { BatchReports.Add(report); created++; }
        return Task.FromResult(new UsageBatchResponse
        { Status = "recorded", Recorded = request.Reports.Length });
    }
    public Task<HeartbeatResponse> HeartbeatAsync(InstallRequest request, string token, CancellationToken cancellation)
    {
        Check(cancellation);
        CheckDevice(token);
        return Task.FromResult(new HeartbeatResponse { Status = "active", SchoolStatus = "trial" });
    }
}
