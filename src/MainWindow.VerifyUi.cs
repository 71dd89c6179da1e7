/*
 * Self-checks that push the window's update and activation flows through their private state, then
 * write PASS or FAIL lines to a text report next to the executable. VerifyUpdatesUi sets fields
 * such as the pending release, the package path, the busy flags and the idle timestamp directly.
 * It then calls TryInstallPendingUpdateAsync or RefreshUpdateSection and records each result with
 * Expect, which also sets a non-zero exit code on failure. VerifyActivationUi swaps in fake HTTP
 * handlers through a local helper and exercises activation and a first reading. Both methods reset
 * shared state in finally, write their report and close the window;
 * CreateFloatingUiVerificationHost builds a window wired to a fake voice handler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfMouse = System.Windows.Input.Mouse;
using WpfSelectionChangedEventArgs = System.Windows.Controls.SelectionChangedEventArgs;
using FormMessageBox = System.Windows.Forms.MessageBox;
using FormKeysEventArgs = System.Windows.Forms.KeyEventArgs;
using FormMouseEventArgs = System.Windows.Forms.MouseEventArgs;

namespace ScreenReaderTool;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Each step relies on the fields left by the step before it, so reordering or removing a step
    /// changes what later expectations see. Because the method is async void, its only outputs are
    /// the report file and Environment.ExitCode, set by Expect and by the catch below.
    /// </summary>
    internal async void VerifyUpdatesUi()
    {
        var report = new List<string>();
        try
        {
        // The settings content is built fresh and cast down to its StackPanel; the update section
        // must be its last child. ToString(3) formats the running version as three parts, for
        // example 1.2.3, and the version line must show exactly that.
        Expect(report, ((StackPanel)((ScrollViewer)BuildSettingsContent()).Content).Children[^1] == _updateSection && _updateVersion.Text == "Aktuel version: " + CurrentClientVersion.ToString(3), "Nederste sektion i Indstillinger viser den kørende apps aktuelle version i et separat læsefelt");
        Expect(report, _updateSection.Visibility == Visibility.Visible && _updateNow.Visibility == Visibility.Collapsed && _updateCheck is not null, "Indstillinger viser installeret version og manuel søgning uden at tilbyde installation af samme version");
        // The reminder file sits in a new GUID-named temp folder, so deferral state from earlier
        // runs cannot affect these checks; the folder is deleted before the handover checks.
        var reminderPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "norriria-ui-reminder-" + Guid.NewGuid(), "reminder.txt");
        _updateReminder = new UpdateReminder(reminderPath);
        // The release version is set high, so RefreshUpdateSection treats it as newer than the
        // running client. With _updatePackage still null, the install button must show but stay
        // disabled.
        var release = new UpdateRelease { VersionText = "9.0.0", MinimumVersionText = "1.0.0", FileName = "test.msi", Size = 32, Sha256 = new string('0', 64), DownloadUrl = "https://updates.example/test.msi" };
        _pendingUpdate = release;
        _updatePackage = null;
        RefreshUpdateSection();
        await TryInstallPendingUpdateAsync();
        Expect(report, _updateNow.Visibility == Visibility.Visible && !_updateNow.IsEnabled && _pendingUpdate == release, "En nyere version viser Opdater nu, men knappen venter på download og integritetskontrol");
        // A package path is set but no file is created; these checks only depend on the path being
        // non-null, which is what enables the install button.
        _updatePackage = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid() + ".msi");
        RefreshUpdateSection();
        Expect(report, _updateSection.Visibility == Visibility.Visible && _updateStatus.Text.Contains("9.0.0") && _updateNow.IsEnabled && _updateVersion.Text == "Aktuel version: " + CurrentClientVersion.ToString(3), "En klar opdatering aktiverer Opdater nu og viser den nye version separat fra den installerede version");
        // With install requested, each blocker is raised alone and then cleared: a counted read,
        // dictation, the busy flag for area capture, and an unfinished dictation usage task. In
        // each case the pending release must still be in place afterwards.
        _updateRequested = true;
        _updateReadOperations = 1;
        await TryInstallPendingUpdateAsync();
        Expect(report, _pendingUpdate == release && !_installingUpdate, "Opdater nu afbryder ikke aktiv oplæsning");
        _updateReadOperations = 0;
        _dictationBusy = true;
        await TryInstallPendingUpdateAsync();
        Expect(report, _pendingUpdate == release && !_installingUpdate, "Opdater nu venter på dikteringsstart og afslutning");
        _dictationBusy = false;
        _proBusy = true;
        await TryInstallPendingUpdateAsync();
        Expect(report, _pendingUpdate == release, "Områdemarkering og billedaflæsning afsluttes før installation");
        _proBusy = false;
        // An incomplete TaskCompletionSource keeps _scribeFinalization unfinished for one call. It
        // is completed right after, so later steps are not held by it.
        var finalization = new TaskCompletionSource();
        _scribeFinalization = finalization.Task;
        await TryInstallPendingUpdateAsync();
        Expect(report, _pendingUpdate == release, "Dikteringens sidste forbrugspost færdiggøres før installation");
        finalization.SetResult();

        // Without an explicit request, the first tick only starts the idle clock. Backdating that
        // clock by one minute on the next call is what lets the prompt open.
        _updateRequested = false;
        _updateIdleSince = null;
        await TryInstallPendingUpdateAsync();
        Expect(report, _pendingUpdate == release && _updateIdleSince.HasValue, "Påmindelsen venter på en sammenhængende rolig periode");
        _updateIdleSince = DateTimeOffset.UtcNow.AddMinutes(-1);
        await TryInstallPendingUpdateAsync();
        Expect(report, _updatePrompt is not null && !_updateRequested && _updatePackage is not null, "En hentet opdatering viser et valg og installeres aldrig uden elevens accept");
        // The first prompt reference is kept to prove that a second tick reuses it instead of
        // opening another window.
        var openPrompt = _updatePrompt;
        await TryInstallPendingUpdateAsync();
        Expect(report, openPrompt == _updatePrompt, "Timerticks opretter ikke gentagne opdateringsbeskeder");
        // The timestamp is taken before DeferUpdate, so the stored deadline must be at least 24
        // hours after it. A second UpdateReminder reading the same file checks that the deadline
        // was written to disk.
        var deferredAt = DateTimeOffset.UtcNow;
        DeferUpdate();
        Expect(report, _updatePrompt is null && _updatesDeferredUntil >= deferredAt.AddHours(24) && new UpdateReminder(reminderPath).DeferredUntil == _updatesDeferredUntil, "Vent 24 timer lukker påmindelsen og gemmer det præcise tidspunkt til efter genstart");

        _updateIdleSince = DateTimeOffset.UtcNow.AddMinutes(-1);
        await TryInstallPendingUpdateAsync();
        Expect(report, _updatePrompt is null && _updatePackage is not null, "En udsat opdatering bevarer downloadet og viser ingen ny påmindelse");
        // Single finds the one button tagged "Later" inside the section's panel; it throws if
        // there is none or more than one, and the catch records that as a failure.
        release.Mandatory = true;
        RefreshUpdateSection();
        var laterButton = ((StackPanel)_updateSection!.Child).Children.OfType<Button>().Single(b => Equals(b.Tag, "Later"));
        Expect(report, _updateStatus.Text.Contains("påkrævet") && laterButton.Visibility == Visibility.Visible, "Eleven kan også vente 24 timer med en påkrævet opdatering");
        _updateIdleSince = null;
        await TryInstallPendingUpdateAsync();
        Expect(report, !_updateIdleSince.HasValue && _updatePrompt is null, "Ny metadata om en påkrævet opdatering tilsidesætter ikke elevens udsættelse");
        // A deadline one second in the past ends the deferral. The voice-loading flag is then
        // raised to show that it does not stop the idle clock from starting.
        _updatesDeferredUntil = DateTimeOffset.UtcNow.AddSeconds(-1);
        _isLoadingElevenLabsVoices = true;
        _updateIdleSince = null;
        await TryInstallPendingUpdateAsync();
        Expect(report, _updateIdleSince.HasValue, "En langsom baggrundsforbindelse kan ikke blokere opdatering af en ellers inaktiv app");
        _isLoadingElevenLabsVoices = false;
        _updateIdleSince = DateTimeOffset.UtcNow.AddMinutes(-1);
        await TryInstallPendingUpdateAsync();
        Expect(report, _updatePrompt is not null && !_updateRequested, "Efter 24 timer kommer en ny påmindelse uden automatisk installation");
        // Closing the prompt window must clear _updatePrompt and defer again. The 23-hour bound
        // leaves slack for the time that passes during the run.
        _updatePrompt.Close();
        Expect(report, _updatePrompt is null && _updatesDeferredUntil > DateTimeOffset.UtcNow.AddHours(23), "Luk-krydset udsætter også påmindelsen i 24 timer");

        // RequestUpdateAsync ignores the deferral but must still not start installing while a read
        // is counted.
        _updateReadOperations = 1;
        await RequestUpdateAsync();
        Expect(report, _updateRequested && !_installingUpdate, "Opdater nu tilsidesætter udsættelsen men venter stadig på aktiv oplæsning");
        _updateReadOperations = 0;
        // The temp reminder folder is removed, and _updateReminder is set to null so nothing later
        // writes into the deleted path.
        Directory.Delete(System.IO.Path.GetDirectoryName(reminderPath)!, true);
        _updateReminder = null;
        // With _installingUpdate set, the pointer, dictation, image capture and backend reading
        // entry points are each called once. Each must leave its state unchanged and create no
        // backend client.
        _installingUpdate = true;
        TogglePointer();
        await ToggleDictationAsync();
        await CaptureProImageAsync();
        await ReadBackendAsync(null, "Synthetic text", 0, default, null, null);
        Expect(report, !_pointerEnabled && !_dictationBusy && !_proBusy && _backend is null, "Nye værktøjer og providerkald kan ikke starte under installationens overdragelse");
        // The installer start must request elevation through the shell. Each path with spaces must
        // come through as its own ArgumentList entry, with no hand-quoted command line.
        var start = UpdateInstallLauncher.InstallerStart(@"C:\test folder\update.msi", @"C:\test folder\install.log");
        Expect(report, start.UseShellExecute && start.Verb == "runas" && start.ArgumentList.SequenceEqual(["/i", @"C:\test folder\update.msi", "/passive", "/norestart", "/l*v", @"C:\test folder\install.log", "NORRIRIA_AUTORESTART=1"]), "MSI-kommando bruger sikre argumenter, passiv installation, log og eksplicit genstart");
        // The helper start must run without the shell and carry the --apply-update switch plus the
        // value 42 passed in.
        var helper = UpdateInstallLauncher.HelperStart("helper.exe", "client.exe", "update.msi", release, 42, 123);
        Expect(report, !helper.UseShellExecute && helper.ArgumentList[0] == "--apply-update" && helper.ArgumentList.Contains("42"), "Brugerens hjælper venter på den oprindelige proces før Windows Installer");
        }
        catch (Exception exception)
        {
            // Any exception, such as a failed cast or Single, becomes one FAIL line and a failing
            // exit code; the checks after it in the try do not run.
            Environment.ExitCode = 1;
            report.Add("FAIL: " + exception.GetType().Name + ": " + exception.Message);
        }
        finally
        {
            // Every flag the checks touched is reset and any open prompt is closed before the
            // report is written, which also happens after an exception. The window then closes.
            _pendingUpdate = null;
            _installingUpdate = false;
            _updateReadOperations = 0;
            _proBusy = false;
            _dictationBusy = false;
            _isLoadingElevenLabsVoices = false;
            CloseUpdatePrompt();
            _updateReminder = null;
            _scribeFinalization = Task.CompletedTask;
            File.WriteAllLines(System.IO.Path.Combine(AppContext.BaseDirectory, "verification-updates-ui.txt"), report);
            Close();
        }
    }

    /// <summary>
    /// Only delegates to the activation checks. Since those run as async void, this call returns
    /// before they finish.
    /// </summary>
    internal void VerifyBackendUi()
    {
        VerifyActivationUi();
    }

    /// <summary>
    /// Adds one PASS or FAIL line. A failure sets ExitCode to 1 and nothing here sets it back, so a
    /// single failure fails the whole run.
    /// </summary>
    private static void Expect(List<string> report, bool condition, string description)
    {
        report.Add((condition ? "PASS: " : "FAIL: ") + description);
        if (!condition) Environment.ExitCode = 1;
    }

    // Offline activation checks: the activation window and the first reading against faked backends.
    private async void VerifyActivationUi()
    {
        var report = new List<string>();
        var folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "norriria-activation-ui-" + Guid.NewGuid());
        var playback = new BackendUiPlaybackFixture();
        // Swaps in a backend client, usage reporter and reader that all use the given handler,
        // disposing the previous reporter first. Each reporter gets its own GUID-named database in
        // the temp folder, and its worker is not started.
        void Use(HttpMessageHandler handler)
        {
            _usage?.Dispose();
            _backend = new NorriRiaApiClient("https://backend.invalid/", handler);
            _usage = new UsageReporter(_backend, System.IO.Path.Combine(folder, Guid.NewGuid() + ".sqlite3"), startWorker: false);
            _reader = new ReadSessionManager(_backend, new OpenAiRealtimeTextClient(), new ElevenLabsStreamingClient(), () => playback, _usage);
        }
        try
        {
            // Creates the window's native handle without showing the window, before the toolbar is
            // shown.
            new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();
            ShowToolbar();
            // Both identity folders point at the new temp folder, so no saved device token or
            // username is present at the start.
            _identity = new NorriRiaIdentity(folder, folder);
            var publicBackend = new PublicBackendFixture();
            Use(publicBackend);
            ShowActivationWindow();
            // A bare name must fail IsSchoolEmail; the fixture's empty Paths list shows that no
            // request was sent.
            _activationEmail!.Text = "elev";
            await SubmitActivationAsync();
            Expect(report, _activationMessage!.Text == ActivationText.Get("Invalid") && publicBackend.Paths.Count == 0, "En ugyldig skolemail afvises i vinduet uden netværkskald");
            _activationEmail.Text = "elev@skolen.dk";
            await SubmitActivationAsync();
            // Exactly one request, to the public activate route, is allowed. The fixture's reply
            // must leave no device token and no bootstrap, and must show the message for
            // BACKEND_NOT_READY.
            Expect(report, publicBackend.Paths.SequenceEqual(["/api/public/v1/activate"]) && _deviceToken is null && _bootstrap is null &&
                _activationMessage.Text == new NorriRiaApiException("BACKEND_NOT_READY").UserMessage,
                "Skolemailen sendes kun til den offentlige aktivering, og en tjeneste uden aktivering giver ingen adgang");
            _activationWindow?.Close();

            // A demo bootstrap lets ReadBackendAsync try a read session, and the reading
            // generation is advanced the way a normal read advances it.
            _bootstrap = new BootstrapResponse { Mode = "demo", Controls = new() };
            await ReadBackendAsync(null!, "Prøvetekst til oplæsning.", ++_readingGeneration, default);
            // The failed session must play nothing and show the message for PROVIDER_UNAVAILABLE.
            // It must also schedule a retry and open no notice window, which matches how
            // ShowAccessNotice handles keys other than the demo and test keys.
            Expect(report, publicBackend.Paths[^1] == "/api/public/v1/read-session" && playback.FirstPlaybackMs is null &&
                _voiceFailure == new NorriRiaApiException("PROVIDER_UNAVAILABLE").UserMessage && _connectionRetryAt is not null && _accessNoticeWindow is null,
                "En afvist læsesession afspiller intet, viser årsagen og prøver selv igen uden at blokere");
            // Stops the retry timer armed by the failed read so it cannot fire during the next
            // case.
            StopConnectionRetry();

            // Switches to a handler without the public routes and restores a username and device
            // token, so the forced voice reload runs as an activated device.
            Use(new MissingBackendFixture());
            (_bootstrap, _voiceFailure, _activationUsername, _deviceToken) = (null, null, "elev@skolen.dk", "fixture-device");
            await LoadBackendVoicesAsync(true);
            Expect(report, _bootstrap is null && _voiceFailure == new NorriRiaApiException("BACKEND_NOT_READY").UserMessage && _connectionRetryAt is not null,
                "En backend uden de offentlige ruter giver ingen stemmer eller adgang og forsøges igen senere");
        }
        catch (Exception exception)
        {
            Environment.ExitCode = 1;
            report.Add("FAIL: " + exception.GetType().Name + ": " + exception.Message);
        }
        finally
        {
            // The retry timer is stopped and the token cleared before closing. Folder deletion
            // ignores IO and access errors, so a file that is still open does not fail the run.
            StopConnectionRetry();
            _deviceToken = null;
            File.WriteAllLines(System.IO.Path.Combine(AppContext.BaseDirectory, "verification-activation-ui.txt"), report);
            Close();
            try { Directory.Delete(folder, true); } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Builds a host window whose voice service sends its requests to a fake handler and whose
    /// identity lives in a fixed temp folder. The object initializer can set private fields because
    /// it runs inside the class.
    /// </summary>
    internal static MainWindow CreateFloatingUiVerificationHost()
    {
        var voices = new SettingsVoiceFixture();
        return new MainWindow(new ElevenLabsService(new HttpClient(voices)))
        {
            _verificationVoices = voices,
            _identity = new NorriRiaIdentity(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "NorriRia-floating-ui-fixture"), null)
        };
    }
}
