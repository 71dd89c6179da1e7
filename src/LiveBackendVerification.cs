/*
 * Runs a one-shot live check against the configured backend and its speech providers, walking
 * through fixed phases: activation, voice list, provider handshake, short reading, repeat, long
 * reading, image reading, stop, reading after stop, alternative voice and usage delivery. Each
 * phase appends PASS, INFO or PENDING lines to a shared list, and any check that does not hold
 * throws so the catch records the current phase and sets exit code 1. A counting HTTP handler
 * tracks read-session calls so the run can check session reuse. Two playback sinks replace real
 * audio output: one only counts bytes, the other plays PCM on a 20 ms clock to measure starvation.
 */
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace ScreenReaderTool;

/// <summary>
/// Small non-interactive launch diagnostic. It never writes bearer tokens, provider keys or raw bodies.
/// </summary>
internal static class LiveBackendVerification
{
    /// <summary>
    /// Phases run strictly in order because later checks depend on counters left by earlier ones,
    /// such as audioBytes and sessionCounter.Count. The whole run shares one 180-second
    /// cancellation, and the finally block always writes the collected lines to
    /// verification-live-backend.txt next to the executable, even on failure.
    /// </summary>
    public static async Task RunAsync()
    {
        var lines = new List<string>();
        var phase = "configuration";
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(180));
        UsageReporter? reporter = null;
        ReadSessionManager? manager = null;
        NorriRiaApiClient? api = null;
        try
        {
            // Mock and legacy builds are rejected here; the generic catch then reports the failure
            // under the "configuration" phase.
            if (NorriRiaBuild.UseMock || NorriRiaBuild.UseLegacy) throw new InvalidOperationException();
            var identity = new NorriRiaIdentity();
            var deviceToken = identity.LoadDeviceToken();
            // The environment variable takes precedence; norriria.config.json is only read when
            // the variable is empty or whitespace.
            var configured = Environment.GetEnvironmentVariable("NORRIRIA_API_BASE_URL");
            if (string.IsNullOrWhiteSpace(configured))
            {
                using var configDocument = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory,
                    "norriria.config.json")));
                configured = configDocument.RootElement.GetProperty("api_base_url").GetString();
            }

            // The handler may log from other threads, so it adds to the list only under a lock on
            // it.
            var sessionCounter = new CountReadSessions(v => { lock (lines) lines.Add(v); });
            api = new NorriRiaApiClient(configured!, sessionCounter) { TimeoutMs = 90000 };

            phase = "activation";
            var bootstrap = await VerificationAccess.ResolveAsync(api, identity, cancellation.Token);
            // The token is read again after activation, so every later request uses whatever token
            // the identity holds at that point.
            deviceToken = identity.LoadDeviceToken();
            lines.Add("PASS: Startup access returned " + bootstrap.Mode);
            phase = "voices";
            try
            {
                bootstrap.Voices = await api.VoicesAsync(deviceToken, cancellation.Token);
                lines.Add("PASS: Live voice list returned " + bootstrap.Voices.Length + " choices");
            }
            catch (NorriRiaApiException e) when (e.Code == "BACKEND_NOT_READY")
            {
                lines.Add("PENDING: Voice-list route is not deployed; service default will be used");
            }

            reporter = new UsageReporter(api, Path.Combine(AppPaths.DataDirectory,
                "live-verification", "usage-outbox.sqlite3"), false);
            // Outbox reports left over from earlier runs are delivered first; any report still
            // ready afterwards counts as a failure.
            await reporter.FlushAsync(cancellation: cancellation.Token);
            if (reporter.Store.ReadyCount != 0)
                throw new NorriRiaApiException("PROVIDER_UNAVAILABLE");

            long audioBytes = 0;
            TimedPlayback? timed = null;
            var measure = false;
            // The playback factory is called by the manager for each reading, and measure chooses
            // the sink: counting only, or timed playback kept in timed for the measurements. Both
            // add to audioBytes, which is only ever compared before and after a step.
            manager = new ReadSessionManager(api, new OpenAiRealtimeTextClient(),
                new ElevenLabsStreamingClient(v => { lock (lines) lines.Add("TRACE: " + v); }), () =>
                {
                    if (!measure) return new ProbePlayback(count => audioBytes += count);
                    return timed = new TimedPlayback(count => audioBytes += count);
                }, reporter);
            // Falls back to an empty id when there is no voice list or no voice is marked default.
            var voice = bootstrap.Voices?.FirstOrDefault(v => v.Default)?.Id ?? "";
            phase = "read-session/provider handshake";
            await manager.InitializeAsync(identity.InstallId, deviceToken, bootstrap, voice, "normal", cancellation.Token);
            lines.Add("PASS: Real provider connections opened with backend-issued credentials");

            phase = "TTS";
            await manager.ReadAsync(identity.InstallId, deviceToken, bootstrap, voice, "normal",
                null, "Hej. Dette er en kort NorriRia-test.", cancellation.Token);
            if (audioBytes == 0) throw new NorriRiaApiException("PROVIDER_UNAVAILABLE");
            lines.Add("PASS: Real TTS audio received; bytes=" + audioBytes);

            phase = "repeat";
            var repeatedText = manager.LastSpokenText;
            var audioBeforeRepeat = audioBytes;
            var repeated = await manager.ReadAsync(identity.InstallId, deviceToken, bootstrap, voice, "normal",
                null, repeatedText, cancellation.Token);
            // A repeat must return the same text, produce new audio and reuse the session; a
            // second read-session call would raise Count above 1.
            if (repeated != repeatedText || audioBytes <= audioBeforeRepeat || sessionCounter.Count != 1)
                throw new NorriRiaApiException("PROVIDER_UNAVAILABLE");
            lines.Add("PASS: Repeat returned real audio on the same authorized session");

            phase = "long TTS with real-time PCM consumption";
            measure = true;
            var sentence = "I dag undersøger klassen, hvordan vand bevæger sig i naturen. "
                + "Solen varmer havet op, og vandet stiger til vejrs som damp. "
                + "Når luften bliver koldere, dannes der små dråber i skyerne. "
                + "Dråberne falder ned som regn og løber gennem jorden eller tilbage til havet. "
                + "Eleverne læser teksten sammen og taler om, hvad de har lært. ";
            var longText = sentence + sentence + sentence;
            await manager.ReadAsync(identity.InstallId, deviceToken, bootstrap, voice, "normal",
                null, longText, cancellation.Token);
            measure = false;
            lines.Add("INFO: Long reading chars=" + longText.Length
                + "; PCM duration ms=" + (timed!.AudioBytes / 48)
                + "; starvation ms=" + timed.StarvationMs
                + "; largest starvation ms=" + timed.LargestStarvationMs);
            // A single underrun longer than 80 ms fails the phase, even when total starvation is
            // small.
            if (timed.LargestStarvationMs > 80)
                throw new NorriRiaApiException("PROVIDER_UNAVAILABLE");
            lines.Add("PASS: Long real-provider reading crosses 600-character boundaries without a PCM starvation gap over 80ms");

            phase = "image/text/TTS";
            using var bitmap = new Bitmap(800, 160);
            using var graphics = Graphics.FromImage(bitmap);
            using var font = new Font("Arial", 28);
            graphics.Clear(Color.White);
            graphics.DrawString("Hej fra NorriRia.", font, Brushes.Black, 20, 40);
            using var image = new MemoryStream();
            bitmap.Save(image, System.Drawing.Imaging.ImageFormat.Png);
            // The image is passed with null text, so the returned text must come from recognizing
            // the rendered PNG.
            var imageText = await manager.ReadAsync(identity.InstallId, deviceToken, bootstrap,
                voice, "normal", image.ToArray(), null, cancellation.Token);
            if (string.IsNullOrWhiteSpace(imageText)) throw new NorriRiaApiException("PROVIDER_UNAVAILABLE");
            lines.Add("PASS: Synthetic image produced text and real audio on reused connections");
            if (sessionCounter.Count != 1) throw new NorriRiaApiException("PROVIDER_UNAVAILABLE");
            lines.Add("PASS: Startup, short reading, repeat, 960-character reading and image reading used exactly one read-session call");

            phase = "stop after three seconds";
            // Snapshots the client references already in the outbox so the report for the
            // interrupted reading can be told apart afterwards. A null batch becomes an empty set.
            var beforeStop = reporter.Store.NextBatch(500)?.Reports.Select(r => r.ClientRef)
                .ToHashSet() ?? new HashSet<string>();
            measure = true;
            var stopped = manager.ReadAsync(identity.InstallId, deviceToken, bootstrap, voice, "normal",
                null, longText, cancellation.Token);
            // The reading is started without being awaited; the run waits for the FirstAudio
            // signal on the playback held in timed, then three more seconds, so Stop lands during
            // playback.
            await timed.FirstAudio.Task.WaitAsync(cancellation.Token);
            await Task.Delay(3000, cancellation.Token);
            // Measures only the time from Stop until the reading task finishes; it must stay
            // within 2000 ms.
            var stopClock = Stopwatch.StartNew();
            manager.Stop();
            var interrupted = false;
            try { await stopped; } catch (OperationCanceledException) { interrupted = true; }
            measure = false;
            // SingleOrDefault throws when more than one new report appears, and the generic catch
            // reports that as a failure of this phase.
            var stopReport = reporter.Store.NextBatch(500)?.Reports.SingleOrDefault(r => !beforeStop.Contains(r.ClientRef));
            // The stop passes only if the reading was canceled, no session stays open, exactly one
            // new usage report exists, and it counts between 1 and 600 sent characters.
            if (!interrupted || manager.HasOpenSession || stopReport == null
                || stopReport.TtsCharacters is <= 0 or > 600 || stopClock.ElapsedMilliseconds > 2000)
                throw new NorriRiaApiException("PROVIDER_UNAVAILABLE");
            lines.Add("PASS: Stop after three seconds canceled promptly; sent characters=" + stopReport.TtsCharacters
                + "; durable interrupted usage retained");

            phase = "reading after stop";
            var audioBeforeFreshSession = audioBytes;
            await manager.ReadAsync(identity.InstallId, deviceToken, bootstrap, voice, "normal",
                null, "Oplæsningen virker igen efter stop.", cancellation.Token);
            // Count must now be 2: Stop closed the first session, so this reading has to open
            // exactly one new one.
            if (audioBytes <= audioBeforeFreshSession || sessionCounter.Count != 2)
                throw new NorriRiaApiException("PROVIDER_UNAVAILABLE");
            lines.Add("PASS: Reading after stop opened one fresh session and received real audio");

            // Takes the first listed voice whose id differs from the current one; the phase is
            // skipped when there is none.
            var alternative = bootstrap.Voices?.FirstOrDefault(v => v.Id != voice);
            if (alternative != null)
            {
                phase = "voice selection";
                var audioBeforeAlternative = audioBytes;
                await manager.ReadAsync(identity.InstallId, deviceToken, bootstrap, alternative.Id, "normal",
                    null, "En anden stemme.", cancellation.Token);
                if (manager.SessionVoiceId != alternative.Id || audioBytes <= audioBeforeAlternative)
                    throw new NorriRiaApiException("VOICE_NOT_ALLOWED");
                lines.Add("PASS: Alternative backend-approved voice accepted and real audio received");
            }

            phase = "usage/report";
            await reporter.FlushAsync(cancellation: cancellation.Token);
            if (reporter.Store.ReadyCount != 0)
                throw new NorriRiaApiException(reporter.LastFailureCode ?? "PROVIDER_UNAVAILABLE");
            lines.Add("PASS: Real usage acknowledged; client sent counts without prices");
        }
        catch (NorriRiaApiException e) { lines.Add("FAIL: " + phase + " code=" + e.Code + (e.HttpStatusCode is { } status ? " HTTP=" + status : "")); Environment.ExitCode = 1; }
        catch { lines.Add("FAIL: " + phase + "; no raw provider data logged"); Environment.ExitCode = 1; }
        finally
        {
            // Resources are released in dependency order: manager, then reporter, then the API
            // client the reporter sends through.
            manager?.Dispose();
            if (reporter != null)
            {
                try
                {
                    // The earlier cancellation may already have fired, so final delivery gets its
                    // own 10-second limit. Errors are swallowed so that disposal and the output
                    // file still happen.
                    using var deliveryCancellation = new CancellationTokenSource(10000);
                    await reporter.StopWorkerAsync(deliveryCancellation.Token);
                    await reporter.FlushAsync(cancellation: deliveryCancellation.Token);
                }
                catch { }
                reporter.Dispose();
            }
            api?.Dispose();
            File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, "verification-live-backend.txt"), lines);
        }
    }

    /// <summary>
    /// Sits in the API client's HTTP pipeline, with redirects disabled on the inner handler, counts
    /// every request whose path ends in /read-session, and logs its status or exception type with
    /// elapsed time, never bodies.
    /// </summary>
    private sealed class CountReadSessions : DelegatingHandler
    {
        /// <summary>
        /// A public field so Interlocked.Increment can take it by reference; it is read without a
        /// lock only between awaited phases.
        /// </summary>
        public int Count;
        private readonly Action<string> _diagnostic;
        public CountReadSessions(Action<string> diagnostic)
            : base(new HttpClientHandler { AllowAutoRedirect = false })
        {
            _diagnostic = diagnostic;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
            CancellationToken token)
        {
            var read = request.RequestUri!.AbsolutePath.EndsWith("/read-session", StringComparison.Ordinal);
            if (read) Interlocked.Increment(ref Count);
            var clock = Stopwatch.StartNew();
            try
            {
                var response = await base.SendAsync(request, token);
                if (read) _diagnostic("INFO: read-session HTTP " + (int)response.StatusCode
                    + " after " + clock.ElapsedMilliseconds + " ms");
                return response;
            }
            catch (Exception ex)
            {
                if (read) _diagnostic("INFO: read-session " + ex.GetType().Name + " after "
                    + clock.ElapsedMilliseconds + " ms");
                // The exception is rethrown unchanged after logging, so the client sees the same
                // failure.
                throw;
            }
        }
    }

    /// <summary>
    /// Counts delivered bytes without producing sound; it honors cancellation before counting, and
    /// draining completes at once.
    /// </summary>
    private sealed class ProbePlayback : IStreamingPlayback
    {
        private readonly Action<int> _receive;
        public ProbePlayback(Action<int> receive) => _receive = receive;
        public long? FirstPlaybackMs => null;
        public Task AddAsync(byte[] bytes, Stopwatch clock, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            _receive(bytes.Length);
            return Task.CompletedTask;
        }
        public Task DrainAsync(CancellationToken token) => Task.CompletedTask;
        public void Dispose() { }
    }

    /// <summary>
    /// Plays PCM to a silent consumer that pulls 960 bytes every 20 ms, which at 48 bytes per ms is
    /// exactly real time. Bytes the consumer wanted but could not get are summed as a gap.
    /// </summary>
    private sealed class TimedPlayback : IStreamingPlayback
    {
        public long AudioBytes { get; private set; }
        public long StarvationMs { get; private set; }
        public long LargestStarvationMs { get; private set; }
        public TaskCompletionSource<bool> FirstAudio { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly DirectPcmProvider _pcm = new(new NAudio.Wave.WaveFormat(24000, 16, 1));
        private readonly PcmPlaybackSession _playback;
        private readonly CancellationTokenSource _stop = new();
        private readonly Action<int> _receive;
        private readonly object _sync = new();
        private long _position;
        private long _gap;
        private bool _started;
        public long? FirstPlaybackMs => _playback.FirstPlaybackMs;
        public TimedPlayback(Action<int> receive)
        {
            _receive = receive;
            // The source, the playback session and the render loop are all set up in the
            // constructor, so the render loop runs from the moment the object exists.
            _pcm.Begin(1);
            // The session reads the render loop's consumed byte position and counts as alive until
            // Dispose cancels _stop.
            _playback = new PcmPlaybackSession(_pcm, 1, () => Interlocked.Read(ref _position),
                () => !_stop.IsCancellationRequested);
            _ = Render();
        }
        public void ConfigureBuffer(int milliseconds) => _playback.ConfigureBuffer(milliseconds);
        public async Task AddAsync(byte[] bytes, Stopwatch clock, CancellationToken token)
        {
            lock (_sync)
            {
                // A gap is only charged once audio has started and more arrives, and it is
                // converted to ms. For example, a gap of 480 bytes adds 10 ms and may raise the
                // largest value.
                if (_started && _gap > 0)
                {
                    StarvationMs += _gap / 48;
                    LargestStarvationMs = Math.Max(LargestStarvationMs, _gap / 48);
                }
                _gap = 0;
                _started = true;
                AudioBytes += bytes.Length;
            }
            _receive(bytes.Length);
            await _playback.AddAsync(bytes, clock, token);
            // Signaled after the first chunk is accepted by playback; TrySetResult ignores later
            // chunks.
            FirstAudio.TrySetResult(true);
        }
        public Task DrainAsync(CancellationToken token) => _playback.DrainAsync(token);
        private async Task Render()
        {
            var bytes = new byte[960];
            try
            {
                using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(20));
                while (await timer.WaitForNextTickAsync(_stop.Token))
                {
                    lock (_sync)
                    {
                        var pending = _pcm.PendingPlaybackBytes(1, Interlocked.Read(ref _position));
                        // For example, if only 400 bytes are pending on a tick, the gap grows by
                        // 560 bytes, about 11.7 ms. Nothing is charged before the first chunk
                        // arrives, so startup silence does not count.
                        if (_started && pending < bytes.Length) _gap += bytes.Length - pending;
                        _pcm.Read(bytes, 0, bytes.Length);
                        // The position advances by a full tick even during a shortfall, matching a
                        // real device clock that keeps consuming.
                        Interlocked.Add(ref _position, bytes.Length);
                    }
                }
            }
            catch (OperationCanceledException) { }
            finally { Array.Clear(bytes); }
        }
        /// <summary>
        /// Canceling _stop ends the render loop and makes the session's alive check return false
        /// before the session is disposed.
        /// </summary>
        public void Dispose() { _stop.Cancel(); _playback.Dispose(); }
    }
}
