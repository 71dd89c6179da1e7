/*
 * Runs self-checks of the image-reading path and writes PASS and FAIL lines to a text file beside
 * the executable. RunImageCheckAsync sends a real image file through OpenRouterImageService using
 * stored keys, scores the reply with IsCompleteMathFixture, and can also play it through
 * SpeechService. RunAsync works offline. It inspects the request payload, then drives the service
 * through FixtureHandler, whose call counter, status and flags are changed between steps. Any
 * exception ends a run with one generic FAIL line, and the report file is still written.
 */
using System.Drawing;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ScreenReaderTool;

internal static class ProVerification
{
    /// <summary>
    /// Returns true only when all six tests pass on the lower-cased text. The regex needs "opgave",
    /// then whitespace, then "1", "et" or "en" as a whole word, so "Opgave 1" matches but "Opgave
    /// 12" does not.
    /// </summary>
    internal static bool IsCompleteMathFixture(string text)
    {
        var lower = text.ToLowerInvariant();
        var checks = new[]
        {
            Regex.IsMatch(lower, @"opgave\s+(?:1|et|en)\b"),
            lower.Contains("lineær funktion"),
            lower.Contains("tre gange"),
            lower.Contains("minus syv"),
            lower.Contains("af to"),
            lower.Contains("sytten")
        };
        return checks.All(check => check);
    }

    internal static async Task RunImageCheckAsync(string path, bool playAudio = false)
    {
        var report = new List<string>();
        try
        {
            using var bitmap = new Bitmap(path);
            var model = "google/gemini-2.5-pro";
            // The last argument is the test key, which RunAsync shows being tried once after the
            // primary key gets a 402 response.
            var result = await new OpenRouterImageService(null).ReadAsync(OpenRouterImageService.EncodeImage(bitmap), SecretStore.LoadOpenRouterApiKey(), model, CancellationToken.None, SecretStore.LoadOpenRouterTestKey());
            report.Add("MODEL: " + model);
            var ok = IsCompleteMathFixture(result.SpokenText);
            report.Add((ok ? "PASS: " : "FAIL: ") + "Opgave 1 med begge formler og funktionsværdi i oplæsningsteksten");
            // Playback speaks ForSpeech with the saved voice id. The PASS line is added only if
            // SpeakAsync returns without throwing.
            if (playAudio)
            {
                using var speech = new SpeechService();
                var settings = ScreenReaderTool.ProgramSettings.Load();
                await speech.SpeakAsync(result.ForSpeech, SecretStore.LoadElevenLabsApiKey(), settings.ElevenLabsVoiceId, "normal");
                report.Add("PASS: AI-resultatet blev sendt til ElevenLabs og afspillet til slut uden API-/afspilningsfejl.");
            }
        }
        catch (Exception) { report.Add("FAIL: Kontrollen blev afbrudt; ingen elevdata eller providerfejl logges."); }
        File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, "verification-pro-image.txt"), report);
    }

    internal static async Task RunAsync()
    {
        var report = new List<string>();
        // Records the label and throws on failure, so the first failing check stops the rest. The
        // report then ends with that FAIL label followed by the generic catch line.
        void Check(bool ok, string label)
        {
            report.Add((ok ? "PASS: " : "FAIL: ") + label);
            if (!ok) throw new InvalidOperationException(label);
        }
        try
        {
            Check(typeof(ScreenReaderTool.ProgramSettings).GetProperty("ProImageEnabled") is null, "Områdeaflæsning leveres af appen uden Pro-indstilling");
            // A 3200×1800 source is wider than 2048, so decoding the encoded PNG shows whether
            // EncodeImage scaled it down.
            using var image = new Bitmap(3200, 1800);
            var png = OpenRouterImageService.EncodeImage(image);
            using var stream = new MemoryStream(png); using var scaled = new Bitmap(stream);
            Check(scaled.Width == 2048 && scaled.Height <= 2048, "Kun nyt skaleret PNG-udsnit sendes");
            using var payload = JsonDocument.Parse(OpenRouterImageService.CreatePayload(png, "google/gemini-2.5-pro"));
            var root = payload.RootElement; var provider = root.GetProperty("provider");
            Check(!root.TryGetProperty("response_format", out _), "API-kald kræver ikke længere JSON-output fra modellen");
            // The reasoning token budget must be below the overall max_tokens, and reasoning must
            // be excluded from the reply.
            Check(root.GetProperty("reasoning").GetProperty("max_tokens").GetInt32() < root.GetProperty("max_tokens").GetInt32() && root.GetProperty("reasoning").GetProperty("exclude").GetBoolean(), "Reasoning-budget er begrænset; kun slutteksten bruges");
            Check(provider.GetProperty("zdr").GetBoolean() && provider.GetProperty("data_collection").GetString() == "deny" && !provider.GetProperty("allow_fallbacks").GetBoolean(), "ZDR påkrævet; ingen privatlivs-lempende fallback");
            // The image is expected as the second content part of the second message, in the form
            // of a PNG data URL.
            Check(root.GetProperty("messages")[1].GetProperty("content")[1].GetProperty("image_url").GetProperty("url").GetString()!.StartsWith("data:image/png;base64,"), "Billedet vedhæftes som PNG i API-kaldet");
            const string fixture = "f af x er lig med tre gange x minus syv. En stigende kurve med to markerede punkter. Aksernes tal kan ikke læses sikkert.";
            // Builds the smallest response body used here: one choice with finish_reason "stop"
            // and the fixture as its content.
            var success = JsonSerializer.Serialize(new { choices = new[] { new { finish_reason = "stop", message = new { content = fixture } } } });
            var handler = new FixtureHandler(success);
            using var client = new HttpClient(handler);
            var service = new OpenRouterImageService(client);
            var result = await service.ReadAsync(png, "fake-test-key", "google/gemini-2.5-pro", CancellationToken.None);
            // This check passes only with exactly one transport call and spoken text equal to the
            // fixture.
            Check(handler.Calls == 1 && result.SpokenText == fixture, "Falsk transport læser ren oplæsningstekst uden eksternt API");
            Check(result.ForSpeech == fixture, "Kun AI-oplæsningsteksten sendes videre, uden ekstra indledning eller overskrifter");
            var rejected = false;
            // A "length" finish reason marks a cut-off answer, and it must make ParseResponse
            // throw InvalidOperationException.
            try { OpenRouterImageService.ParseResponse("{\"choices\":[{\"finish_reason\":\"length\"}]}"); } catch (InvalidOperationException) { rejected = true; }
            Check(rejected, "Trunkeret svar oplæses ikke");
            rejected = false;
            try { OpenRouterImageService.ParseResponse("{\"choices\":[{\"finish_reason\":\"stop\",\"message\":{\"content\":\"**Opgave 1**\"}}]}"); } catch (InvalidOperationException) { rejected = true; }
            Check(rejected, "Markdown-formateret svar oplæses ikke");
            // With an already-cancelled token the counter must stay at 1, so ReadAsync has to
            // observe cancellation before sending.
            using var cancelled = new CancellationTokenSource(); cancelled.Cancel();
            try { await service.ReadAsync(png, "fake-test-key", "google/gemini-2.5-pro", cancelled.Token); } catch (OperationCanceledException) { }
            Check(handler.Calls == 1, "Stop før afsendelse forhindrer API-kald");
            // The handler now waits on an infinite delay tied to the request token, so only
            // cancelling during the call can finish it. That surfaces as an
            // OperationCanceledException.
            handler.WaitForCancellation = true;
            using var during = new CancellationTokenSource();
            var task = service.ReadAsync(png, "fake-test-key", "google/gemini-2.5-pro", during.Token);
            during.Cancel();
            var cancelledDuring = false;
            try { await task; } catch (OperationCanceledException) { cancelledDuring = true; }
            Check(cancelledDuring, "Stop annullerer igangværende API-kald");
            // A 403 response must throw InvalidOperationException after exactly one more transport
            // call.
            handler.WaitForCancellation = false; handler.Status = HttpStatusCode.Forbidden;
            rejected = false;
            var before = handler.Calls;
            try { await service.ReadAsync(png, "fake-test-key", "google/gemini-2.5-pro", CancellationToken.None); } catch (InvalidOperationException) { rejected = true; }
            Check(rejected && handler.Calls == before + 1, "API-afvisning stopper uden automatisk retry/fallback");
            // The first call gets 402 and every later call gets 200, so two calls show the test
            // key was used once after the credit rejection.
            var fallbackHandler = new FixtureHandler(success) { Status = HttpStatusCode.PaymentRequired, SucceedAfterFirst = true };
            using (var fallbackClient = new HttpClient(fallbackHandler))
            {
                await new OpenRouterImageService(fallbackClient).ReadAsync(png, "fake-primary-key", "google/gemini-2.5-pro", CancellationToken.None, "fake-test-key");
                Check(fallbackHandler.Calls == 2, "Kreditafvisning bruger autoriseret testnøgle én gang");
                // A 403 must not lead to a second attempt, even with a test key supplied.
                var blockedHandler = new FixtureHandler(success) { Status = HttpStatusCode.Forbidden };
                using var blockedClient = new HttpClient(blockedHandler);
                try { await new OpenRouterImageService(blockedClient).ReadAsync(png, "fake-primary-key", "google/gemini-2.5-pro", CancellationToken.None, "fake-test-key"); } catch (InvalidOperationException) { }
                Check(blockedHandler.Calls == 1, "Andre afvisninger omgås ikke med testnøglen");
            }
        }
        catch (Exception) { report.Add("FAIL: Kontrollen blev afbrudt; ingen elevdata eller providerfejl logges."); }
        File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, "verification-pro.txt"), report);
    }

    /// <summary>
    /// A fake transport that returns body for every request. Calls also counts requests that fail
    /// the destination check.
    /// </summary>
    private sealed class FixtureHandler(string body) : HttpMessageHandler
    {
        internal int Calls;
        internal HttpStatusCode Status = HttpStatusCode.OK;
        internal bool WaitForCancellation;
        internal bool SucceedAfterFirst;
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
        {
            Calls++;
            // Any other host or auth scheme throws, which fails the surrounding run.
            if (request.RequestUri?.Host != "openrouter.ai" || request.Headers.Authorization?.Scheme != "Bearer") throw new InvalidOperationException("Forkert API-destination eller authformat");
            if (WaitForCancellation) await Task.Delay(Timeout.Infinite, cancellation);
            // For example, with Status 402 and SucceedAfterFirst set, call 1 returns 402 and call
            // 2 returns 200.
            return new HttpResponseMessage((SucceedAfterFirst && Calls > 1) ? HttpStatusCode.OK : Status) { Content = new StringContent(body) };
        }
    }
}
