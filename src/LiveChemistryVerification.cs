/*
 * Runs live end-to-end checks of the reading pipeline against the API whose base URL comes from
 * the config file beside the executable. Each run resolves access and the device credential, then
 * picks the default voice. VerifyPointerSequenceAsync feeds a caller's DirectReadingSequence
 * through a ReadSessionManager with real playback and returns how many sentence callbacks fired.
 * RunAsync reads a fixed formula sample into an in-memory capture and saves it as a WAV file, then
 * reads four streamed sentences twice: first into the capture, then through real playback. Results
 * go as PASS, INFO, TRACE or FAIL lines into a text file beside the executable, and any failure
 * sets the exit code to 1.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using NAudio.Wave;

namespace ScreenReaderTool;

internal static class LiveChemistryVerification
{
    /// <summary>
    /// Chemical formulas written with ASCII digits plus one with a subscript digit; RunAsync
    /// requires ReadAsync to return this text unchanged.
    /// </summary>
    private const string Sample = "Vand er H2O. Kuldioxid er CO2. Salt er NaCl. Glukose har formlen C6H12O6. Syre er H2SO4. Ilt er O₂.";
    /// <summary>
    /// Returns how many sentence callbacks sequence.Stream raised, stopping after maxSentences
    /// flush boundaries; with inspectBounds each callback also starts VisibleBounds on the thread
    /// pool without awaiting it.
    /// </summary>
    internal static async Task<int> VerifyPointerSequenceAsync(
        DirectReadingSequence sequence,
        int maxSentences = int.MaxValue,
        bool inspectBounds = false)
    {
        // One 120-second budget covers config, access resolution, voice lookup, reading and the
        // final flush.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(120));
        using var document = JsonDocument.Parse(File.ReadAllText(
            Path.Combine(
                AppContext.BaseDirectory,
                "norriria.config.json")));
        using var api = new NorriRiaApiClient(
            document.RootElement.GetProperty("api_base_url").GetString()!);
        var identity = new NorriRiaIdentity();
        var access = await VerificationAccess.ResolveAsync(
            api,
            identity,
            timeout.Token);
        var credential = identity.LoadDeviceToken();
        access.Voices = await api.VoicesAsync(credential, timeout.Token);
        // First throws when no voice is marked Default, so the run fails here before any reading
        // starts.
        var voice = access.Voices.First(v => v.Default).Id;
        using var usage = new UsageReporter(
            api,
            Path.Combine(
                AppPaths.DataDirectory,
                "chemistry-verification",
                "usage-outbox.sqlite3"));
        using var speech = new SpeechService();
        using var manager = new ReadSessionManager(
            api,
            new OpenAiRealtimeTextClient(),
            new ElevenLabsStreamingClient(),
            speech.BeginStreaming,
            usage);
        // Captured by the iterator's callback and read after ReadAsync completes; Interlocked is
        // used because the callback may run on another thread.
        var markers = 0;
        try
        {
            // With null text, the manager pulls text from directText, passing its own limit and
            // total through to sequence.Stream.
            await manager.ReadAsync(
                identity.InstallId,
                credential,
                access,
                voice,
                "normal",
                null,
                null,
                timeout.Token,
                directText: (limit, total, ct) => LimitedStreamAsync(limit, total, ct));
            return markers;
        }
        finally
        {
            // Usage is flushed whether reading succeeded or threw; flush failures, including
            // timeouts, are swallowed so the read's own result or exception is what surfaces.
            try
            {
                await usage.FlushAsync(timeout.Token, force: true);
            }
            catch
            {
            }
        }

        // Forwards each sequence item and ends once maxSentences FlushBoundary items have been
        // yielded, including the one that reaches the limit; with maxSentences 2 the stream stops
        // right after the second boundary item.
        async IAsyncEnumerable<BufferedText> LimitedStreamAsync(
            int limit,
            int total,
            [System.Runtime.CompilerServices.EnumeratorCancellation]
            CancellationToken ct)
        {
            var flushed = 0;
            await foreach (var item in sequence.Stream(limit, total, sentence =>
            {
                Interlocked.Increment(ref markers);
                if (inspectBounds)
                {
                    // Uses CancellationToken.None and is never awaited, so the bounds call
                    // outlives the timeout and its result or exception is not observed.
                    _ = Task.Run(() => sequence.VisibleBounds(sentence), CancellationToken.None);
                }
            }, ct))
            {
                yield return item;
                // Short-circuit evaluation means flushed only increments on boundary items, so
                // partial items never count toward the limit.
                if (item.FlushBoundary && ++flushed >= maxSentences)
                {
                    yield break;
                }
            }
        }
    }

    /// <summary>
    /// Runs three readings in order, sharing one API client, usage reporter and 120-second timeout;
    /// stage names the current step for FAIL lines.
    /// </summary>
    internal static async Task RunAsync()
    {
        var lines = new List<string>();
        var stage = "setup";
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(120));
        // Declared outside the try so the finally block can dispose whichever of them were created
        // before a failure.
        NorriRiaApiClient? api = null;
        UsageReporter? usage = null;
        ReadSessionManager? manager = null;
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(
                Path.Combine(
                    AppContext.BaseDirectory,
                    "norriria.config.json")));
            api = new NorriRiaApiClient(
                document.RootElement.GetProperty("api_base_url").GetString()!);
            var identity = new NorriRiaIdentity();
            var access = await VerificationAccess.ResolveAsync(
                api, identity, timeout.Token);
            var credential = identity.LoadDeviceToken();
            access.Voices = await api.VoicesAsync(credential, timeout.Token);
            var voice = access.Voices.First(v => v.Default).Id;
            usage = new UsageReporter(
                api,
                Path.Combine(
                    AppPaths.DataDirectory,
                    "chemistry-verification",
                "usage-outbox.sqlite3"));
            // Capture appends synthesized audio here instead of playing it; the WAV export and the
            // growth check after the second reading both use its length.
            using var audio = new MemoryStream();
            manager = new ReadSessionManager(
                api,
                new OpenAiRealtimeTextClient(),
                new ElevenLabsStreamingClient(value => lines.Add("TRACE: " + value)),
                () => new Capture(audio),
                usage);
            stage = "reading";
            var clock = Stopwatch.StartNew();
            // Given Sample as text and no directText, the result must equal Sample and some audio
            // must have arrived, or stage "reading" fails.
            var first = await manager.ReadAsync(
                identity.InstallId,
                credential,
                access,
                voice,
                "normal",
                null,
                Sample,
                timeout.Token);
            if (first != Sample || audio.Length == 0)
            {
                throw new InvalidOperationException();
            }
            // Saves the raw captured bytes under a 24 kHz, 16-bit mono header; the copy is cleared
            // after writing.
            using (var writer = new WaveFileWriter(
                Path.Combine(AppContext.BaseDirectory, "kemiske-formler-test.wav"),
                new WaveFormat(24000, 16, 1)))
            {
                var bytes = audio.ToArray();
                writer.Write(bytes, 0, bytes.Length);
                Array.Clear(bytes);
            }
            lines.Add("PASS: Original synthetic text retained; real ElevenLabs audio bytes=" + audio.Length + "; elapsed ms=" + clock.ElapsedMilliseconds);
            stage = "pointer-style multi-sentence reading";
            // The capture keeps growing across readings, so this reading's audio is the length
            // difference from here.
            var beforePointerAudio = audio.Length;
            var pointerMarkers = 0;
            var pointerResult = await manager.ReadAsync(
                identity.InstallId,
                credential,
                access,
                voice,
                "normal",
                null,
                null,
                timeout.Token,
                directText: (limit, total, ct) => StreamSentencesAsync(limit, total, ct));
            // Each of the four sentences must fire BeforeAudio once, and together they are well
            // over 200 characters, so a shorter result means text was lost.
            if (pointerMarkers != 4 || pointerResult.Length < 200 || audio.Length <= beforePointerAudio)
            {
                throw new InvalidOperationException();
            }
            lines.Add(
                "PASS: Four pointer-style sentences, markers=" +
                pointerMarkers +
                "; audio bytes=" +
                (audio.Length - beforePointerAudio));
            // Yields four fixed sentences, each a complete sentence and flush boundary, ignoring
            // limit and total; Task.Yield after each item lets the consumer run before the next
            // one is produced.
            async IAsyncEnumerable<BufferedText> StreamSentencesAsync(
                int limit,
                int total,
                [System.Runtime.CompilerServices.EnumeratorCancellation]
                CancellationToken ct)
            {
                string[] texts =
                [
                    "I dag undersøger klassen hvordan vand bevæger sig i naturen. ",
                    "Solen varmer havet op og vandet stiger til vejrs som damp. ",
                    "Når luften bliver koldere dannes der små dråber i skyerne. ",
                    "Til sidst falder dråberne ned som regn og løber tilbage til havet. "
                ];
                for (var i = 0; i < texts.Length; i++)
                {
                    var text = texts[i];
                    ct.ThrowIfCancellationRequested();
                    yield return new BufferedText
                    {
                        Text = text,
                        CompleteSentence = true,
                        FlushBoundary = true,
                        BeforeAudio = () =>
                        {
                            pointerMarkers++;
                        }
                    };
                    await Task.Yield();
                }
            }
            stage = "pointer-style reading with real audio playback";
            // A separate manager plays audio through SpeechService but reuses api and usage, so
            // this using block disposes only the manager and speech service while the outer
            // finally disposes the rest.
            using (var realPlaybackSpeech = new SpeechService())
            using (var realPlaybackManager = new ReadSessionManager(
                api,
                new OpenAiRealtimeTextClient(),
                new ElevenLabsStreamingClient(value => lines.Add("TRACE: " + value)),
                realPlaybackSpeech.BeginStreaming,
                usage))
            {
                // Reset because StreamSentencesAsync's BeforeAudio callbacks share this counter
                // with the previous reading.
                pointerMarkers = 0;
                var playbackClock = Stopwatch.StartNew();
                var playbackResult = await realPlaybackManager.ReadAsync(
                    identity.InstallId,
                    credential,
                    access,
                    voice,
                    "normal",
                    null,
                    null,
                    timeout.Token,
                    directText: (limit, total, ct) => StreamSentencesAsync(limit, total, ct));
                if (pointerMarkers != 4 || playbackResult.Length < 200)
                {
                    throw new InvalidOperationException();
                }
                lines.Add(
                    "PASS: Real audio playback completed four pointer-style sentences; " +
                    "elapsed ms=" + playbackClock.ElapsedMilliseconds);
            }
            stage = "usage";
            await usage.FlushAsync(timeout.Token, force: true);
            // A ReadyCount of zero after the forced flush means nothing is left queued; leftovers
            // stay in the outbox and are logged as INFO rather than a failure.
            lines.Add(usage.Store.ReadyCount == 0
                ? "PASS: Existing usage reporting acknowledged"
                : "INFO: Usage retained for retry");
        }
        catch (NorriRiaApiException error)
        {
            // API errors log only their Code and other exceptions only their type name, so
            // exception messages never reach the log file.
            lines.Add("FAIL: " + stage + " code=" + error.Code);
            Environment.ExitCode = 1;
        }
        catch (Exception error)
        {
            lines.Add("FAIL: " + stage + " type=" + error.GetType().Name);
            Environment.ExitCode = 1;
        }
        finally
        {
            // The manager is disposed before the usage reporter it uses, and the API client last
            // since both depend on it.
            manager?.Dispose();
            if (usage != null)
            {
                try
                {
                    // A fresh 10-second token is used because the main timeout may already have
                    // expired; errors are ignored so the log file is still written.
                    using var flushTimeout = new CancellationTokenSource(
                        TimeSpan.FromSeconds(10));
                    await usage.FlushAsync(flushTimeout.Token, force: true);
                }
                catch
                {
                }
                usage.Dispose();
            }
            api?.Dispose();
            // Written even after a failure, replacing any earlier log file.
            File.WriteAllLines(
                Path.Combine(
                    AppContext.BaseDirectory,
                    "verification-live-chemistry.txt"),
                lines);
        }
    }
    /// <summary>
    /// Playback sink that appends every chunk to the shared MemoryStream and completes at once; it
    /// reports no first-playback time and holds nothing to dispose.
    /// </summary>
    private sealed class Capture(MemoryStream audio) : IStreamingPlayback
    {
        public long? FirstPlaybackMs => null;
        public Task AddAsync(
            byte[] bytes,
            Stopwatch clock,
            CancellationToken token)
        {
            // Checks cancellation before writing, so a cancelled read adds no further bytes to the
            // capture.
            token.ThrowIfCancellationRequested();
            audio.Write(bytes);
            return Task.CompletedTask;
        }
        public Task DrainAsync(CancellationToken token) => Task.CompletedTask;
        public void Dispose()
        {
        }
    }
}
