using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading.Channels;

namespace ScreenReaderTool;

/// <summary>
/// Speaks streamed text over the ElevenLabs WebSocket the read session names. Text to Speech
/// (stream-input) ends a reading with an empty text and its isFinal answer, which also ends
/// the connection; its audio comes with the alignment of the characters it speaks, which
/// tells where each marked text's audio begins. Text to Dialogue registers the voice in the
/// first message; a reading is a turn that ends at is_final_audio_for_turn, and the connection
/// stays open for the next one. A marked text there begins a turn of its own.
/// The backend's single-use token goes in the query, or in the first message under
/// <c>tokenField</c>.
/// </summary>
internal sealed class ElevenLabsStreamingClient(Action<string>? trace = null,
    Func<Uri, string, CancellationToken, Task<WebSocket>>? connect = null, string? tokenField = null) : IElevenLabsStreamingClient
{
    WebSocket? _socket; CancellationTokenSource? _lifetime; Channel<JsonElement>? _events;
    readonly Func<Uri, string, CancellationToken, Task<WebSocket>> _connect = connect ?? JsonSocket.Connect;
    static readonly string[] Finals = ["isFinal", "is_final", "is_final_audio_for_turn"];
    public bool IsOpen => _socket is { State: WebSocketState.Open } && _lifetime?.IsCancellationRequested == false;
    public void Abort()
    {
        // Cancelling the lifetime ends any running StreamAsync through its linked token.
        _lifetime?.Cancel(); _events?.Writer.TryComplete();
        // The exchange lets only one caller take the socket, so repeated Abort calls dispose it
        // once.
        var old = Interlocked.Exchange(ref _socket, null); old?.Abort(); old?.Dispose();
    }
    public async Task ConnectAsync(ElevenLabsSessionConfig config, CancellationToken token)
    {
        // Any earlier connection is dropped first.
        Abort();
        bool dialogue = config.Protocol == "text_to_dialogue";
        string path = dialogue ? "text-to-dialogue/stream-input" : "text-to-speech/" + Uri.EscapeDataString(config.VoiceId!) + "/stream-input";
        // Text to Speech asks for sync_alignment so its audio carries the character alignment that
        // markers need. The token goes in the query only when no tokenField is set. Format and
        // language default to pcm_24000 and da.
        string query = "?model_id=" + Uri.EscapeDataString(config.ModelId!) + "&output_format=" + Uri.EscapeDataString(config.OutputFormat ?? "pcm_24000")
            + "&language_code=" + Uri.EscapeDataString(config.Language ?? "da") + (dialogue ? "" : "&inactivity_timeout=180&sync_alignment=true")
            + (tokenField is null ? "&single_use_token=" + Uri.EscapeDataString(config.Token!) : "");
        // On any failure the half-open connection is aborted before rethrowing, which leaves
        // IsOpen false.
        try
        {
            _socket = await _connect(new Uri("wss://api.elevenlabs.io/v1/" + path + query), null!, token);
            _lifetime = new(); _events = Channel.CreateBounded<JsonElement>(256); _ = JsonSocket.Pump(_socket, _events, _lifetime);
            var first = new Dictionary<string, object?> { ["voice_settings"] = new { speed = config.Speed } };
            // Text to Speech opens with a single space, because the empty text is what ends a
            // reading.
            if (dialogue) first["voices"] = new[] { config.VoiceId }; else first["text"] = " ";
            if (tokenField is not null) first[tokenField] = config.Token;
            await JsonSocket.Send(_socket, first, token);
            trace?.Invoke("ElevenLabs " + (dialogue ? "Text to Dialogue" : "Text to Speech") + " connected; model=" + config.ModelId);
        }
        catch { Abort(); throw; }
    }

    public async Task StreamAsync(ElevenLabsSessionConfig config, StreamingConfig streaming, IAsyncEnumerable<BufferedText> text,
        Func<byte[], CancellationToken, Task> receiveAudio, Action<int>? beforeTextSend, CancellationToken cancellation)
    {
        // A connection ended by Abort, by cancellation or by the server has to be reopened with
        // ConnectAsync.
        if (!IsOpen) throw new NorriRiaApiException("SESSION_EXPIRED");
        WebSocket socket = _socket!; Channel<JsonElement> events = _events!;
        bool dialogue = config.Protocol == "text_to_dialogue";
        // Both caller cancellation and Abort end sending and receiving.
        using var active = CancellationTokenSource.CreateLinkedTokenSource(cancellation, _lifetime!.Token);
        var finals = new SemaphoreSlim(0);
        var failed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // last is refreshed on every send and receive, and it is handed to WaitForAudioCompletion
        // together with ProviderTimeoutMs.
        long last = Stopwatch.GetTimestamp(), audioBytes = 0, sentCharacters = 0, alignedCharacters = 0;
        // Text to Speech: each marker waits for the audio that speaks the first character of its text.
        var markers = new ConcurrentQueue<(long At, Action Marker)>();
        bool ending = false;
        async Task EndTurn(bool readingEnds = false)
        {
            // This is written before the end is sent, so Receive knows whether this dialogue final
            // ends the reading or only a turn.
            Volatile.Write(ref ending, readingEnds);
            await JsonSocket.Send(socket, dialogue ? (object)new { flush = true } : new { text = "" }, active.Token);
            Volatile.Write(ref last, Stopwatch.GetTimestamp());
            await JsonSocket.WaitForAudioCompletion(finals.WaitAsync(active.Token), failed.Task, () => Volatile.Read(ref last),
                streaming.ProviderTimeoutMs, active.Token);
        }
        // Receive never throws. A failure faults failed and cancels active, which wakes EndTurn
        // and the send loop. A closed channel carries the pump's error, or PROVIDER_UNAVAILABLE
        // when it has none.
        async Task Receive()
        {
            try
            {
                while (true)
                {
                    JsonElement root = await events.Reader.ReadAsync(active.Token);
                    Volatile.Write(ref last, Stopwatch.GetTimestamp());
                    if (JsonSocket.HasProviderError(root)) throw JsonSocket.ProviderError(root);
                    if (root.TryGetProperty("audio", out var audio) && audio.ValueKind == JsonValueKind.String && audio.GetString() is { Length: > 0 } data)
                    {
                        byte[] pcm = Convert.FromBase64String(data);
                        audioBytes += pcm.Length;
                        if (root.TryGetProperty("alignment", out var alignment) && alignment.ValueKind == JsonValueKind.Object
                            && alignment.TryGetProperty("chars", out var chars) && chars.ValueKind == JsonValueKind.Array)
                            alignedCharacters += Spoken(string.Concat(chars.EnumerateArray().Select(c => c.GetString())));
                        // Markers fire once alignment has counted past their start, before the
                        // chunk that holds it is handed on. Example: with 12 non-whitespace
                        // characters sent before a marked text, At is 12, and the marker fires
                        // when alignedCharacters reaches 13.
                        while (markers.TryPeek(out var marker) && marker.At < alignedCharacters && markers.TryDequeue(out _))
                            marker.Marker();
                        await receiveAudio(pcm, active.Token);
                        Volatile.Write(ref last, Stopwatch.GetTimestamp());
                    }
                    if (Finals.Any(name => root.TryGetProperty(name, out var flag) && flag.ValueKind == JsonValueKind.True))
                    {
                        finals.Release();
                        // Text to Speech has one final per reading. In dialogue, a turn ended
                        // mid-reading keeps Receive running.
                        if (!dialogue || Volatile.Read(ref ending)) return;
                    }
                }
            }
            catch (ChannelClosedException ex) { failed.TrySetException(ex.InnerException ?? new NorriRiaApiException("PROVIDER_UNAVAILABLE")); active.Cancel(); }
            catch (Exception ex) { failed.TrySetException(ex); active.Cancel(); }
        }
        Task receiving = Receive();
        try
        {
            await foreach (BufferedText item in text.WithCancellation(active.Token))
            {
                string spoken = config.PacingTag + item.Text;
                if (item.BeforeAudio is { } before)
                {
                    // Dialogue audio says nothing of its text: the marked text waits until the audio before it has ended.
                    if (dialogue && sentCharacters > 0) await EndTurn();
                    // With nothing sent yet, a dialogue marker runs at once. In Text to Speech, At
                    // is the count sent before this text.
                    if (dialogue) before(); else markers.Enqueue((sentCharacters, before));
                }
                beforeTextSend?.Invoke(spoken.Length);
                // The characters are counted before the send, pacing tag included, so a reading
                // stopped during the send still reports them.
                config.TransmittedTtsCharacters += spoken.Length;
                await JsonSocket.Send(socket, dialogue ? (object)new { inputs = new[] { new { text = spoken, voice_id = config.VoiceId } } }
                    : new { text = spoken, flush = item.CompleteSentence || item.FlushBoundary }, active.Token);
                Volatile.Write(ref last, Stopwatch.GetTimestamp());
                // Only non-whitespace is counted, to match alignedCharacters.
                sentCharacters += Spoken(spoken);
            }
            await EndTurn(readingEnds: true);
            trace?.Invoke("ElevenLabs reading complete; PCM bytes=" + audioBytes);
            // The isFinal answer ends this connection anyway. Dialogue keeps its connection for
            // the next reading.
            if (!dialogue) Abort();
        }
        catch
        {
            // This is read before Abort because the cancellation Abort causes also faults failed.
            // Reading it afterwards would hide whether the provider had failed first.
            bool provider = failed.Task.IsFaulted;
            Abort(); active.Cancel(); await receiving;
            // A provider failure is thrown in place of the cancellation it caused.
            if (provider) await failed.Task;
            throw;
        }
    }

    /// <summary>The characters that alignment counts the same on both sides: whitespace is left out.</summary>
    static long Spoken(string text) => text.Count(c => !char.IsWhiteSpace(c));
}

/// <summary>
/// The Text to Dialogue probe of V4BackendVerification: the streaming client with the token in
/// the query, as <c>xi_api_key</c> or as <c>single_use_token</c> in the first message.
/// </summary>
internal sealed class ElevenLabsDialogueStreamingClient(Func<Uri, string, CancellationToken, Task<WebSocket>>? connect,
    Action<string> trace, bool tokenInQuery, bool tokenAsApiKey) : IElevenLabsStreamingClient
{
    /// <summary>
    /// When tokenInQuery is set, no field is passed, so the token goes in the query as
    /// single_use_token.
    /// </summary>
    readonly ElevenLabsStreamingClient _client = new(trace, connect, tokenInQuery ? null : tokenAsApiKey ? "xi_api_key" : "single_use_token");
    public bool IsOpen => _client.IsOpen;
    public Task ConnectAsync(ElevenLabsSessionConfig config, CancellationToken token) => _client.ConnectAsync(config, token);
    public void Abort() => _client.Abort();
    public Task StreamAsync(ElevenLabsSessionConfig config, StreamingConfig streaming, IAsyncEnumerable<BufferedText> text,
        Func<byte[], CancellationToken, Task> receiveAudio, Action<int>? beforeTextSend, CancellationToken cancellation) =>
        _client.StreamAsync(config, streaming, text, receiveAudio, beforeTextSend, cancellation);
}
