/*
 * Streams microphone audio, or a supplied PCM buffer during verification, to the ElevenLabs
 * realtime speech-to-text WebSocket and reports transcripts through events. Starting connects the
 * socket and runs two tasks. SendAudioAsync drains a bounded channel of 16 kHz mono 16-bit chunks
 * into JSON messages. ReceiveAsync parses server messages, raising Transcript for partial and
 * committed text and Failed for errors. The microphone opens only after the server confirms the
 * session. FinishAsync flushes queued audio and waits for a final commit, while Abort tears
 * everything down.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using NAudio.Wave;

namespace ScreenReaderTool;

internal sealed class DictationService : IDisposable
{
    private ClientWebSocket? _socket;
    private WaveInEvent? _microphone;
    private CancellationTokenSource? _cancellation;
    private Channel<byte[]>? _audio;
    private Task? _sender;
    private Task? _receiver;
    private TaskCompletionSource<bool>? _lastCommit;
    private TaskCompletionSource<bool>? _ready;
    private TaskCompletionSource<bool>? _recordingStopped;
    private bool _acceptAudio;
    /// <summary>
    /// Increased on each start and abort. A receiver compares its own copy against it to drop
    /// messages from a session that has ended.
    /// </summary>
    private int _session;
    private long _recordedAudioBytes;

    public event Action<string, bool>? Transcript;
    public event Action<string>? Failed;
    public bool IsRunning => _cancellation != null;
    /// <summary>
    /// 16,000 samples per second at 2 bytes each is 32,000 bytes per second, so 64,000 sent bytes
    /// report 2.0 seconds.
    /// </summary>
    public double RecordedAudioSeconds => _recordedAudioBytes / 32_000.0;
    public Task AudioSendingFinished => _sender ?? Task.CompletedTask;
    public bool LastFinishConfirmed { get; private set; }

    public Task StartAsync(string apiKey) =>
        NorriRiaBuild.UseLegacy ? StartCoreAsync(apiKey, null, null, true) : throw new InvalidOperationException("Legacy-diktering er deaktiveret.");

    public Task StartAsync(ScribeSessionResponse session, Action<int>? audioSent = null) =>
        StartProviderAsync(session, audioSent, true);

    internal Task StartVerificationAsync(ScribeSessionResponse session, Action<int> audioSent) =>
        StartProviderAsync(session, audioSent, false);

    private Task StartProviderAsync(ScribeSessionResponse session, Action<int>? audioSent, bool captureMicrophone)
    {
        // Any field that differs from the expected setup, an expired session or a non-GUID session
        // id is reported as needing a client update.
        if (session?.Type != "scribe" || session.Provider != "elevenlabs" || session.TokenType != "realtime_scribe" ||
            session.ModelId != "scribe_v2_realtime" || session.Language != "da" || session.AudioFormat != "pcm_16000" ||
            session.ExpiresAt <= DateTimeOffset.UtcNow || string.IsNullOrWhiteSpace(session.Token) ||
            session.Elevenlabs?.CommitStrategy != "vad" || !Guid.TryParse(session.SessionId, out _))
            throw new NorriRiaApiException("CLIENT_UPDATE_REQUIRED");
        return StartCoreAsync(null, session, audioSent, captureMicrophone);
    }

    private async Task StartCoreAsync(string? apiKey, ScribeSessionResponse? config, Action<int>? audioSent, bool captureMicrophone = true)
    {
        // A start while running is silently ignored. Awaiting the previous sender makes sure an
        // older send loop has ended before the counter and the channel are replaced.
        if (IsRunning) return;
        await AudioSendingFinished;
        if (config == null && string.IsNullOrWhiteSpace(apiKey)) throw new InvalidOperationException("Oplæsning er ikke tilgængelig.");
        if (captureMicrophone && WaveIn.DeviceCount == 0) throw new InvalidOperationException("Der blev ikke fundet en mikrofon.");

        _cancellation = new CancellationTokenSource();
        var token = _cancellation.Token;
        var session = ++_session;
        _socket = new ClientWebSocket();
        // Only the key path sends a header; provider sessions put their token in the query string.
        if (config == null) _socket.Options.SetRequestHeader("xi-api-key", apiKey!);
        _recordedAudioBytes = 0;
        LastFinishConfirmed = false;
        // The channel holds at most 100 chunks, about 10 seconds of 100 ms buffers. When it is
        // full, new microphone audio is dropped and Failed is raised.
        _audio = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(100)
        {
            SingleReader = true,
            SingleWriter = true
        });

        try
        {
            using var connectionTimeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            connectionTimeout.CancelAfter(TimeSpan.FromSeconds(15));
            var url = "wss://api.elevenlabs.io/v1/speech-to-text/realtime?model_id=scribe_v2_realtime&audio_format=pcm_16000&language_code=da&commit_strategy=vad";
            if (config != null) url += "&token=" + Uri.EscapeDataString(config.Token);
            await _socket.ConnectAsync(new Uri(url), connectionTimeout.Token);
            token.ThrowIfCancellationRequested();
            _sender = SendAudioAsync(_socket, _audio, audioSent, token);
            _ready = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _receiver = ReceiveAsync(_socket, _ready, session, token);
            // Waits up to 10 seconds for session_started. If the server sends an error first, the
            // receiver faults this wait and the catch below aborts.
            await _ready.Task.WaitAsync(TimeSpan.FromSeconds(10), token);
            token.ThrowIfCancellationRequested();
            // Verification sessions stop here without a microphone and feed audio through
            // StreamVerificationAudioAsync.
            if (!captureMicrophone) return;

            _microphone = new WaveInEvent
            {
                DeviceNumber = -1,
                WaveFormat = new WaveFormat(16000, 16, 1),
                BufferMilliseconds = 100
            };
            _microphone.DataAvailable += (_, args) =>
            {
                if (!_acceptAudio) return;
                // Copies just the recorded bytes into a new array, which the sender later clears.
                var bytes = new byte[args.BytesRecorded];
                Buffer.BlockCopy(args.Buffer, 0, bytes, 0, bytes.Length);
                if (!_audio.Writer.TryWrite(bytes)) Failed?.Invoke("Forbindelsen kan ikke følge mikrofonen. Stop og prøv igen.");
            };
            _recordingStopped = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var stopped = _recordingStopped;
            _microphone.RecordingStopped += (_, args) =>
            {
                stopped.TrySetResult(true);
                if (args.Exception != null) Failed?.Invoke("Mikrofonen stoppede uventet.");
            };
            _acceptAudio = true;
            _microphone.StartRecording();
        }
        catch
        {
            // A failure during start tears down the partial session, so IsRunning is false again
            // before the error propagates.
            Abort();
            throw;
        }
    }

    internal async Task StreamVerificationAudioAsync(byte[] pcm, CancellationToken token)
    {
        if (!IsRunning || _microphone != null) throw new InvalidOperationException();
        // 3,200 bytes is 100 ms of audio, and each chunk waits its own length to pace it in real
        // time. For example, 8,000 bytes go out as 3,200, 3,200 and 1,600, with waits of 0.1, 0.1
        // and 0.05 seconds.
        for (var offset = 0; offset < pcm.Length; offset += 3200)
        {
            var bytes = new byte[Math.Min(3200, pcm.Length - offset)];
            Buffer.BlockCopy(pcm, offset, bytes, 0, bytes.Length);
            await _audio!.Writer.WriteAsync(bytes, token);
            await Task.Delay(TimeSpan.FromSeconds(bytes.Length / 32_000.0), token);
        }
    }

    private async Task SendAudioAsync(ClientWebSocket socket, Channel<byte[]> audio, Action<int>? audioSent, CancellationToken token)
    {
        try
        {
            await foreach (var bytes in audio.Reader.ReadAllAsync(token))
            {
                await SendChunkAsync(socket, bytes, false, token);
                Interlocked.Add(ref _recordedAudioBytes, bytes.Length);
                audioSent?.Invoke(bytes.Length);
                // Each chunk is cleared after sending, and the finally clears any chunks still
                // queued when the loop ends.
                Array.Clear(bytes);
            }
        }
        catch (OperationCanceledException) { }
        catch
        {
            // Errors are reported only if the session wasn't cancelled, so an abort shows no
            // connection error.
            if (!token.IsCancellationRequested) Failed?.Invoke("Forbindelsen til ElevenLabs blev afbrudt.");
        }
        finally
        {
            while (audio.Reader.TryRead(out var bytes)) Array.Clear(bytes);
        }
    }

    /// <summary>
    /// The commit flag is true only for the empty chunk FinishAsync sends to ask the server to
    /// commit the remaining speech.
    /// </summary>
    private static async Task SendChunkAsync(ClientWebSocket socket, byte[] bytes, bool commit, CancellationToken token)
    {
        var payload = new
        {
            message_type = "input_audio_chunk",
            audio_base_64 = Convert.ToBase64String(bytes),
            sample_rate = 16000,
            commit
        };
        await socket.SendAsync(new ArraySegment<byte>(JsonSerializer.SerializeToUtf8Bytes(payload)), WebSocketMessageType.Text, true, token);
    }

    private async Task ReceiveAsync(ClientWebSocket socket, TaskCompletionSource<bool> ready, int session, CancellationToken token)
    {
        try
        {
            var buffer = new byte[8192];
            while (!token.IsCancellationRequested)
            {
                using var stream = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    // Frames are collected until the message ends. A message over 1 MiB throws and
                    // ends the receiver with a connection error.
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), token);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        if (!token.IsCancellationRequested) Failed?.Invoke("ElevenLabs lukkede dikteringen.");
                        return;
                    }
                    stream.Write(buffer, 0, result.Count);
                    if (stream.Length > 1_048_576) throw new InvalidOperationException();
                } while (!result.EndOfMessage);

                using var document = JsonDocument.Parse(stream.ToArray());
                var root = document.RootElement;
                var type = root.GetProperty("message_type").GetString();
                // Checked after parsing, because an abort or restart may have happened while
                // waiting for data.
                if (token.IsCancellationRequested || session != _session) return;
                if (type == "session_started")
                {
                    ready.TrySetResult(true);
                    continue;
                }
                if (type is "partial_transcript" or "committed_transcript")
                {
                    var text = root.TryGetProperty("text", out var value) ? value.GetString() : "";
                    Transcript?.Invoke(text ?? "", type == "committed_transcript");
                    // A committed transcript completes the wait that FinishAsync set up.
                    if (type == "committed_transcript") _lastCommit?.TrySetResult(true);
                    continue;
                }
                if (type is "session_started" or "warning" or "committed_transcript_with_timestamps") continue;

                // Any other message type is fatal: it fails a pending start and ends the receiver.
                var error = type == "auth_error"
                    ? "Adgangen til diktering skal fornyes. Prøv igen."
                    : "Dikteringen kunne ikke fortsætte. Kontakt den ansvarlige.";
                ready.TrySetException(new InvalidOperationException(error));
                Failed?.Invoke(error);
                return;
            }
        }
        catch (OperationCanceledException) { }
        catch
        {
            if (!token.IsCancellationRequested) Failed?.Invoke("Dikteringsforbindelsen blev afbrudt.");
        }
    }

    public async Task FinishAsync()
    {
        if (!IsRunning) return;
        var token = _cancellation!.Token;
        _microphone?.StopRecording();
        try
        {
            // Waits up to 2 seconds for the microphone to stop, so its last buffers are queued
            // before the channel is completed.
            if (_recordingStopped != null) await _recordingStopped.Task.WaitAsync(TimeSpan.FromSeconds(2), token);
            _acceptAudio = false;
            _audio!.Writer.TryComplete();
            // Completing the writer lets the sender drain and exit. The commit wait is created
            // before the commit is sent, so a fast reply isn't missed.
            await _sender!.WaitAsync(TimeSpan.FromSeconds(3));
            _lastCommit = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            await SendChunkAsync(_socket!, Array.Empty<byte>(), true, token);
            // If a timed wait expires, LastFinishConfirmed stays false and the user is warned. The
            // session is aborted in every case.
            await _lastCommit.Task.WaitAsync(TimeSpan.FromSeconds(4));
            LastFinishConfirmed = true;
        }
        catch (TimeoutException)
        {
            Failed?.Invoke("Den sidste indtaling blev ikke bekræftet. Kontrollér teksten før du fortsætter.");
        }
        catch (OperationCanceledException) { }
        finally
        {
            Abort();
        }
    }

    public void Abort()
    {
        _acceptAudio = false;
        // Microphone audio and further messages are ignored before the token is cancelled and
        // resources are disposed. _sender is kept so the next start can await it.
        _session++;
        _cancellation?.Cancel();
        _microphone?.Dispose();
        _microphone = null;
        _audio?.Writer.TryComplete();
        _socket?.Abort();
        _socket?.Dispose();
        _socket = null;
        _cancellation?.Dispose();
        _cancellation = null;
    }

    public void Dispose() => Abort();
}
