using System.Runtime.CompilerServices;
using System.Text;
using NAudio.Wave;
using Xunit;

namespace ScreenReaderTool.Tests;

public sealed class SpeechOutputTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "norriria-tests-" + Guid.NewGuid());
    private readonly string _install = Guid.NewGuid().ToString();
    private readonly BootstrapResponse _demo = new() { Mode = "demo", Controls = new() };
    private readonly List<string> _sent = [];
    private readonly SoundCard _card = new();
    private FakeBackend _backend = null!;
    private UsageReporter _usage = null!;

    public void Dispose() { _card.Dispose(); _usage?.Dispose(); try { Directory.Delete(_folder, true); } catch (IOException) { } }

    // Joined as MainWindow.EnsureBackend joins it, on faked backend and provider sockets.
    private ReadSessionManager Reader(string model = "eleven_v4_turbo")
    {
        _backend = new FakeBackend
        {
            Answer = (path, request, body) => path switch
            {
                "/api/public/v1/read-session" => FakeBackend.Json(200, FakeBackend.ReadSession(request, model)),
                "/api/public/v1/usage/report" => FakeBackend.RecordUsage(body),
                _ => null,
            },
        };
        var api = new NorriRiaApiClient("https://backend.test/", _backend);
        _usage = new UsageReporter(api, Path.Combine(_folder, "usage.sqlite3"), startWorker: false);
        return new ReadSessionManager(api, new OpenAiRealtimeTextClient(FakeProviders.OpenAi),
            new ElevenLabsStreamingClient(null, FakeProviders.ElevenLabs(_sent)), _card.Begin, _usage);
    }

    private async Task<UsageBatchReport> Reported()
    {
        await _usage.FlushAsync(CancellationToken.None, force: true);
        Assert.Equal(0, _usage.Store.PendingCount);
        return Assert.Single(_backend.UsageReports());
    }

    [Theory]
    [InlineData("eleven_v4_turbo", "slow", "[slowly] ", 1)]
    [InlineData("eleven_flash_v2_5", "normal", "", 2)]
    public async Task ReadingATextSpeaksItInOrderAndRecordsItsUsage(string model, string pace, string tag, int sessions)
    {
        const string text = "Vandet stiger til vejrs som damp. Dråberne falder ned som regn og løber tilbage til havet.";
        using var reader = Reader(model);
        Assert.Equal(text, await reader.ReadAsync(_install, null, _demo, null, pace, null, text, CancellationToken.None));
        Assert.All(_sent, part => Assert.StartsWith(tag, part));
        Assert.Equal(string.Concat(_sent), _card.Heard());
        Assert.Equal(text, string.Concat(_sent.Select(part => part[tag.Length..])));
        Assert.Equal(_card.Heard().Length, (await Reported()).TtsCharacters);
        Assert.Equal(text, await reader.ReadAsync(_install, null, _demo, null, pace, null, reader.LastSpokenText, CancellationToken.None));
        Assert.Equal(sessions, _backend.Count("/api/public/v1/read-session")); // the dialogue connection stays open between readings
    }

    [Fact]
    public async Task ReadingAnImageSpeaksWhatTheImageSays()
    {
        const string shown = "Opgave 1. Læs teksten og svar på spørgsmålene.";
        using var reader = Reader();
        Assert.Equal(shown, await reader.ReadAsync(_install, null, _demo, null, "normal", Encoding.UTF8.GetBytes(shown), null, CancellationToken.None));
        Assert.Equal(shown, _card.Heard());
        var report = await Reported();
        Assert.Equal((shown.Length, shown.Split(' ').Length), (report.TtsCharacters, report.OpenaiTokens));
    }

    [Theory]
    [InlineData("eleven_v4_turbo")]
    [InlineData("eleven_flash_v2_5")]
    public async Task EachSentenceOfAPointerReadingIsMarkedWhenItsOwnAudioStartsPlaying(string model)
    {
        string[] sentences = ["Første sætning står her. ", "Anden sætning følger efter. ", "Tredje sætning slutter. "];
        var heardAtMarker = new string?[sentences.Length];
        async IAsyncEnumerable<BufferedText> Pointer(int maxChunkChars, int maxSpokenChars, [EnumeratorCancellation] CancellationToken token)
        {
            for (int i = 0; i < sentences.Length; i++)
            {
                int index = i;
                yield return new BufferedText { Text = sentences[i], CompleteSentence = true, FlushBoundary = true, BeforeAudio = () => heardAtMarker[index] = _card.Heard() };
                await Task.Yield();
            }
        }
        using var reader = Reader(model);
        Assert.Equal(string.Concat(sentences), await reader.ReadAsync(_install, null, _demo, null, "normal", null, null, CancellationToken.None, directText: Pointer));
        for (int i = 0; i < sentences.Length; i++)
        {
            string before = string.Concat(sentences[..i]);
            Assert.StartsWith(before, heardAtMarker[i]);
            Assert.True(heardAtMarker[i]!.Length < before.Length + sentences[i].Length, heardAtMarker[i]);
        }
    }

    [Fact]
    public async Task FixingSpellingReturnsTheCorrectedTextWithoutSpeaking()
    {
        using var reader = Reader();
        Assert.Equal("jeg kommer i december", await reader.FixAsync(_install, null, _demo, "", "normal", "jag kommer i desamber", CancellationToken.None));
        Assert.Equal("", _card.Heard());
    }

    [Theory]
    [InlineData("Her sker en fejl hos stemmetjenesten.", false)]
    [InlineData("Her lukker stemmetjenesten forbindelsen.", false)]
    [InlineData("Her bliver stemmetjenesten tavs.", true)]
    public async Task AProviderErrorCloseOrTimeOutEndsTheReadingAndKeepsItsUsage(string text, bool timesOut)
    {
        using var reader = Reader();
        var clock = System.Diagnostics.Stopwatch.StartNew();
        var error = await Assert.ThrowsAsync<NorriRiaApiException>(() =>
            reader.ReadAsync(_install, null, _demo, null, "normal", null, text, CancellationToken.None));
        Assert.Equal(("PROVIDER_UNAVAILABLE", timesOut), (error.Code, clock.ElapsedMilliseconds >= 2500)); // an error ends well before the 5 s time-out
        Assert.False(reader.HasOpenSession);
        Assert.Equal(text.Length, (await Reported()).TtsCharacters);
    }

    [Fact]
    public async Task StopEndsTheReadingAtOnceAndKeepsItsUsage()
    {
        const string text = "Her bliver stemmetjenesten tavs.";
        using var reader = Reader();
        var reading = reader.ReadAsync(_install, null, _demo, null, "normal", null, text, CancellationToken.None);
        for (int wait = 0; _sent.Count == 0 && wait < 200; wait++) await Task.Delay(10);
        var stopped = System.Diagnostics.Stopwatch.StartNew();
        reader.Stop();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => reading);
        Assert.True(stopped.ElapsedMilliseconds < 2000 && !reader.HasOpenSession);
        Assert.Equal(text.Length, (await Reported()).TtsCharacters);
    }

    [Fact]
    public void PcmProviderPlaysVersionedAudioByteExactAndSilenceOtherwise()
    {
        var pcm = new DirectPcmProvider(new WaveFormat(24_000, 16, 1));
        byte[] audio = [1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12], read = new byte[8];
        bool Silent() => read.All(b => b == 0);
        Assert.True(pcm.Read(read, 0, 8) == 8 && Silent());
        pcm.Begin(1);
        int markers = 0;
        pcm.MarkNextAudio(1, () => markers++);
        pcm.AddSamples(1, audio, 0, 3);
        pcm.AddSamples(1, audio, 3, 4);
        pcm.AddSamples(1, audio, 7, 3);
        pcm.CompleteChunk(1);
        Assert.Equal((0, 4L), (pcm.TakePlayedMarkers(1, 7).Count(), pcm.PendingPlaybackBytes(1, 14)));
        pcm.Read(read, 0, 8);
        Assert.Equal(audio[..8], read);
        Assert.False(pcm.IsDrained(1, 16) || pcm.HasPlayed(1, 8));
        pcm.Read(read, 0, 8);
        Assert.Equal([9, 10, 0, 0, 0, 0, 0, 0], read);
        Assert.True(pcm.IsDrained(1, 18) && pcm.HasPlayed(1, 9));
        Assert.Single(pcm.TakePlayedMarkers(1, 8))!.Invoke();
        Assert.Equal(1, markers);

        pcm.Begin(2);
        pcm.AddSamples(2, audio, 0, 8);
        pcm.Clear();
        pcm.AddSamples(2, audio, 0, 8); // a late packet of the stopped reading
        pcm.Begin(3);
        pcm.AddSamples(3, audio, 0, 1);
        pcm.Begin(4);
        pcm.AddSamples(3, audio, 0, 8);
        pcm.AddSamples(4, audio, 4, 8);
        pcm.End(3);
        pcm.Read(read, 0, 8);
        Assert.Equal(audio[4..], read);
        pcm.AddSamples(4, audio, 0, 1);
        Assert.Throws<InvalidOperationException>(() => pcm.CompleteChunk(4)); // half a sample left
        pcm.AddSamples(4, audio, 0, 8);
        pcm.End(4);
        pcm.Read(read, 0, 8);
        Assert.True(Silent());
    }
}
