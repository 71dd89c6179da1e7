/*
 * Runs live spelling corrections of fixed Danish inputs against the backend and writes a PASS,
 * FAIL or INFO report beside the executable. Each case goes through the read-session manager's fix
 * call and is compared with an exact expected string; the first mismatch or error stops the run
 * and sets the exit code to 1. Usage is then flushed, and the finally block repeats a bounded
 * flush and disposes everything.
 */
using System.IO;
using System.Text.Json;

namespace ScreenReaderTool;

internal static class LiveSpellingVerification
{
    internal static async Task RunAsync()
    {
        List<string> lines = [];
        // Set to each case label in turn, so a failure line names the case that stopped the run.
        string stage = "setup";
        using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(120));
        NorriRiaApiClient? api = null;
        UsageReporter? usage = null;
        ReadSessionManager? manager = null;
        try
        {
            using JsonDocument json = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "norriria.config.json")));
            var baseUrl = json.RootElement.GetProperty("api_base_url").GetString();
            api = new(baseUrl);
            NorriRiaIdentity identity = new();
            BootstrapResponse access = await VerificationAccess.ResolveAsync(api, identity, timeout.Token);
            var credential = identity.LoadDeviceToken()!;
            access.Voices = await api.VoicesAsync(credential, timeout.Token);
            // First throws when no voice is flagged default, which ends the run as a setup
            // failure.
            var voice = access.Voices.First(v => v.Default).Id;
            usage = new(api, Path.Combine(AppPaths.DataDirectory, "spelling-verification", "usage-outbox.sqlite3"), startWorker: false);
            // The playback factory throws, so any attempt by a fix call to start audio fails that
            // case.
            manager = new(api, new OpenAiRealtimeTextClient(), new ElevenLabsStreamingClient(), () => throw new InvalidOperationException("Spelling must not start playback"), usage);
            (string label, string input, string expected)[] cases =
            [
                ("reported sentence", "Jag skal skriv en stil om dinosavr.", "Jeg skal skrive en stil om dinosaurer."),
                ("phonetic spelling", "jag kommer i desamber", "jeg kommer i december"),
                ("already correct", "Jeg læser en bog.", "Jeg læser en bog."),
                ("line breaks", "Jeg læser en bog.\n\nJeg skriver en stil.", "Jeg læser en bog.\n\nJeg skriver en stil."),
                ("question remains text", "Hvad heder du?", "Hvad hedder du?"),
                ("Word paragraphs", WordSpellingSelection.ToPlainText("Bevar denne overskrift.\rJag skal skriv en stil om dinosavr.\rBevar denne slutning."),
                    "Bevar denne overskrift.\nJeg skal skrive en stil om dinosaurer.\nBevar denne slutning.")
            ];
            // The Word case feeds carriage-return paragraphs converted by ToPlainText and expects
            // newline-separated text back.
            foreach ((string label, string input, string expected) in cases)
            {
                stage = label;
                string actual = await manager.FixAsync(identity.InstallId, credential, access, voice, "normal", input, timeout.Token);
                // Only for the Word case, a mismatch is tolerated when the output, converted again
                // and split on newlines with trailing spaces trimmed per line, matches the
                // expected lines.
                bool wordLines = label == "Word paragraphs" && WordSpellingSelection.ToPlainText(actual).Split('\n').Select(line => line.TrimEnd(' ')).SequenceEqual(expected.Split('\n'));
                // The serialized output is logged before throwing, and the generic catch then
                // records the failing label.
                if (actual != expected && !wordLines) { lines.Add("FAIL: Synthetic output mismatch: " + JsonSerializer.Serialize(actual)); throw new InvalidOperationException("Synthetic spelling mismatch"); }
                // Reaching here with a mismatch means only the tolerated Word case differed by
                // trailing spaces.
                if (actual != expected) lines.Add("INFO: AI added trailing paragraph spaces; no runtime cleanup is applied.");
                lines.Add("PASS: " + label);
            }
            stage = "usage";
            await usage.FlushAsync(timeout.Token, force: true);
            // Rows still queued stay in the outbox rather than failing the run.
            lines.Add(usage.Store.ReadyCount == 0 ? "PASS: Measured usage acknowledged" : "INFO: Usage retained for retry");
        }
        catch (NorriRiaApiException ex) { lines.Add("FAIL: " + stage + " code=" + ex.Code); Environment.ExitCode = 1; }
        catch (Exception ex) { lines.Add($"FAIL: {stage} type={ex.GetType().Name}"); Environment.ExitCode = 1; }
        finally
        {
            manager?.Dispose();
            // The final flush gets ten seconds and its errors are swallowed so disposal and the
            // report still happen.
            if (usage is not null) { try { using CancellationTokenSource close = new(10000); await usage.FlushAsync(close.Token, force: true); } catch { } usage.Dispose(); }
            api?.Dispose();
            File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, "verification-live-spelling.txt"), lines);
        }
    }
}
