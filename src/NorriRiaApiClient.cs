/*
 * Sends JSON requests to a remote HTTP API and turns every failure into a NorriRiaApiException
 * with a code, an optional retry delay and a retryable flag. Network calls go through Request,
 * then Send or DemoReadAsync, then Check, then a size-limited read and deserialization. One shared
 * HttpClient has no built-in timeout, so each call sets its own through a linked cancellation
 * token. Bootstrap, claim and claim-poll calls return fixed results without any request.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

namespace ScreenReaderTool;

internal sealed class NorriRiaApiClient : INorriRiaApiClient, IDisposable
{
    private readonly HttpClient _http;
    private readonly Uri _baseUri;
    public NorriRiaApiClient(string baseUrl, HttpMessageHandler? handler = null)
    {
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var parsed) || !string.IsNullOrEmpty(parsed.UserInfo) || !string.IsNullOrEmpty(parsed.Query) || !string.IsNullOrEmpty(parsed.Fragment) || (parsed.Scheme != "https" && (parsed.Scheme != "http" || !parsed.IsLoopback))) throw new InvalidOperationException("NORRIRIA_API_BASE_URL skal være en HTTPS-adresse.");
        _baseUri = new Uri(parsed.AbsoluteUri.TrimEnd('/') + "/");
        // Redirects are off for the default handler, so a 3xx response reaches Check as an error
        // and is not followed.
        _http = new(handler ?? new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = Timeout.InfiniteTimeSpan };
    }
    /// <summary>
    /// Read at the start of each Send; DemoReadAsync ignores it and uses its own 45 second window.
    /// </summary>
    public int TimeoutMs { get; set; } = 30000;
    /// <summary>
    /// Every request carries Cache-Control no-store, and a body is serialized with the shared
    /// contract options.
    /// </summary>
    private HttpRequestMessage Request(HttpMethod method, string path, object? body, string? credential, Guid? key)
    {
        var request = new HttpRequestMessage(method, new Uri(_baseUri, path));
        if (credential is not null) request.Headers.Authorization = new("Bearer", credential);
        if (key.HasValue) request.Headers.Add("Idempotency-Key", key.Value.ToString());
        request.Headers.CacheControl = new() { NoStore = true };
        if (body is not null) request.Content = new StringContent(JsonSerializer.Serialize(body, ContractJson.Options), Encoding.UTF8, "application/json");
        return request;
    }
    /// <summary>
    /// 404, 405 and 3xx become BACKEND_NOT_READY without reading the body. Other failures read at
    /// most 64 KiB and take error.code, keeping PROVIDER_UNAVAILABLE if the body is too large, not
    /// JSON or lacks the field. The message is kept only for activation.
    /// </summary>
    private static async Task Check(HttpResponseMessage response, CancellationToken token, bool activation = false)
    {
        if (response.IsSuccessStatusCode) return;
        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed or >= HttpStatusCode.MultipleChoices and < HttpStatusCode.BadRequest) throw new NorriRiaApiException("BACKEND_NOT_READY");
        string code = "PROVIDER_UNAVAILABLE"; string? message = null;
        try
        {
            using var document = JsonDocument.Parse(await ReadBounded(response.Content, 65536, token));
            code = document.RootElement.GetProperty("error").GetProperty("code").GetString()!;
            if (activation && document.RootElement.GetProperty("error").TryGetProperty("message", out var text) && text.ValueKind == JsonValueKind.String) message = text.GetString();
        }
        catch (JsonException) { }
        catch (KeyNotFoundException) { }
        catch (InvalidOperationException) { }
        catch (NorriRiaApiException) { }
        TimeSpan? delta = response.Headers.RetryAfter?.Delta; DateTimeOffset? date = response.Headers.RetryAfter?.Date;
        // Takes a Retry-After delta or the time left until its date. The value is clamped and
        // truncated: 0.4 s becomes 1, 2.9 s becomes 2, 7200 s becomes 3600, and a past date
        // becomes 1.
        double? after = delta.HasValue ? delta.Value.TotalSeconds : date.HasValue ? (date.Value - DateTimeOffset.UtcNow).TotalSeconds : null;
        // Only 429 and 5xx responses are marked retryable.
        throw new NorriRiaApiException(code, after is null ? null : (int)Math.Clamp(after.Value, 1, 3600), response.StatusCode == HttpStatusCode.TooManyRequests || (int)response.StatusCode >= 500, (int)response.StatusCode, message);
    }
    private async Task<T> Send<T>(string path, object? body, string? credential, Guid? key, CancellationToken token, HttpMethod? method = null, int? expectedStatus = null, string? trialInstallId = null, bool activation = false)
    {
        // A linked token joins caller cancellation and the timeout, so the catch below can tell
        // them apart.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token); timeout.CancelAfter(TimeoutMs);
        using var request = Request(method ?? HttpMethod.Post, path, body, credential, key);
        // The install id header is sent only on calls without a bearer credential, and it must
        // parse as a Guid.
        if (credential is null && trialInstallId is not null)
        {
            if (!Guid.TryParse(trialInstallId, out _)) throw new NorriRiaApiException("INVALID_REQUEST");
            request.Headers.Add("X-Install-Id", trialInstallId);
        }
        // Transport errors and timeouts become retryable PROVIDER_UNAVAILABLE. Cancellation by the
        // caller passes through as OperationCanceledException. Malformed JSON becomes
        // CLIENT_UPDATE_REQUIRED.
        try
        {
            // Headers are read first so the body can go through ReadBounded with a 256 KiB cap.
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            await Check(response, timeout.Token, activation);
            // A different success code, such as 204 when 200 is expected, is treated as retryable.
            if (expectedStatus is not null && (int)response.StatusCode != expectedStatus.Value) throw new NorriRiaApiException("PROVIDER_UNAVAILABLE", retryable: true);
            var value = JsonSerializer.Deserialize<T>(await ReadBounded(response.Content, 262144, timeout.Token), ContractJson.Options) ?? throw new NorriRiaApiException("CLIENT_UPDATE_REQUIRED");
            // Activation accepts only 202 with "pending" or 200 with "activated" or "trial"; for
            // example, 200 with "pending" is rejected.
            if (activation && value is ActivationResponse access && !(response.StatusCode == HttpStatusCode.Accepted && access.Status == "pending") && !(response.StatusCode == HttpStatusCode.OK && access.Status is "activated" or "trial")) throw new NorriRiaApiException("CLIENT_UPDATE_REQUIRED");
            return value;
        }
        catch (HttpRequestException) { throw new NorriRiaApiException("PROVIDER_UNAVAILABLE", retryable: true); }
        catch (OperationCanceledException) when (!token.IsCancellationRequested) { throw new NorriRiaApiException("PROVIDER_UNAVAILABLE", retryable: true); }
        catch (JsonException) { throw new NorriRiaApiException("CLIENT_UPDATE_REQUIRED"); }
    }
    /// <summary>
    /// Copies the body in 8 KiB chunks and throws as soon as the total would pass max. With max
    /// 65536, a body of exactly 65536 bytes passes and one of 65537 bytes fails.
    /// </summary>
    private static async Task<byte[]> ReadBounded(HttpContent content, int max, CancellationToken token)
    {
        using var stream = await content.ReadAsStreamAsync(token); using var memory = new MemoryStream(); var buffer = new byte[8192]; int count;
        while ((count = await stream.ReadAsync(buffer, token)) > 0) { if (memory.Length + count > max) throw new NorriRiaApiException("CLIENT_UPDATE_REQUIRED"); memory.Write(buffer, 0, count); }
        return memory.ToArray();
    }
    public async Task<ActivationResponse> ActivateAsync(ActivationRequest request, CancellationToken cancellation)
    {
        var response = await Send<ActivationResponse>("api/public/v1/activate", request, null, null, cancellation, activation: true);
        // An activated response needs a non-blank device token of at most 4096 characters. A trial
        // response needs a domain of at most 253 characters. Pending responses are not checked
        // here.
        if (response.Status == "activated" && (string.IsNullOrWhiteSpace(response.DeviceToken) || response.DeviceToken.Length > 4096) || response.Status == "trial" && (string.IsNullOrWhiteSpace(response.Domain) || response.Domain.Length > 253)) throw new NorriRiaApiException("CLIENT_UPDATE_REQUIRED");
        return response;
    }
    /// <summary>
    /// No request is sent: with no credential the task faults, and otherwise it returns active mode
    /// with empty controls.
    /// </summary>
    public Task<BootstrapResponse> BootstrapAsync(InstallRequest r, string? t, CancellationToken c) => t is null ? Task.FromException<BootstrapResponse>(new NorriRiaApiException("BACKEND_NOT_READY")) : Task.FromResult<BootstrapResponse>(new() { Mode = "active", Controls = new() });
    public Task<ClaimResponse> ClaimAsync(InstallRequest r, string? t, Guid k, CancellationToken c) => Task.FromException<ClaimResponse>(new NorriRiaApiException("BACKEND_NOT_READY"));
    /// <summary>
    /// GET request that accepts only status 200.
    /// </summary>
    public async Task<VoiceOption[]> VoicesAsync(string? t, CancellationToken c) => (await Send<VoicesResponse>("api/public/v1/voices", null, t, null, c, HttpMethod.Get, 200)).Voices;
    public Task<ClaimStatus> PollClaimAsync(string t, string o, CancellationToken c) => Task.FromException<ClaimStatus>(new NorriRiaApiException("BACKEND_NOT_READY"));
    public async Task<ReadSessionResponse> ReadSessionAsync(ReadRequest r, string? t, Guid k, CancellationToken c)
    {
        // Without a credential, the install id must be a Guid because it is sent as the install id
        // header. The voice id is escaped into the query string.
        if (t is null && !Guid.TryParse(r.InstallId, out _)) throw new NorriRiaApiException("INVALID_REQUEST");
        var path = "api/public/v1/read-session" + (string.IsNullOrWhiteSpace(r.VoiceId) ? "" : "?voice_id=" + Uri.EscapeDataString(r.VoiceId));
        var value = await Send<ReadSessionResponse>(path, null, t, k, c, expectedStatus: 200, trialInstallId: t is null ? r.InstallId : null);
        // Fills in missing fields before validation: the session id falls back to ReadSessionId,
        // Type defaults to "read", and Streaming gets an empty object.
        value.SessionId ??= value.ReadSessionId; value.Type ??= "read"; value.Streaming ??= new();
        if (value.UsageReporting is null) throw new NorriRiaApiException("CLIENT_UPDATE_REQUIRED");
        value.UsageReporting.Validate(); value.Openai?.NormalizePublicResponse(); value.Elevenlabs?.NormalizePublicResponse(); return value;
    }
    public async Task<ScribeSessionResponse> ScribeSessionAsync(DeviceRequest r, string? t, Guid k, CancellationToken c)
    {
        if (t is null && !Guid.TryParse(r.InstallId, out _)) throw new NorriRiaApiException("INVALID_REQUEST");
        var value = await Send<ScribeSessionResponse>("api/public/v1/scribe-session", null, t, k, c, expectedStatus: 200, trialInstallId: t is null ? r.InstallId : null); value.NormalizePublicResponse(); return value;
    }
    /// <summary>
    /// The reply is parsed as JSON only to prove it is valid, then discarded.
    /// </summary>
    public async Task ReportUsageAsync(UsageReport r, string? t, CancellationToken c) => await Send<JsonElement>("api/public/v1/usage/report", r, t, null, c, expectedStatus: 200);
    /// <summary>
    /// Not async, so these validation errors are thrown directly to the caller instead of faulting
    /// the returned task.
    /// </summary>
    public Task<UsageBatchResponse> ReportUsageBatchAsync(UsageBatchRequest r, string? t, CancellationToken c)
    {
        if (t is null && !Guid.TryParse(r.InstallId, out _)) throw new NorriRiaApiException("INVALID_REQUEST");
        if (r.Reports is not { Length: >= 1 and <= 500 }) throw new NorriRiaApiException("USAGE_INVALID");
        // Only rows with a usage bucket id are checked here. Their bucket and client ref must be
        // Guids, they must have no read session, and their counters must fit in int. If such a row
        // has scribe seconds, its token and character counts must be zero and its usage must not
        // be marked incomplete.
        foreach (var row in r.Reports.Where(row => row.UsageBucketId is not null))
            if (!(Guid.TryParse(row.UsageBucketId, out _) && Guid.TryParse(row.ClientRef, out _) && row.ReadSessionId is null && row.OpenaiTokens is >= 0 and <= int.MaxValue && row.TtsCharacters is >= 0 and <= int.MaxValue && (row.ScribeSeconds is null || row.ScribeSeconds is >= 0 and <= int.MaxValue))
                || row.ScribeSeconds is not null && (row.OpenaiTokens > 0 || row.TtsCharacters > 0 || row.OpenaiUsageIncomplete))
                throw new NorriRiaApiException("USAGE_INVALID");
        // Rows with scribe seconds are reduced to an id, the seconds and the client ref; other
        // rows are sent unchanged.
        object[] reports = r.Reports.Select(row => row.ScribeSeconds is null ? row : row.UsageBucketId is null ? (object)new { row.ReadSessionId, ScribeSeconds = row.ScribeSeconds.Value, row.ClientRef } : new { row.UsageBucketId, ScribeSeconds = row.ScribeSeconds.Value, row.ClientRef }).ToArray();
        return Send<UsageBatchResponse>("api/public/v1/usage/report", new { reports }, t, null, c, expectedStatus: 200, trialInstallId: t is null ? r.InstallId : null);
    }
    public Task<HeartbeatResponse> HeartbeatAsync(InstallRequest r, string? t, CancellationToken c) => Send<HeartbeatResponse>("api/public/v1/device/heartbeat", null, t, null, c, expectedStatus: 200);
    /// <summary>
    /// Streams newline-delimited JSON events. The 45 second timeout is restarted after every chunk,
    /// so it limits idle time rather than total time, and expiry surfaces as
    /// OperationCanceledException.
    /// </summary>
    public async IAsyncEnumerable<DemoEvent> DemoReadAsync(DemoReadRequest body, string? credential, Guid key, [EnumeratorCancellation] CancellationToken token)
    {
        using var request = Request(HttpMethod.Post, "api/v1/demo/read", body, credential, key);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token); timeout.CancelAfter(TimeSpan.FromSeconds(45));
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token); await Check(response, timeout.Token);
        if (response.Content.Headers.ContentType?.MediaType != "application/x-ndjson") throw new NorriRiaApiException("CLIENT_UPDATE_REQUIRED");
        using var stream = await response.Content.ReadAsStreamAsync(timeout.Token); var raw = new byte[8192]; using var line = new MemoryStream(); int count;
        while ((count = await stream.ReadAsync(raw, timeout.Token)) > 0)
        {
            timeout.CancelAfter(TimeSpan.FromSeconds(45));
            // Splits on the newline byte, skips empty lines, and fails once a single line reaches
            // 1 MiB.
            for (int offset = 0; offset < count; offset++)
                if (raw[offset] == 10) { if (line.Length > 0) yield return JsonSerializer.Deserialize<DemoEvent>(line.ToArray(), ContractJson.Options) ?? throw new NorriRiaApiException("CLIENT_UPDATE_REQUIRED"); line.SetLength(0); }
                else if (line.Length >= 1048576) throw new NorriRiaApiException("CLIENT_UPDATE_REQUIRED"); else line.WriteByte(raw[offset]);
        }
        // Bytes left over without a final newline mean the stream ended in the middle of an event.
        if (line.Length != 0) throw new NorriRiaApiException("PROVIDER_UNAVAILABLE");
    }
    /// <summary>
    /// Disposing the client also disposes its handler, including one passed in by the caller.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
