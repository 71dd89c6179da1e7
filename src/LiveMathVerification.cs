/*
 * Drives one image fixture through the real reading pipeline and checks the Danish speech that
 * comes back. Access is resolved, a default voice is picked and a ReadSessionManager is built.
 * That manager is wired to a recording OpenAI wrapper and to a playback sink that only counts PCM
 * bytes. The spoken text is matched against regexes for symbol-free speech, fraction scope, kept
 * task context and no solved answer. The finally block disposes the reader, flushes pending usage
 * through the still-open API client, then disposes that client and writes
 * verification-live-math.txt.
 */
namespace ScreenReaderTool;

using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

// Uses enrolled credentials and the real OpenAI/ElevenLabs pipeline for one public fixture.
internal static class LiveMathVerification
{
    public static async Task RunAsync(string fixturePath)
    {
        var lines = new List<string> { "UTC: " + DateTimeOffset.UtcNow.ToString("O") };
        // Initialization, the read and the voice lookup all share this 120-second budget.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(120));
        NorriRiaApiClient? api = null;
        UsageReporter? usage = null;
        ReadSessionManager? reader = null;
        try
        {
            var identity = new NorriRiaIdentity();
            var credential = identity.LoadDeviceToken();
            using var json = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "norriria.config.json")));
            var raw = json.RootElement.GetProperty("api_base_url").GetString();
            api = new NorriRiaApiClient(raw);
            var bootstrap = await VerificationAccess.ResolveAsync(api, identity, timeout.Token);
            // Reloads the stored token, since resolving access can leave a different token on disk
            // than the one read before it.
            credential = identity.LoadDeviceToken();
            bootstrap.Voices = await api.VoicesAsync(credential!, timeout.Token);
            // Prefers the voice flagged Default, else the first one. An empty voice list throws
            // here and ends in the generic catch.
            var voice = bootstrap.Voices.FirstOrDefault(v => v.Default)?.Id ?? bootstrap.Voices.First().Id;

            // With the background worker off, queued usage is sent only by the explicit flush in
            // finally.
            usage = new UsageReporter(api, Path.Combine(AppPaths.DataDirectory, "math-verification", "usage-outbox.sqlite3"), startWorker: false);
            var observedOpenAi = new ObservedOpenAi();
            long audioBytes = 0;
            // The lambda captures audioBytes, so every PCM chunk the playback receives adds its
            // length to this local.
            reader = new ReadSessionManager(api, observedOpenAi, new ElevenLabsStreamingClient(), () => new SilentPlayback(count => audioBytes += count), usage);
            await reader.InitializeAsync(identity.InstallId, credential!, bootstrap, voice, "normal", timeout.Token);
            lines.Add("MODEL: " + observedOpenAi.Model);
            lines.Add("SESSION PROMPT: characters=" + observedOpenAi.InstructionsLength + "; explicit math rules=" + observedOpenAi.MathRules);
            lines.Add("IMAGE SPEECH PROMPT: da-school-speech-v2");
            var spoken = await reader.ReadAsync(identity.InstallId, credential!, bootstrap, voice, "normal", File.ReadAllBytes(fixturePath), null, timeout.Token);
            lines.Add("PUBLIC FIXTURE SPOKEN TEXT: " + spoken);
            lines.Add("PCM bytes: " + audioBytes);

            var normalized = spoken.ToLowerInvariant();
            // Fails the no-symbol check if any operator, root, power or comparison sign or a LaTeX
            // frac/sqrt command appears, or if the slash is spoken as "skråstreg".
            var symbols = Regex.IsMatch(spoken, @"[/=√²³^≤≥≠×÷]|\\(?:frac|sqrt)") || normalized.Contains("skråstreg");
            var numeratorDenominator = Regex.IsMatch(normalized, @"to\s+divideret med\s+se") || Regex.IsMatch(normalized, @"tæller(?:en)?\W+to\b.*nævner(?:en)?\W+se\b", RegexOptions.Singleline);
            // Accepts either phrasing of the second fraction: the numerator/denominator form or an
            // opened and closed parenthesis followed by "divideret med to".
            var explicitParentheses = Regex.IsMatch(normalized, @"tæller(?:en)?\W+fem minus se\b.*nævner(?:en)?\W+to\b", RegexOptions.Singleline) ||
                Regex.IsMatch(normalized, @"(?:start )?parentes\W+fem minus se\W+(?:slut|luk) parentes\W+divideret med to\b");
            // All five phrases must be present, so dropping the problem wording or either unit
            // fails the context check.
            var taskContext = normalized.Contains("hushjørne") && normalized.Contains("kvartcirkel") && normalized.Contains("gør rede for") &&
                Regex.IsMatch(normalized, @"\bto meter\b") && Regex.IsMatch(normalized, @"\bfem meter\b");
            // Treats phrases like "se er lig med fire" or "løsningen er" as the model having
            // answered the task, which the check forbids.
            var solved = Regex.IsMatch(normalized, @"se (?:er lig med|lig med|er) (?:en|et|fire)\b") || normalized.Contains("løsningen er");
            Mark(!symbols, "Formula reaches TTS as Danish speech, without raw symbols or slash pronunciation", ref lines);
            Mark(numeratorDenominator && explicitParentheses, "Both fractions preserve numerator/denominator scope and pronounced variable se", ref lines);
            Mark(taskContext && !solved, "Problem text and units retained, task not solved", ref lines);
            // Uses the byte count from SilentPlayback. Zero means no audio chunk ever reached
            // playback.
            Mark(audioBytes > 0, "Math image produced real ElevenLabs PCM", ref lines);
        }
        catch (NorriRiaApiException ex) { lines.Add("FAIL: Live math pipeline code=" + ex.Code); Environment.ExitCode = 1; }
        catch { lines.Add("FAIL: Live math verification; credentials and raw provider errors omitted"); Environment.ExitCode = 1; }
        finally
        {
            reader?.Dispose();
            if (usage is not null)
            {
                try
                {
                    // Skips the flush when nothing is queued and records that as INFO, not PASS.
                    if (usage.Store.ReadyCount == 0)
                        lines.Add("INFO: No generated usage or outstanding reports to upload");
                    else
                    {
                        using var close = new CancellationTokenSource(10000);
                        // Gets its own 10-second token, so the flush still runs after the main
                        // 120-second budget has expired. Reports left in the store afterwards
                        // count as FAIL but stay on disk.
                        await usage.FlushAsync(close.Token, true);
                        if (usage.Store.ReadyCount == 0)
                            lines.Add("PASS: Actual usage acknowledged, counts only");
                        else
                        {
                            lines.Add("FAIL: Usage pending, retained on disk");
                            Environment.ExitCode = 1;
                        }
                    }
                }
                catch
                {
                    lines.Add("FAIL: Usage retained for retry");
                    Environment.ExitCode = 1;
                }
                usage.Dispose();
            }
            // Disposed only after the usage flush, because the UsageReporter sends its reports
            // through this client.
            api?.Dispose();
            File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, "verification-live-math.txt"), lines);
        }
    }
    static void Mark(bool ok, string label, ref List<string> lines)
    {
        lines.Add((ok ? "PASS: " : "FAIL: ") + label);
        if (!ok) Environment.ExitCode = 1;
    }

    // Wraps the real client and records the session model and prompt.
    private sealed class ObservedOpenAi : IOpenAiTextStreamingClient
    {
        /// <summary>
        /// Delegates every call to the real client. Only ConnectAsync also records what the session
        /// was configured with.
        /// </summary>
        readonly OpenAiRealtimeTextClient _client = new();
        public string? Model;
        public int InstructionsLength;
        public bool MathRules;
        public bool IsOpen => _client.IsOpen;
        public void Abort() => _client.Abort();
        public Task ConnectAsync(OpenAiSessionConfig config, int timeoutMs, CancellationToken token)
        {
            Model = config.Model;
            InstructionsLength = config.Instructions?.Length ?? 0;
            // Sets the flag only when the session instructions contain "matematik" in any letter
            // case. Null instructions give false.
            MathRules = config.Instructions?.Contains("matematik", StringComparison.OrdinalIgnoreCase) == true;
            return _client.ConnectAsync(config, timeoutMs, token);
        }
        public IAsyncEnumerable<string> ReadImageAsync(byte[] image, OpenAiSessionConfig config, int timeoutMs, CancellationToken token)
            => _client.ReadImageAsync(image, config, timeoutMs, token);
    }

    // Deterministic non-audibility seam: real PCM is counted but not played.
    private sealed class SilentPlayback(Action<int> receive) : IStreamingPlayback
    {
        /// <summary>
        /// Null because nothing is ever played, so there is no first-playback time.
        /// </summary>
        public long? FirstPlaybackMs => null;
        public Task AddAsync(byte[] bytes, Stopwatch clock, CancellationToken token)
        {
            // Honours cancellation before counting, so a cancelled read adds no bytes.
            token.ThrowIfCancellationRequested();
            receive(bytes.Length);
            return Task.CompletedTask;
        }
        public Task DrainAsync(CancellationToken token) => Task.CompletedTask;
        public void Dispose() { }
    }
}
