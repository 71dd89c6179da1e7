/*
 * Holds the window's themed brushes and the test doubles its self-checks use. Each brush is built
 * once from a key in the shared colour dictionary, with a system brush or Transparent passed as
 * the fallback. Assert and Verify write a PASS or FAIL line into a verification run's report. The
 * nested fixtures stand in for audio playback and for backend HTTP replies, so checks can run
 * without a speaker or a live server.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace ScreenReaderTool;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Loaded once per process as a static. The relative pack URI points at the colour theme
    /// compiled into this assembly.
    /// </summary>
    private static readonly ResourceDictionary DesignColors = new() { Source = new Uri("/ScreenReaderTool;component/Themes/Colors.xaml", UriKind.Relative) };
    private static readonly Brush BackgroundBrush = DesignBrush("NorriRiaBackgroundBrush", SystemColors.WindowBrush);
    private static readonly Brush SurfaceBrush = DesignBrush("NorriRiaSurfaceBrush", SystemColors.WindowBrush);
    private static readonly Brush SubtleSurfaceBrush = DesignBrush("NorriRiaSubtleHoverBrush", SystemColors.ControlBrush);
    private static readonly Brush TextBrush = DesignBrush("NorriRiaForegroundBrush", SystemColors.WindowTextBrush);
    private static readonly Brush MutedTextBrush = DesignBrush("NorriRiaForegroundMutedBrush", SystemColors.WindowTextBrush);
    private static readonly Brush PrimaryBrush = DesignBrush("NorriRiaPrimaryBlueBrush", SystemColors.HighlightBrush);
    private static readonly Brush PrimaryHoverBrush = DesignBrush("NorriRiaPrimaryHoverBrush", SystemColors.HighlightBrush);
    private static readonly Brush PrimaryForegroundBrush = DesignBrush("NorriRiaPrimaryForegroundBrush", SystemColors.HighlightTextBrush);
    private static readonly Brush BrandBrush = DesignBrush("NorriRiaBrandOrangeBrush", SystemColors.HighlightBrush);
    private static readonly Brush BrandTextBrush = DesignBrush("NorriRiaBrandOrangeTextBrush", SystemColors.HighlightTextBrush);
    /// <summary>
    /// Uses the same key as BrandTextBrush but a different fallback, so the two differ only when
    /// the key cannot be used.
    /// </summary>
    private static readonly Brush BrandSoftTextBrush = DesignBrush("NorriRiaBrandOrangeTextBrush", SystemColors.WindowTextBrush);
    private static readonly Brush StopBrush = DesignBrush("NorriRiaDestructiveBrush", SystemColors.HighlightBrush);
    private static readonly Brush StopHoverBrush = DesignBrush("NorriRiaDestructiveHoverBrush", SystemColors.HighlightBrush);
    private static readonly Brush RepeatBrush = DesignBrush("NorriRiaPrimaryBlueBrush", SystemColors.HighlightBrush);
    private static readonly Brush RepeatHoverBrush = DesignBrush("NorriRiaPrimaryHoverBrush", SystemColors.HighlightBrush);
    private static readonly Brush SecondaryBrush = DesignBrush("NorriRiaSubtleHoverBrush", SystemColors.ControlBrush);
    private static readonly Brush SecondaryHoverBrush = DesignBrush("NorriRiaSubtleHoverBrush", SystemColors.ControlBrush);
    private static readonly Brush FieldBorderBrush = DesignBrush("NorriRiaBorderBrush", SystemColors.WindowTextBrush);
    private static readonly Brush InstructionBrush = DesignBrush("NorriRiaBrandOrangeSoftBrush", SystemColors.WindowBrush);
    private static readonly Brush SuccessTextBrush = DesignBrush("NorriRiaSuccessTextBrush", SystemColors.WindowTextBrush);
    private static readonly Brush ErrorTextBrush = DesignBrush("NorriRiaDestructiveHoverBrush", SystemColors.WindowTextBrush);
    internal static readonly Brush OverlayBackgroundBrush = DesignBrush("NorriRiaOverlayBackgroundBrush", Brushes.Transparent);
    internal static readonly Brush OverlaySelectionBrush = DesignBrush("NorriRiaOverlaySelectionBrush", Brushes.Transparent);
    internal static readonly Brush OverlayStrokeBrush = DesignBrush("NorriRiaDeepInkForegroundBrush", SystemColors.WindowTextBrush);
    private static readonly Brush HighlightOverlayBrush = DesignBrush("NorriRiaHighlightOverlayBrush", Brushes.Transparent);
    private static readonly Brush ErrorSoftBrush = DesignBrush("NorriRiaErrorSoftBrush", SystemColors.WindowBrush);

    /// <summary>
    /// Writes the result line before throwing, so the report of a failed run still ends with the
    /// FAIL line for the check that stopped it. The run is passed by ref so the caller's own report
    /// receives the line.
    /// </summary>
    private static void Assert(bool value, string label, ref ReadingQualityVerificationRun run)
    { run.report.Add((value ? "PASS: " : "FAIL: ") + label); if (!value) throw new InvalidOperationException(label); }
    /// <summary>
    /// Same PASS/FAIL-then-throw pattern as Assert, for the spellcheck verification run.
    /// </summary>
    private static void Verify(bool pass, string message, ref DirectSpellcheckVerificationRun run)
    { run.report.Add((pass ? "PASS: " : "FAIL: ") + message); if (!pass) throw new InvalidOperationException(message); }

    /// <summary>
    /// Plays nothing: it only records when audio would first have started, so a check can measure
    /// time to first playback.
    /// </summary>
    private sealed class BackendUiPlaybackFixture : IStreamingPlayback
    {
        public long? FirstPlaybackMs { get; private set; }
        public Task AddAsync(byte[] bytes, Stopwatch clock, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // The ??= keeps only the first chunk's time; later chunks leave it unchanged. A
            // cancelled token throws on the line above before any time is recorded.
            FirstPlaybackMs ??= clock.ElapsedMilliseconds;
            return Task.CompletedTask;
        }
        public Task DrainAsync(CancellationToken token) { token.ThrowIfCancellationRequested(); return Task.CompletedTask; }
        public void Dispose() { }
    }

    /// <summary>
    /// Fakes a reachable backend whose speech provider is down. Every requested path is logged in
    /// order, so a check can see which endpoints were called.
    /// </summary>
    private sealed class PublicBackendFixture : HttpMessageHandler
    {
        public List<string> Paths { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            var path = request.RequestUri!.AbsolutePath;
            Paths.Add(path);
            // For example, "/v1/bootstrap" gives 200, "/v1/read-session" gives 503, and any other
            // path gives 404. Matching is by suffix only, so a query string does not affect it.
            var status = path.EndsWith("bootstrap") ? HttpStatusCode.OK :
                path.EndsWith("read-session") ? HttpStatusCode.ServiceUnavailable : HttpStatusCode.NotFound;
            // Only bootstrap gets the demo-status JSON. Both the 503 and the 404 carry the same
            // provider-unavailable error body.
            var body = path.EndsWith("bootstrap") ? "{\"status\":\"demo\",\"demo_remaining_dkk\":10}" :
                "{\"error\":{\"code\":\"PROVIDER_UNAVAILABLE\"}}";
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body) });
        }
    }

    /// <summary>
    /// Returns 404 with an HTML body for every request, which imitates a server where the backend
    /// route is missing rather than one sending a JSON error.
    /// </summary>
    private sealed class MissingBackendFixture : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation) => Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound) { Content = new StringContent("<html>fixture</html>") });
    }

    private sealed class SettingsVoiceFixture : HttpMessageHandler
    {
        /// <summary>
        /// Settings are read once, when the fixture is created, so later saves do not change the
        /// first voice it returns.
        /// </summary>
        private readonly ProgramSettings _saved = ProgramSettings.Load();
        internal int Calls;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
        {
            // The counter changes the second voice's id and name on each call, for example
            // fixture-1 and then fixture-2. A check can use this to tell whether the voice list
            // was fetched again.
            Calls++;
            string[] stable = ["V4QMUJypK26EouaekJSj"];
            // The first entry always repeats the saved voice, so a check can confirm the current
            // choice survives a refresh. Both entries share the same assignable-id array.
            var body = System.Text.Json.JsonSerializer.Serialize(new { demo = false, allowed_voices = new[] {
                new { id = _saved.ElevenLabsVoiceId, name = _saved.ElevenLabsVoiceName, assignable_voice_ids = stable },
                new { id = $"fixture-{Calls}", name = $"Ekstra teststemme {Calls}", assignable_voice_ids = stable }
            }});
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body) });
        }
    }
}
