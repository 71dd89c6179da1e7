/*
 * Runs a live check of V4 Turbo speech through the backend and writes the results to a text file.
 * It gets a read session with the default voice and switches the session to the Text to Dialogue
 * protocol and model. It then streams one or two Danish sentences, charging their characters to a
 * usage ledger, and checks that PCM audio arrived. Any failure sets the process exit code to 1.
 * Cleanup aborts the stream, closes the ledger, and flushes usage from a separate outbox.
 */
using System.Text.Json;

namespace ScreenReaderTool;

internal static class V4BackendVerification
{
    /// <summary>
    /// With a marker, each of the two chunks calls it before its audio and ends a flush window.
    /// Without one, a single chunk is sent with no flush boundary.
    /// </summary>
    private static async IAsyncEnumerable<BufferedText> Text(Action? marker = null)
    {
        yield return new BufferedText { Text = "Dette er en kort test af sammenhængende dansk oplæsning med V4 Turbo. ", CompleteSentence = true, BeforeAudio = marker, FlushBoundary = marker is not null };
        if (marker is not null)
            yield return new BufferedText { Text = "Næste sætning fortsætter på samme forbindelse. ", CompleteSentence = true, BeforeAudio = marker, FlushBoundary = true };
        await Task.CompletedTask;
    }
    public static async Task RunAsync(bool tokenInQuery = false, bool tokenAsApiKey = false, bool sentenceMarkers = false)
    {
        var lines = new List<string>();
        INorriRiaApiClient? api = null; UsageReporter? usage = null; ReadUsageLedger? ledger = null;
        var provider = new ElevenLabsDialogueStreamingClient(null, line => { lock (lines) lines.Add("TRACE: " + line); }, tokenInQuery, tokenAsApiKey);
        try
        {
            // One 60-second limit covers every backend and provider call in the run.
            using var timeout = new CancellationTokenSource(60000);
            var identity = new NorriRiaIdentity();
            var credential = identity.LoadDeviceToken();
            using var json = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "norriria.config.json")));
            var config = json.RootElement;
            api = new NorriRiaApiClient(config.GetProperty("api_base_url").GetString()!);
            var voices = await api.VoicesAsync(credential, timeout.Token);
            var session = await api.ReadSessionAsync(new ReadRequest { InstallId = identity.InstallId, VoiceId = voices.First(v => v.Default).Id }, credential, Guid.NewGuid(), timeout.Token);
            lines.Add("INFO: Backend-issued TTS model=" + session.Elevenlabs.ModelId);
            lines.Add("INFO: Explicit probe requests eleven_v4_turbo over Text to Dialogue, with a fresh backend token only");
            lines.Add("INFO: Token placement=" + (tokenInQuery ? "query" : tokenAsApiKey ? "xi_api_key-initial-message" : "initial-message"));
            // A separate outbox file keeps verification usage out of the normal outbox.
            usage = new UsageReporter(api, Path.Combine(AppPaths.DataDirectory, "live-verification", "v4-usage-outbox.sqlite3"), legacyInstallId: null);
            usage.Configure(session.UsageReporting);
            ledger = usage.BeginReading(session.SessionId, credential, identity.InstallId, session.UsageReporting);
            session.Elevenlabs.ModelId = "eleven_v4_turbo"; session.Elevenlabs.Protocol = "text_to_dialogue"; session.Elevenlabs.TokenType = "ttd_websocket";
            await provider.ConnectAsync(session.Elevenlabs, timeout.Token);
            // The token is dropped from the session once the connection is open, so it is not kept
            // for later use.
            session.Elevenlabs.Token = null;
            long bytes = 0; int markers = 0;
            // ledger.BeforeTtsSend charges characters before each send, and the audio callback
            // only counts bytes.
            await provider.StreamAsync(session.Elevenlabs, session.Streaming, Text(sentenceMarkers ? () => { markers++; } : null), (audio, _) => { bytes += audio.Length; return Task.CompletedTask; }, ledger.BeforeTtsSend, timeout.Token);
            if (bytes == 0) throw new NorriRiaApiException("PROVIDER_UNAVAILABLE");
            lines.Add("PASS: Real V4 Turbo audio received using backend-issued single-use token; PCM bytes=" + bytes);
            if (sentenceMarkers)
            {
                // Exactly two marker calls are expected, one for each sentence window.
                if (markers != 2) throw new NorriRiaApiException("PROVIDER_UNAVAILABLE");
                lines.Add("PASS: Two sentence windows received real PCM and separate audio markers in one persistent V4 reading");
            }
        }
        catch (NorriRiaApiException ex) { lines.Add("FAIL: V4 capability code=" + ex.Code); Environment.ExitCode = 1; }
        catch { lines.Add("FAIL: V4 capability; no raw provider data logged"); Environment.ExitCode = 1; }
        finally
        {
            provider.Abort(); ledger?.Complete();
            // Stops the worker first, then forces a flush that ignores backoff. Both share a
            // 10-second limit, and their errors are ignored so that disposal and the result file
            // still happen.
            if (usage is not null) { try { using var stop = new CancellationTokenSource(10000); await usage.StopWorkerAsync(stop.Token); await usage.FlushAsync(stop.Token, true); } catch { } usage.Dispose(); }
            (api as IDisposable)?.Dispose();
            // The file name records which token placement or marker mode ran.
            File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, sentenceMarkers ? "verification-v4-sentences.txt" : tokenInQuery ? "verification-v4-backend-query.txt" : tokenAsApiKey ? "verification-v4-backend-api-field.txt" : "verification-v4-backend.txt"), lines);
        }
    }
}
