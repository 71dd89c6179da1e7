/*
 * Lists the voices of one ElevenLabs voice collection and speaks one passage as raw PCM over HTTP.
 * GetVoicesAsync requests pages until has_more is no longer true, keeps voices whose group list
 * names the collection, then removes duplicate ids and sorts by name. CreateSpeechJson builds the
 * speech request and puts a pacing tag in front only for the default model. SpeechTextLimit
 * subtracts that tag's length from TextChunker.SpeechChunkLength. StreamSpeechPcmAsync hands each
 * read of the response body to a callback. Requests go through the injected HttpClient or one
 * static client shared by every instance.
 */
using System.Text;
using System.Text.Json;

namespace ScreenReaderTool;

internal sealed record ElevenLabsVoice(string Id, string Name);

/// <summary>
/// ElevenLabs over HTTP: the voices of the ScreenReader collection, and the legacy speech
/// path that streams one passage as 24 kHz PCM.
/// </summary>
internal sealed class ElevenLabsService(HttpClient? client = null)
{
    private const string Collection = "V4QMUJypK26EouaekJSj";
    private const string DefaultModel = "eleven_v4_turbo";
    private static readonly HttpClient Shared = new();
    private readonly HttpClient _http = client ?? Shared;

    /// <summary>
    /// Every page of the collection's voices, de-duplicated and sorted by name. A settings
    /// answer (<c>allowed_voices</c>) is read the same way.
    /// </summary>
    public async Task<List<ElevenLabsVoice>> GetVoicesAsync(string apiKey)
    {
        var voices = new List<ElevenLabsVoice>();
        // A null token means the first request, which is sent without next_page_token. The loop
        // ends when a page leaves the token null.
        string? page = null;
        do
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "https://api.elevenlabs.io/v2/voices?page_size=100&collection_id="
                + Collection + (page is null ? "" : "&next_page_token=" + Uri.EscapeDataString(page)));
            request.Headers.Add("xi-api-key", apiKey);
            using var response = await _http.SendAsync(request);
            response.EnsureSuccessStatusCode();
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            JsonElement root = document.RootElement;
            // Two answer shapes are accepted. allowed_voices entries carry id and
            // assignable_voice_ids; voices entries carry voice_id and collection_ids.
            bool settings = root.TryGetProperty("allowed_voices", out JsonElement allowed);
            foreach (JsonElement voice in (settings ? allowed : root.GetProperty("voices")).EnumerateArray())
            {
                string? id = Text(voice, settings ? "id" : "voice_id");
                // A voice is kept only if its id is not blank and its group array holds the
                // collection id exactly, compared ordinally. A missing name falls back to the id.
                if (!string.IsNullOrWhiteSpace(id) && voice.TryGetProperty(settings ? "assignable_voice_ids" : "collection_ids", out JsonElement groups)
                    && groups.ValueKind == JsonValueKind.Array && groups.EnumerateArray().Any(group => group.GetString() == Collection))
                    voices.Add(new(id, Text(voice, "name") ?? id));
            }
            // If has_more is true but next_page_token is missing, this throws instead of returning
            // a partial list.
            page = root.TryGetProperty("has_more", out JsonElement more) && more.ValueKind == JsonValueKind.True
                ? Text(root, "next_page_token") ?? throw new InvalidOperationException("Stemmelisten fra ElevenLabs mangler næste side.")
                : null;
        } while (page is not null);
        // The check runs after all pages, so callers never receive an empty list.
        if (voices.Count == 0) throw new InvalidOperationException("Ingen stemmer er tilgængelige i ScreenReader-collectionen.");
        // DistinctBy keeps the first voice for each id, ignoring case. For example, "Ab" on page
        // one and "aB" on page two give one entry, the page-one voice.
        return [.. voices.DistinctBy(voice => voice.Id, StringComparer.OrdinalIgnoreCase)
            .OrderBy(voice => voice.Name, StringComparer.CurrentCultureIgnoreCase)];
    }

    private static string? Text(JsonElement element, string name) =>
        element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    // V4 Turbo sets its pace with an audio tag in front of the text.
    private static string PacingTag(string? modelId, string pacingMode) => (modelId ?? DefaultModel) != DefaultModel ? ""
        : pacingMode == "slow" ? "[slowly] " : pacingMode == "fast" ? "[rushed] " : "";

    /// <summary>The most plain text one request takes, so text and tag stay within 600 characters.</summary>
    public static int SpeechTextLimit(string modelId, string pacingMode) =>
        TextChunker.SpeechChunkLength - PacingTag(modelId, pacingMode).Length;

    /// <summary>
    /// A null model becomes the default, so the tag still applies. For example, ("Hej", null,
    /// "slow") gives text "[slowly] Hej". Default serializer options write a null previousText as
    /// JSON null.
    /// </summary>
    public static string CreateSpeechJson(string text, string? modelId, string pacingMode, string? previousText = null) =>
        JsonSerializer.Serialize(new
        {
            text = PacingTag(modelId, pacingMode) + text,
            model_id = modelId ?? DefaultModel,
            previous_text = previousText,
            voice_settings = new { similarity_boost = 0.75, use_speaker_boost = false }
        });

    /// <summary>Streams the passage's speech as PCM 24 kHz, 16-bit mono, as it arrives.</summary>
    public async Task StreamSpeechPcmAsync(string apiKey, string voiceId, string modelId, string text, string pacingMode,
        Action<byte[], int> onPcm, CancellationToken cancellation, string? previousText = null)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "https://api.elevenlabs.io/v1/text-to-speech/"
            + Uri.EscapeDataString(voiceId) + "/stream?output_format=pcm_24000")
        {
            Content = new StringContent(CreateSpeechJson(text, modelId, pacingMode, previousText), Encoding.UTF8, "application/json")
        };
        request.Headers.Add("xi-api-key", apiKey);
        // ResponseHeadersRead returns once the headers arrive, so audio reaches the callback while
        // the body is still downloading.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(cancellation).ConfigureAwait(false);
        // 4800 bytes is 100 ms of 24 kHz 16-bit mono (24000 × 2 = 48000 bytes per second). The
        // same array is reused for every read, so the callback must copy the bytes before it
        // returns.
        var buffer = new byte[4800];
        int count;
        // count can be below 4800 and need not be even. Nothing here aligns reads to 2-byte
        // samples.
        while ((count = await stream.ReadAsync(buffer, cancellation).ConfigureAwait(false)) > 0)
            onPcm(buffer, count);
    }
}
