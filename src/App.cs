/*
 * Sends the command line down one of three paths. An update-helper flag in the first position
 * returns the helper's result as the exit code, and no application is created. Otherwise the
 * arguments are scanned for a background check, which runs at startup and then shuts the app down,
 * and for a check window, which runs as the main window. With neither, a MainWindow is built and
 * either runs one of its own UI checks or starts the toolbar. A background check that throws shows
 * up only as exit code 1.
 */
using System.Windows;

namespace ScreenReaderTool;

/// <summary>
/// The WPF application that hosts NorriRia's toolbar and windows. Its entry point hands --apply-update to the
/// update helper, runs a self-check when a --verify flag names one, and otherwise starts the toolbar.
/// </summary>
internal sealed class App : Application
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Only args[0] is compared, so the helper flag anywhere else in the list falls through to
        // the normal scan.
        if (args.Length > 0 && args[0] == UpdateInstallLauncher.HelperFlag)
        {
            Environment.ExitCode = UpdateInstallLauncher.ApplyUpdate(args);
            return;
        }
        // With OnMainWindowClose, closing the main window ends Run even while other windows stay
        // open.
        var app = new App { ShutdownMode = ShutdownMode.OnMainWindowClose };
        // Returns the argument after the first occurrence of flag, or "" when the flag is absent
        // or last; for example "--verify-live-math x" yields "x".
        string After(string flag) => args.SkipWhile(arg => arg != flag).Skip(1).FirstOrDefault() ?? "";
        // Off the dispatcher: RunReadingChecks blocks on OCR that it awaits.
        static Func<Task> Now(Action check) => () => Task.Run(check);
        // Because both slots are filled with ??=, the first recognised check flag and the first
        // recognised window flag each win and later ones are ignored. One argument list can set
        // both, and then the check takes precedence.
        Func<Task>? check = null;
        Func<Window>? window = null;
        foreach (var arg in args)
        {
            check ??= arg switch
            {
                "--verify-pilot" => Now(Verification.RunPilotCheck),
                "--verify-reading" => Now(Verification.RunReadingChecks),
                "--verify-chunks" => Now(Verification.RunChunkChecks),
                "--verify-playback" => Now(Verification.RunPlaybackChecks),
                "--verify-production" => Now(() => ProductionVerification.Run()),
                "--verify-no-provider-keys" => Now(() => ProductionVerification.Run(false)),
                "--verify-word-ranges" => Now(WordSpellingVerification.Run),
                "--verify-pro" => ProVerification.RunAsync,
                "--verify-pro-image" => () => ProVerification.RunImageCheckAsync(After(arg)),
                "--verify-voices" => () => VoiceVerification.RunAsync(false),
                "--verify-voices-online" => () => VoiceVerification.RunAsync(true),
                "--verify-live-spelling" => LiveSpellingVerification.RunAsync,
                "--verify-live-scribe" => LiveScribeVerification.RunAsync,
                "--verify-live-chemistry" => LiveChemistryVerification.RunAsync,
                "--verify-live-license" => LiveLicenseVerification.RunAsync,
                "--verify-live-backend" => LiveBackendVerification.RunAsync,
                "--verify-live-math" => () => LiveMathVerification.RunAsync(After(arg)),
                "--verify-live-network" => LiveNetworkVerification.RunAsync,
                "--verify-v4-backend" => () => V4BackendVerification.RunAsync(),
                "--verify-v4-backend-query" => () => V4BackendVerification.RunAsync(tokenInQuery: true),
                "--verify-v4-backend-api-field" => () => V4BackendVerification.RunAsync(tokenAsApiKey: true),
                "--verify-v4-sentences" => () => V4BackendVerification.RunAsync(sentenceMarkers: true),
                _ => null
            };
            window ??= arg switch
            {
                "--verify" => () => Verification.CreateWindow(false),
                "--verify-online" => () => Verification.CreateWindow(true),
                "--verify-speech" => Verification.CreateSpeechCheck,
                "--verify-digital-ui" => Verification.CreateDigitalCheck,
                "--verify-document-ui" => Verification.CreateDocumentCheck,
                _ => null
            };
        }
        if (check is not null)
        {
            // The check is awaited only after Run has started the dispatcher. Any exception from
            // it sets exit code 1, and Shutdown is called whether or not it failed.
            app.Startup += async (_, _) =>
            {
                try { await check(); }
                catch { Environment.ExitCode = 1; }
                app.Shutdown();
            };
            app.Run();
        }
        else if (window is not null) app.Run(window());
        else
        {
            // MainWindow's own checks run on it; without a check it starts the toolbar.
            var own = args.FirstOrDefault(arg => arg is "--verify-floating" or "--verify-updates-ui" or "--verify-activation-ui");
            // The floating-UI check needs the special host from its factory rather than a plain
            // MainWindow.
            var main = own == "--verify-floating" ? ScreenReaderTool.MainWindow.CreateFloatingUiVerificationHost() : new ScreenReaderTool.MainWindow();
            // Exactly one branch runs: the matching own check, or Start when no own-check flag was
            // given.
            app.Startup += (_, _) =>
            {
                if (own == "--verify-floating") main.VerifyFloatingUi();
                else if (own == "--verify-updates-ui") main.VerifyUpdatesUi();
                else if (own == "--verify-activation-ui") main.VerifyBackendUi();
                else main.Start();
            };
            app.Run();
        }
    }
}
