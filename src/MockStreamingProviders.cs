/*
 * Fakes the OpenAI and ElevenLabs streaming clients for local runs, with no network. Connecting
 * only checks the token and sets IsOpen, and Abort clears it; timeouts are ignored. Image reading
 * streams four fixed fragments, text fixing yields one corrected string, and TTS streaming turns
 * each text chunk into one fixed silent audio buffer.
 */
using System.Runtime.CompilerServices;
namespace ScreenReaderTool;
/// <summary>
/// Deterministisk lokal streaming-udvikling.
/// </summary>
internal sealed class MockStreamingProviders : IOpenAiTextStreamingClient, IElevenLabsStreamingClient
{
    public bool IsOpen { get; private set; }
    public void Abort() => IsOpen = false;
    public Task ConnectAsync(OpenAiSessionConfig config, int timeout, CancellationToken token) { token.ThrowIfCancellationRequested(); IsOpen = true; return Task.CompletedTask; }
    public Task ConnectAsync(ElevenLabsSessionConfig config, CancellationToken token) { token.ThrowIfCancellationRequested(); IsOpen = true; return Task.CompletedTask; }
    /// <summary>
    /// Usage is set only after the last fragment, so a consumer that stops early never records it.
    /// </summary>
    public async IAsyncEnumerable<string> ReadImageAsync(byte[] image, OpenAiSessionConfig config, int timeoutMs, [EnumeratorCancellation] CancellationToken token) { foreach (string part in (new[] { "Dette ", "er ", "en ", "udviklingstest." })) { token.ThrowIfCancellationRequested(); yield return part; await Task.Delay(5, token); } config.ReceivedUsage["total_tokens"] = 42; }
    public async IAsyncEnumerable<string> FixTextAsync(string text, OpenAiSessionConfig config, int timeoutMs, [EnumeratorCancellation] CancellationToken token) { token.ThrowIfCancellationRequested(); yield return text.Replace("jag", "jeg").Replace("desamber", "december"); config.ReceivedUsage["total_tokens"] = 42; await Task.Yield(); }
    /// <summary>
    /// Each chunk is counted with the pacing tag length, first through beforeTextSend and then in
    /// TransmittedTtsCharacters; BeforeAudio runs before the chunk's 4800 zero bytes go to the
    /// audio callback.
    /// </summary>
    public async Task StreamAsync(ElevenLabsSessionConfig config, StreamingConfig streaming, IAsyncEnumerable<BufferedText> text, Func<byte[], CancellationToken, Task> audio, Action<int> beforeTextSend, CancellationToken token) { await foreach (var part in text.WithCancellation(token)) { beforeTextSend(part.Text.Length + config.PacingTag.Length); config.TransmittedTtsCharacters += part.Text.Length + config.PacingTag.Length; part.BeforeAudio?.Invoke(); await audio(new byte[4800], token); } }
}
