/*
 * Declares the contracts between the reader and its outside services. They cover reading what lies
 * under a screen point, calling a backend for activation, voices, claims, sessions, demo reads,
 * usage and heartbeats, and streaming text to ElevenLabs. Only signatures appear here.
 */
namespace ScreenReaderTool;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

internal interface IPointerReader
{
    /// <summary>
    /// Takes screen coordinates and a native window handle. The token defaults to one that can
    /// never be cancelled, and deferMilliseconds defaults to 0, so callers may omit both.
    /// </summary>
    Task<ReadingTarget> ReadAsync(int x, int y, nint window, CancellationToken cancellationToken = default, int deferMilliseconds = 0);
}

internal interface INorriRiaApiClient
{
    Task<ActivationResponse> ActivateAsync(ActivationRequest request, CancellationToken cancellation);
    Task<BootstrapResponse> BootstrapAsync(InstallRequest request, string deviceToken, CancellationToken cancellation);
    Task<VoiceOption[]> VoicesAsync(string deviceToken, CancellationToken cancellation);
    /// <summary>
    /// Only claim, read session, scribe session and demo read take a Guid idempotency key beside
    /// their token.
    /// </summary>
    Task<ClaimResponse> ClaimAsync(InstallRequest request, string credential, Guid idempotencyKey, CancellationToken cancellation);
    Task<ClaimStatus> PollClaimAsync(string claimToken, string ownerToken, CancellationToken cancellation);
    Task<ReadSessionResponse> ReadSessionAsync(ReadRequest request, string deviceToken, Guid idempotencyKey, CancellationToken cancellation);
    Task<ScribeSessionResponse> ScribeSessionAsync(DeviceRequest request, string deviceToken, Guid idempotencyKey, CancellationToken cancellation);
    IAsyncEnumerable<DemoEvent> DemoReadAsync(DemoReadRequest request, string demoToken, Guid idempotencyKey, CancellationToken cancellation);
    Task ReportUsageAsync(UsageReport report, string credential, CancellationToken cancellation);
    Task<UsageBatchResponse> ReportUsageBatchAsync(UsageBatchRequest reports, string deviceToken, CancellationToken cancellation);
    Task<HeartbeatResponse> HeartbeatAsync(InstallRequest request, string deviceToken, CancellationToken cancellation);
}

internal interface IElevenLabsStreamingClient
{
    bool IsOpen { get; }
    Task ConnectAsync(ElevenLabsSessionConfig config, CancellationToken token);
    void Abort();
    /// <summary>
    /// Text comes in as an async stream, audio goes out as byte arrays through receiveAudio, and
    /// beforeTextSend may be null.
    /// </summary>
    Task StreamAsync(
        ElevenLabsSessionConfig config,
        StreamingConfig streaming,
        IAsyncEnumerable<BufferedText> text,
        Func<byte[], CancellationToken, Task> receiveAudio,
        Action<int>? beforeTextSend,
        CancellationToken cancellation);
}
