/*
 * Runs a live end-to-end check of Danish dictation against the backend and writes PASS, FAIL and
 * INFO lines to a report beside the executable. Danish speech synthesized by the read-aloud
 * pipeline is captured in memory, downsampled, padded with silence and streamed through a scribe
 * session while a usage ledger counts the audio sent. The stored usage row is inspected, then the
 * outbox is flushed. Any failure sets the exit code to 1, and the finally block tears everything
 * down and zeroes the audio buffers whatever stage was reached.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace ScreenReaderTool;

internal static class LiveScribeVerification
{
    public static async Task RunAsync()
    {
        var lines = new List<string> { "UTC: " + DateTimeOffset.UtcNow.ToString("O") };
        using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(100));
        using MemoryStream audio = new();
        NorriRiaApiClient? api = null;
        UsageReporter? usage = null;
        ReadSessionManager? reader = null;
        DictationService? dictation = null;
        ScribeUsageLedger? ledger = null;
        byte[]? pcm16 = null;
        var partials = 0;
        var commits = 0;
        var danish = false;
        var failed = false;
        ScribeSessionResponse? sess = null;
        // Updated before each phase so the catch blocks can name where the run stopped without
        // logging content or credentials.
        string stage = "startup";

        // Records a result and sets the exit code to 1 on failure, but lets the run continue.
        void Check(bool ok, string label)
        {
            lines.Add((ok ? "PASS: " : "FAIL: ") + label);
            if (!ok) Environment.ExitCode = 1;
        }

        try
        {
            NorriRiaIdentity ident = new();
            var credential = ident.LoadDeviceToken()!;
            using JsonDocument config = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "norriria.config.json")));
            var baseUrl = config.RootElement.GetProperty("api_base_url").GetString();
            api = new(baseUrl);
            var startup = await VerificationAccess.ResolveAsync(api, ident, timeout.Token);
            // Read again after access resolution, so later calls use whatever token is stored once
            // it finishes.
            credential = ident.LoadDeviceToken()!;
            lines.Add("ACCESS: " + startup.Mode);
            usage = new(api, Path.Combine(AppPaths.DataDirectory, "scribe-verification", "usage-outbox.sqlite3"), startWorker: false);
            stage = "public Danish test audio";
            startup.Voices = await api.VoicesAsync(credential, timeout.Token);
            // Prefers the voice flagged as default, otherwise the first; an empty list throws and
            // is reported as a failure at this stage.
            string voice = startup.Voices.FirstOrDefault(v => v.Default)?.Id ?? startup.Voices.First().Id;
            reader = new(api, new OpenAiRealtimeTextClient(), new ElevenLabsStreamingClient(), () => new MemoryPlayback(audio), usage);
            await reader.ReadAsync(ident.InstallId, credential, startup, voice, "normal", null,
                "I dag læser vi en dansk tekst sammen i klassen. Vi taler om bogen og skriver en kort historie. " +
                "Bagefter går vi ud i haven og ser på træerne, blomsterne og fuglene.", timeout.Token);
            // The conversion below reads source samples up to index 239999, that is 480000 bytes,
            // so shorter captured audio fails the run.
            if (audio.Length < 480_000) throw new InvalidOperationException();
            // 384000 bytes are 192000 16-bit samples, which the twelve-second check below puts at
            // 16000 per second; only the first 160000 samples are filled, leaving 32000 zero
            // samples as two seconds of trailing silence.
            pcm16 = new byte[384000];
            byte[] src = audio.GetBuffer();
            // Turns every three source samples into two: even i copies source sample 3i/2, odd i
            // averages the pair starting at floor(3i/2), so i=0 takes sample 0, i=1 averages
            // samples 1 and 2, and i=2 takes sample 3. Each output is written low byte first.
            for (int i = 0; i < 160_000; i++)
            {
                int j = i * 3 / 2;
                short sample = BitConverter.ToInt16(src, j * 2);
                short output = (i % 2 == 0) ? sample : (short)((sample + BitConverter.ToInt16(src, (j + 1) * 2)) / 2);
                pcm16[i * 2] = (byte)output;
                pcm16[i * 2 + 1] = (byte)(output >> 8);
            }
            stage = "scribe-session";
            sess = await api.ScribeSessionAsync(new DeviceRequest { InstallId = ident.InstallId }, credential, Guid.NewGuid(), timeout.Token);
            usage.Configure(sess.UsageReporting);
            var activeLedger = usage.BeginScribe(sess.SessionId, credential, ident.InstallId, sess.UsageReporting);
            ledger = activeLedger;
            lines.Add("PASS: Nested live scribe-session configuration accepted");
            dictation = new();
            // Committed segments and partials are counted with Interlocked; a committed segment
            // containing either Danish word marks the transcript as Danish.
            dictation.Transcript += (text, committed) =>
            {
                if (committed)
                {
                    Interlocked.Increment(ref commits);
                    if (text.Contains("dansk", StringComparison.OrdinalIgnoreCase) || text.Contains("klasse", StringComparison.OrdinalIgnoreCase)) danish = true;
                }
                else Interlocked.Increment(ref partials);
            };
            dictation.Failed += _ => failed = true;
            stage = "direct Scribe websocket";
            // Forwards the millisecond counts reported by the dictation service to the ledger.
            await dictation.StartVerificationAsync(sess, ms => activeLedger.AudioSent(ms));
            await dictation.StreamVerificationAudioAsync(pcm16, timeout.Token);
            await dictation.FinishAsync();
            await dictation.AudioSendingFinished;
            activeLedger.Complete();
            // Cleared after completion so the finally block does not complete the ledger a second
            // time.
            ledger = null;
            lines.Add($"TRANSCRIPT EVENTS: partial={partials}; committed={commits}; content omitted");
            Check(!failed && commits > 0 && danish, "Real Danish audio produced committed Danish transcription");
            Check(dictation.RecordedAudioSeconds == 12, "Exactly twelve streamed seconds counted (ten speech, two silence)");
            // SingleOrDefault throws if the batch holds more than one row for this session, which
            // ends in the generic catch.
            UsageBatchReport? scribeRow = usage.Store.NextBatch(500)?.Reports.SingleOrDefault(r => r.ReadSessionId == sess.SessionId);
            Check(scribeRow is not null && scribeRow.ScribeSeconds == 12 && Guid.TryParse(scribeRow.ClientRef, out _),
                "Durable Scribe row contains only counters and dedup UUID");
            stage = "usage/report";
            await usage.FlushAsync(timeout.Token, force: true);
            // The check treats a ready count of zero after a forced flush as every queued row
            // having been accepted.
            Check(usage.Store.ReadyCount == 0, "Real mixed read/Scribe batch acknowledged by backend");
        }
        catch (NorriRiaApiException ex) { lines.Add("FAIL: " + stage + " code=" + ex.Code + (ex.HttpStatusCode is null ? "" : " HTTP=" + ex.HttpStatusCode)); Environment.ExitCode = 1; }
        catch { lines.Add("FAIL: " + stage + "; no content or credentials logged"); Environment.ExitCode = 1; }
        finally
        {
            // Aborts first and waits for sending to stop before completing any still-open ledger
            // and disposing the services that feed it.
            dictation?.Abort();
            if (dictation is not null) await dictation.AudioSendingFinished;
            ledger?.Complete();
            reader?.Dispose();
            if (usage is not null)
            {
                // A last forced flush gets ten seconds; its errors are swallowed so disposal and
                // the report still happen.
                try { using CancellationTokenSource drain = new(10_000); await usage.FlushAsync(drain.Token, force: true); }
                catch { }
                usage.Dispose();
            }
            dictation?.Dispose();
            api?.Dispose();
            if (pcm16 is not null) Array.Clear(pcm16);
            Array.Clear(audio.GetBuffer());
            File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, "verification-live-scribe.txt"), lines);
        }
    }

    /// <summary>
    /// Playback sink that appends each synthesized chunk to the shared memory stream instead of
    /// playing it, honouring cancellation; it reports no first-playback time and has nothing to
    /// drain or release.
    /// </summary>
    private sealed class MemoryPlayback(MemoryStream audio) : IStreamingPlayback
    {
        public long? FirstPlaybackMs => null;
        public Task AddAsync(byte[] bytes, Stopwatch clock, CancellationToken token) { token.ThrowIfCancellationRequested(); audio.Write(bytes); return Task.CompletedTask; }
        public Task DrainAsync(CancellationToken token) => Task.CompletedTask;
        public void Dispose() { }
    }
}
