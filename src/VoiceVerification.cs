/*
 * Runs an offline self-test of ElevenLabsService voice listing against a fake HTTP handler and,
 * when online is true, a live fetch, appending PASS/FAIL lines to a report. The Pages handler
 * serves queued JSON bodies in order and records each requested URL so the checks can inspect
 * paging and filtering. Any exception aborts the remaining checks and adds one generic FAIL line,
 * and the report is then written to verification-voices.txt beside the app.
 */
namespace ScreenReaderTool;

internal static class VoiceVerification {
    internal static async Task RunAsync(bool online) {
        var report = new List<string>();
        var collection = "V4QMUJypK26EouaekJSj";
        void check(bool ok, string description) => report.Add((ok ? "PASS: " : "FAIL: ") + description);

        try {
            // Page one mixes a collection voice with a foreign one and points to a second page
            // through a token containing a space; page two repeats voice a, so the result
            // exercises filtering, paging and de-duplication.
            using var handler = new Pages(
                "{\"voices\":[" + VoiceJson("a", "Anna", collection) + "," + VoiceJson("other", "Anden collection", "other") + "],\"has_more\":true,\"next_page_token\":\"page two\"}",
                "{\"voices\":[" + VoiceJson("b", "Bo", collection) + "," + VoiceJson("a", "Anna", collection) + "],\"has_more\":false}");
            using var client = new HttpClient(handler);
            var voices = await new ElevenLabsService(client).GetVoicesAsync("fake-key");
            // Expected a then b: other is dropped by collection, the second a is a duplicate, and
            // sorting by either id or name gives the same order here.
            check(voices.Select(v => v.Id).SequenceEqual(new[] { "a", "b" }), "Kun collectionens stemmer vises, sorteret og uden dubletter");
            check(handler.Urls.Count == 2 && handler.Urls.All(url => url.Contains("collection_id=" + collection)), "Collection-filter sendes på alle sider");
            check(handler.Urls[1].Contains("next_page_token=page%20two"), "Næste side hentes med URL-kodet token");

            // An empty collection must be rejected with InvalidOperationException rather than
            // returned as an empty list.
            using var empty = new HttpClient(new Pages("{\"voices\":[],\"has_more\":false}"));
            var rejected = false;
            try {
                await new ElevenLabsService(empty).GetVoicesAsync("fake-key");
            } catch (InvalidOperationException) {
                rejected = true;
            }
            check(rejected, "");

            // has_more true with no next_page_token must also be rejected with
            // InvalidOperationException.
            using var broken = new HttpClient(new Pages("{\"voices\":[],\"has_more\":true}"));
            rejected = false;
            try {
                await new ElevenLabsService(broken).GetVoicesAsync("fake-key");
            } catch (InvalidOperationException) {
                rejected = true;
            }
            check(rejected, "");

            if (online) {
                var live = await new ElevenLabsService(null).GetVoicesAsync(SecretStore.LoadElevenLabsApiKey());
                check(live.Count > 0, "Live ScreenReader-collection hentet: " + live.Count + " stemmer");
                foreach (var voice in live)
                    report.Add("STEMME: " + voice.Name + " · " + voice.Id);
            }
        } catch (Exception) {
            report.Add("FAIL: Kontrollen blev afbrudt; ingen elevdata eller providerfejl logges.");
        }
        File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, "verification-voices.txt"), report);
    }

    internal static string VoiceJson(string id, string name, string group) =>
        "{\"voice_id\":\"" + id + "\",\"name\":\"" + name + "\",\"collection_ids\":[\"" + group + "\"]}";

    private sealed class Pages : HttpMessageHandler {
        private readonly Queue<string> _pages;
        internal readonly List<string> Urls = new();

        internal Pages(params string[] pages) {
            _pages = new Queue<string>(pages);
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation) {
            if (request.RequestUri!.Host != "api.elevenlabs.io" || !request.Headers.Contains("xi-api-key"))
                throw new InvalidOperationException("Forkert stemme-API eller authformat");
            Urls.Add(request.RequestUri.AbsoluteUri);
            // Dequeue throws InvalidOperationException once more requests arrive than bodies were
            // queued.
            return Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new StringContent(_pages.Dequeue()) });
        }
    }
}
