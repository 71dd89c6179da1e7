using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Channels;

namespace ScreenReaderTool;

/// <summary>
/// Abstraction over the streaming text provider, so tests can substitute their own client.
/// </summary>
internal interface IOpenAiTextStreamingClient
{
    bool IsOpen { get; }

    Task ConnectAsync(
        OpenAiSessionConfig config,
        int timeoutMs,
        CancellationToken token);

    void Abort();

    /// <summary>
    /// Streams the spelling-corrected text. The default reports the provider
    /// as unavailable, so a client that cannot correct text need not
    /// implement it.
    /// </summary>
    IAsyncEnumerable<string> FixTextAsync(
        string text,
        OpenAiSessionConfig config,
        int timeoutMs,
        CancellationToken cancellation) =>
        throw new NorriRiaApiException(
            "PROVIDER_UNAVAILABLE", null, false, null, null);

    IAsyncEnumerable<string> ReadImageAsync(
        byte[] image,
        OpenAiSessionConfig config,
        int timeoutMs,
        CancellationToken cancellation);
}

/// <summary>
/// Helpers that send and receive one JSON document per WebSocket message.
/// </summary>
internal static class JsonSocket
{
    public static async Task<WebSocket> Connect(
        Uri uri,
        string bearer,
        CancellationToken token)
    {
        ClientWebSocket socket = new();
        // Needed so HttpStatusCode is filled in after a failed handshake. Without it the 401 check
        // below could never match.
        socket.Options.CollectHttpResponseDetails = true;
        // With a null bearer, no Authorization header is sent.
        if (bearer != null) socket.Options.SetRequestHeader("Authorization", "Bearer " + bearer);
        if (uri.Host == "api.openai.com" &&
            uri.Query.Contains("realtime-preview", StringComparison.Ordinal))
            socket.Options.SetRequestHeader("OpenAI-Beta", "realtime=v1");
        try
        {
            await socket.ConnectAsync(uri, token);
            return socket;
        }
        catch (WebSocketException)
        {
            // A 401 during the handshake means the credential is no longer valid. Any other
            // handshake failure counts as the provider being unavailable.
            bool expired = socket.HttpStatusCode == System.Net.HttpStatusCode.Unauthorized;
            socket.Dispose();
            throw new NorriRiaApiException(
                expired ? "SESSION_EXPIRED" : "PROVIDER_UNAVAILABLE",
                null,
                false,
                null,
                null);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }


    /// <summary>
    /// Each value is sent as one complete UTF-8 text frame.
    /// </summary>
    public static async Task Send(
        WebSocket socket,
        object value,
        CancellationToken token) =>
        await socket.SendAsync(
            new ArraySegment<byte>(System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value))),
            WebSocketMessageType.Text,
            true,
            token);

    public static async Task<JsonDocument> Receive(
        WebSocket socket,
        int timeoutMs,
        CancellationToken token)
    {
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(timeoutMs);
        // A message can span several frames and is put back together here. Binary and close frames
        // are rejected, and so is any message over 4,000,000 bytes.
        byte[] bytes = new byte[16 * 1024];
        using MemoryStream stream = new();
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(new ArraySegment<byte>(bytes), timeout.Token);
            if (result.MessageType != WebSocketMessageType.Text ||
                stream.Length + result.Count > 4_000_000)
                throw new NorriRiaApiException(
                    "PROVIDER_UNAVAILABLE", null, false, null, null);
            stream.Write(bytes, 0, result.Count);
        } while (!result.EndOfMessage);
        return JsonDocument.Parse(stream.ToArray());
    }

    /// <summary>
    /// Hands each message of the socket to the events until the lifetime ends; a failure ends both. The peer's close
    /// ends the events after the messages received before it, and leaves the lifetime to their reader.
    /// </summary>
    public static async Task Pump(WebSocket socket, Channel<JsonElement> events, CancellationTokenSource lifetime)
    {
        // A cancelled lifetime ends the pump without error. After the peer's close, the error only
        // completes the channel. Any other failure also cancels the lifetime and aborts the
        // socket, so IsOpen turns false.
        try
        {
            // Clone before the document is disposed. The infinite timeout leaves the lifetime as
            // the only way to stop waiting.
            while (true) using (var document = await Receive(socket, Timeout.Infinite, lifetime.Token))
                    await events.Writer.WriteAsync(document.RootElement.Clone(), lifetime.Token);
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception ex) when (socket.State == WebSocketState.CloseReceived) { events.Writer.TryComplete(ex); }
        catch (Exception ex) { events.Writer.TryComplete(ex); lifetime.Cancel(); socket.Abort(); }
    }

    /// <summary>
    /// The error object may be nested under "error" or be the root itself. Only the listed auth
    /// codes map to SESSION_EXPIRED.
    /// </summary>
    public static NorriRiaApiException ProviderError(JsonElement root)
    {
        JsonElement error = root.TryGetProperty("error", out JsonElement value) ? value : root;
        string code = null;
        if (error.ValueKind == JsonValueKind.Object &&
            error.TryGetProperty("code", out JsonElement codeValue) &&
            codeValue.ValueKind == JsonValueKind.String)
        {
            code = codeValue.GetString();
        }
        bool expired = code is "invalid_api_key" or "invalid_token" or "token_expired"
            or "authentication_error" or "session_expired";
        return new NorriRiaApiException(
            expired ? "SESSION_EXPIRED" : "PROVIDER_UNAVAILABLE",
            null,
            false,
            null,
            null);
    }

    /// <summary>
    /// An "error" or "detail" property counts only when it is present and not null.
    /// </summary>
    public static bool HasProviderError(JsonElement root) =>
        (root.TryGetProperty("error", out JsonElement error) &&
         error.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null)) ||
        (root.TryGetProperty("detail", out JsonElement detail) &&
         detail.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null));

    /// <summary>
    /// The timeout counts from the last activity, so it is an idle limit. For example, with
    /// timeoutMs 5000 and activity 3200 ms ago, the wait is 1800 ms, then the check runs again.
    /// </summary>
    public static async Task WaitForAudioCompletion(
        Task completion,
        Task failure,
        Func<long> lastActivity,
        int timeoutMs,
        CancellationToken token)
    {
        while (true)
        {
            token.ThrowIfCancellationRequested();
            // Completion is checked before failure, so a result that has already finished wins. A
            // failure task that completed successfully returns without throwing.
            if (completion.IsCompleted)
            {
                await completion;
                return;
            }
            if (failure.IsCompleted)
            {
                await failure;
                return;
            }

            double remaining = timeoutMs -
                System.Diagnostics.Stopwatch.GetElapsedTime(lastActivity()).TotalMilliseconds;
            if (remaining <= 0)
                throw new NorriRiaApiException(
                    "PROVIDER_UNAVAILABLE", null, false, null, null);

            Task timeout = Task.Delay(
                (int)Math.Ceiling(remaining),
                token);
            Task completed = await Task.WhenAny(completion, failure, timeout);
            if (completed == completion || completed == failure) break;
        }
        // Await whichever task finished so its exception, if any, reaches the caller.
        await (await Task.WhenAny(completion, failure));
    }
}
