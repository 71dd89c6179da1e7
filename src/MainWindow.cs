/*
 * Holds the main window's state and its access flow: notices for service problems, the
 * school-email activation window, activation itself with polling and back-off, and the manual
 * access re-check. Service notices other than the demo and test keys only mark the voices as
 * failed and schedule a connection retry; those three keys open one topmost notice window tracked
 * by _accessNoticeKey. ShowActivationWindow creates or reuses a single window,
 * SubmitActivationAsync validates the email and routes to either CheckAccountAccessAsync or
 * ActivateSchoolEmailAsync, and that method stores the token, username and access context or
 * restores the previous account on failure. A one-shot DispatcherTimer re-submits after the
 * server's poll interval or the back-off delay, and flags such as _activationBusy and _disposing
 * guard the entry points against overlapping clicks, ticks and shutdown.
 */
#pragma warning disable CA1416
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;

namespace ScreenReaderTool;

internal sealed partial class MainWindow : Window
{
    private const int HotkeyId = 1001;
    private const double CompactWindowWidth = 334;
    private const double CompactWindowHeight = 70;
    private readonly ProgramSettings _settings;
    private readonly SpeechService _speech;
    private readonly OcrService _ocr;
    private readonly ElevenLabsService _elevenLabs;
    private System.Windows.Forms.NotifyIcon? _notifyIcon;
    private HwndSource? _source;
    private Window? _compactWindow;
    private Window? _settingsWindow;
    private bool _voiceVerified;
    private TextBlock? _voiceStatusText;
    private readonly bool _uiFixture;
    private bool _voicePlaybackVerified;
    private string? _voiceFailure;
    private Button? _slowButton;
    private Button? _normalButton;
    private Button? _fastButton;
    private Button[] _settingsSpeedButtons = [];
    private Button? _installButton;
    private TextBlock? _settingsFeatureStatusText;
    private ComboBox? _elevenLabsVoicePicker;
    private bool _hotkeyRegistered;
    private bool _hasCheckedFeatures;
    private bool _hasDanishRecognizer;
    private bool _isUpdatingVoicePicker;
    private bool _isLoadingElevenLabsVoices;
    private INorriRiaApiClient? _backend;
    private NorriRiaIdentity? _identity;
    private BootstrapResponse? _bootstrap;
    private string? _deviceToken;
    private ReadSessionManager? _reader;
    private UsageReporter? _usage;
    private DispatcherTimer? _heartbeat;
    private ScribeUsageLedger? _scribeUsage;
    private DispatcherTimer? _pointerTimer;
    private IPointerReader? _pointerReader;
    private bool _pointerEnabled;
    private bool _readAtStablePoint;
    private bool _pointerBusy;
    private bool _focusBusy;
    private Task<ReadingTarget?>? _arrivalTarget;
    private CancellationTokenSource? _arrivalCancellation;
    private int _pointerArrival;
    /// <summary>
    /// Bumped by callers for each new reading; the activation check passes ++_readingGeneration
    /// into ReadBackendAsync.
    /// </summary>
    private int _readingGeneration;
    private int _dictationGeneration;
    private bool _dictationBusy;
    private bool _closingInProgress;
    private bool _closeReady;
    private System.Windows.Threading.DispatcherTimer? _connectionRetry;
    private DateTimeOffset? _connectionRetryAt;
    private int _connectionFailures;
    private bool _disposing;
    private NativeMethods.CursorPoint _stablePoint;
    private DateTime _stableSince;
    private TextBlock? _compactStatus;
    private Button? _compactPointerButton;
    private Button? _compactMicrophoneButton;
    private System.Windows.Shapes.Ellipse? _compactStatusDot;
    private IntPtr _lastExternalWindow;
    private IntPtr _dictationWindow;
    private System.Windows.Automation.AutomationElement? _lastExternalFocus;
    private System.Windows.Automation.AutomationElement? _dictationFocus;
    private Window? _highlight;
    private int _highlightRequest;
    private bool _fixBusy;

    private TextBlock? _licenseStatusText;
    private TextBlock? _licenseSchoolText;
    private TextBlock? _licenseUsernameText;
    private TextBox? _licenseDeviceIdBox;
    private string? _licenseSchoolName;
    private string? _licenseSchoolStatus;
    private string? _licenseCredential;
    private string? _licenseFailureCode;
    private bool _licenseRefreshBusy;

    private CancellationTokenSource? _proCancellation;
    private bool _proBusy;

    private DispatcherTimer? _updateTimer;
    private UpdateRelease? _pendingUpdate;
    private UpdateReminder? _updateReminder;
    private string? _updatePackage;
    private bool _installingUpdate;
    private bool _updateRequested;
    private bool _checkingUpdates;
    /// <summary>
    /// Number of reads in progress. CheckAccountAccessAsync refuses to run while it is above zero,
    /// and the update flow treats it as a blocker.
    /// </summary>
    private int _updateReadOperations;
    /// <summary>
    /// Start of the current quiet period before an update prompt may open; null means the clock has
    /// not started.
    /// </summary>
    private DateTimeOffset? _updateIdleSince;
    /// <summary>
    /// No new update prompt opens before this time. Deferring, or closing the prompt, moves it
    /// about 24 hours ahead, and the reminder file keeps it across restarts.
    /// </summary>
    private DateTimeOffset _updatesDeferredUntil;
    private DateTimeOffset _nextUpdateCheck;
    private Border? _updateSection;
    private TextBlock? _updateVersion;
    private TextBlock? _updateStatus;
    private Button? _updateNow;
    private Button? _updateCheck;
    private Window? _updatePrompt;

    private SettingsVoiceFixture? _verificationVoices;

    /// <summary>
    /// True in legacy builds and whenever the window was created as a UI fixture.
    /// </summary>
    private bool UseLegacyPipeline => NorriRiaBuild.UseLegacy || _uiFixture;

    private Window? _accessNoticeWindow;
    /// <summary>
    /// Key of the notice window now shown. A notice with the same key is ignored until this is
    /// cleared, and ClearAccessFailure leaves a MOCK_TEST key in place.
    /// </summary>
    private string? _accessNoticeKey;
    private bool _demoNoticeShown;

    /// <summary>
    /// Opens the demo notice at most once per window, and only for a demo-mode bootstrap on a
    /// device without a token in a non-mock build; a null response fails the Mode check.
    /// </summary>
    private void ShowDemoNoticeOnce(BootstrapResponse? response)
    {
        if (_disposing || NorriRiaBuild.UseMock || _demoNoticeShown || _deviceToken is not null || response?.Mode != "demo") return;
        _demoNoticeShown = true;
        ShowAccessNotice(AccessNotice.Demo);
    }

    /// <summary>
    /// A notice ends in one of two ways. Service keys become a status failure with a scheduled
    /// retry, while the demo and test keys get a dialog with a close button and, where allowed, a
    /// retry or register button.
    /// </summary>
    private void ShowAccessNotice(AccessNotice notice)
    {
        if (_disposing) return;
        // Service notices do not block the app; they arm the status-bar retry
        // instead. Only the demo and test notices open a window.
        if (notice is not null && !(notice.Key == "MOCK_TEST" || notice.Key == "DEMO_MODE" || notice.Key == "DEMO_EXHAUSTED"))
        {
            _voiceVerified = false;
            // ??= keeps any failure message already set rather than overwriting it with this
            // notice's text.
            _voiceFailure ??= new NorriRiaApiException(notice.Key).UserMessage;
            ScheduleConnectionRetry(new NorriRiaApiException(notice.Key));
            RefreshVoiceStatus();
            return;
        }
        // A null notice reaches this line, because the check above needs a non-null notice, and
        // returns here. A key already on screen also returns, so repeats do not stack windows; a
        // new key closes the old window first.
        if (_disposing || notice is null || _accessNoticeKey == notice.Key) return;
        _accessNoticeWindow?.Close();
        _accessNoticeKey = notice.Key;

        var panel = new StackPanel { Margin = new Thickness(24) };
        var header = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 14) };
        // CreateAppIconImage may return null, and then the header holds only the title.
        var icon = CreateAppIconImage(30);
        if (icon is not null)
        {
            icon.Margin = new Thickness(0, 0, 10, 0);
            icon.VerticalAlignment = VerticalAlignment.Center;
            header.Children.Add(icon);
        }
        header.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = notice.Title, FontSize = 22, FontWeight = FontWeights.SemiBold, Foreground = TextBrush, TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(header);
        panel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = notice.Message, FontSize = 15, Foreground = MutedTextBrush,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 22)
        });
        if (notice.SchoolRegistrationUrl is not null)
        {
            var link = new System.Windows.Documents.Hyperlink(new System.Windows.Documents.Run("Opret skole på norriria.dk"))
            {
                NavigateUri = notice.SchoolRegistrationUrl,
                Foreground = PrimaryBrush
            };
            // The event is marked handled so the hyperlink does not navigate by itself. The notice
            // closes only if starting the browser process did not throw.
            link.RequestNavigate += (_, e) =>
            {
                e.Handled = true;
                try
                {
                    Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
                    _accessNoticeWindow?.Close();
                }
                catch
                {
                    // A failed browser launch must not close the only help
                    // window.
                    ShowExperienceStatus("Browseren kunne ikke åbnes. Gå til norriria.dk for at oprette skolen.");
                }
            };
            var schoolPrompt = new System.Windows.Controls.TextBlock { FontSize = 15, Margin = new Thickness(0, 0, 0, 22), TextWrapping = TextWrapping.Wrap };
            schoolPrompt.Inlines.Add(link);
            panel.Children.Add(schoolPrompt);
        }

        var actions = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right
        };
        panel.Children.Add(actions);

        // The notice is owned by the compact toolbar when one exists, or else by this window, and
        // stays topmost without a taskbar entry.
        var window = new Window
        {
            Title = "NorriRia · " + notice.Title,
            Width = 460,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Owner = _compactWindow ?? this,
            Background = BackgroundBrush,
            FontFamily = FontFamily,
            Content = panel,
            Icon = Icon,
            Topmost = true,
            ShowInTaskbar = false
        };
        _accessNoticeWindow = window;
        // The field is cleared only if it still points at this window, because a newer notice may
        // already have replaced it.
        window.Closed += (_, _) =>
        {
            if (ReferenceEquals(_accessNoticeWindow, window)) _accessNoticeWindow = null;
        };
        // When a retry or register action exists, the close button gets the fixed close label and
        // is not the default. Otherwise it uses the notice's own dismiss label, and Enter closes
        // the notice.
        var close = NoticeButton(notice.CanRetry || notice.CanRegister ? "Luk" : notice.DismissLabel);
        close.IsDefault = !notice.CanRetry && !notice.CanRegister;
        close.Click += (_, _) => window.Close();
        actions.Children.Add(close);
        window.KeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                e.Handled = true;
                window.Close();
            }
        };

        if (notice.CanRetry || notice.CanRegister)
        {
            var retry = NoticeButton(notice.CanRegister ? ActivationText.Get("Open") : "Prøv igen");
            retry.IsDefault = true;
            retry.Style = CreateRoundedButtonStyle(PrimaryBrush, PrimaryForegroundBrush, PrimaryHoverBrush, PrimaryBrush);
            // The key is cleared after closing so the same notice can open again if the retry
            // fails. Register opens activation, while retry first resets the reader's access.
            retry.Click += async (_, _) =>
            {
                window.Close();
                _accessNoticeKey = null;
                if (notice.CanRegister) ShowActivationWindow();
                else
                {
                    _reader?.ResetAccess();
                    // An explicit retry forces a fresh revalidation of the voices.
                    await LoadBackendVoicesAsync(true);
                }
            };
            actions.Children.Add(retry);
        }
        // The handle passed to BringToForeground exists only once the window has been shown, so
        // Show must come first.
        window.Show();
        NativeMethods.BringToForeground(new System.Windows.Interop.WindowInteropHelper(window).Handle);
        window.Activate();
    }

    /// <summary>
    /// Builds the secondary-styled button used in the notice and activation windows; callers that
    /// need the primary look replace its Style.
    /// </summary>
    private static System.Windows.Controls.Button NoticeButton(string label) => new()
    {
        Content = label,
        FontSize = 15,
        Padding = new Thickness(16, 10, 16, 10),
        Margin = new Thickness(8, 0, 0, 0),
        MinWidth = 92,
        Style = CreateRoundedButtonStyle(SurfaceBrush, TextBrush, SecondaryHoverBrush, FieldBorderBrush)
    };

    /// <summary>
    /// Closes the notice window and forgets its key so the same notice can appear again; a
    /// MOCK_TEST notice is left untouched.
    /// </summary>
    private void ClearAccessFailure()
    {
        if (_accessNoticeKey == "MOCK_TEST") return;
        _accessNoticeKey = null;
        _accessNoticeWindow?.Close();
    }

    private Window? _activationWindow;
    private System.Windows.Controls.TextBox? _activationEmail;
    private System.Windows.Controls.TextBlock? _activationMessage;
    private System.Windows.Controls.Button? _activationContinue;
    private System.Windows.Controls.Button? _activationSettingsButton;
    private System.Windows.Threading.DispatcherTimer? _activationPoll;
    private string? _activationUsername;
    private string? _trialDomain;
    /// <summary>
    /// Set to false after any activation response; when true, SubmitActivationAsync does not take
    /// the re-check shortcut, and CheckAccountAccessAsync opens the activation window.
    /// </summary>
    private bool _activationRequired;
    private bool _activationBusy;
    /// <summary>
    /// True while the server reports pending. A newly built window then shows the pending text and
    /// the check-again label, and it polls again after 30 seconds.
    /// </summary>
    private bool _activationPending;
    /// <summary>
    /// Number of retryable failures in a row, used as the back-off exponent; it is reset after any
    /// response that does not throw.
    /// </summary>
    private int _activationFailures;
    private int _activationGeneration;
    /// <summary>
    /// A new request may not go out before this time; MinValue means no wait. Editing the email
    /// resets it.
    /// </summary>
    private DateTimeOffset _activationNextAttempt;

    /// <summary>
    /// Only one activation window exists. A second call only replaces the message, when one is
    /// given, and activates the window that is already open.
    /// </summary>
    private void ShowActivationWindow(string? message = null)
    {
        if (_disposing) return;
        if (_activationWindow is not null)
        {
            if (message is not null) _activationMessage!.Text = message;
            _activationWindow.Activate();
            return;
        }
        var panel = new StackPanel();
        var headline = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 14) };
        var icon = CreateAppIconImage(34);
        if (icon is not null)
        {
            icon.Margin = new Thickness(0, 0, 12, 0);
            headline.Children.Add(icon);
        }
        headline.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = ActivationText.Get("Title"),
            FontSize = 23,
            FontWeight = FontWeights.SemiBold,
            Foreground = TextBrush
        });
        panel.Children.Add(headline);
        panel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = ActivationText.Get("Intro"), FontSize = 15, Foreground = MutedTextBrush,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 20)
        });
        panel.Children.Add(new System.Windows.Controls.TextBlock { Text = ActivationText.Get("Email"), FontSize = 15, Foreground = TextBrush, Margin = new Thickness(0, 0, 0, 7) });
        // The box starts with the saved username, or empty on first run.
        _activationEmail = new System.Windows.Controls.TextBox
        {
            Text = _activationUsername ?? "",
            FontSize = 17, Padding = new Thickness(12), BorderBrush = FieldBorderBrush,
            BorderThickness = new Thickness(1), Background = SurfaceBrush, Foreground = TextBrush
        };
        System.Windows.Automation.AutomationProperties.SetName(_activationEmail, ActivationText.Get("Email"));
        _activationEmail.TextChanged += (_, _) =>
        {
            // Editing the email cancels any pending poll or back-off.
            if (!_activationBusy)
            {
                StopActivationPolling();
                _activationNextAttempt = DateTimeOffset.MinValue;
                if (_activationContinue is not null) _activationContinue.Content = ActivationText.Get("Continue");
            }
        };
        panel.Children.Add(_activationEmail);
        panel.Children.Add(new System.Windows.Controls.TextBlock { Text = ActivationText.Get("Example"), FontSize = 13, Foreground = MutedTextBrush, Margin = new Thickness(0, 7, 0, 12), TextWrapping = TextWrapping.Wrap });
        _activationMessage = new System.Windows.Controls.TextBlock
        {
            Text = message ?? (_activationPending ? ActivationText.Get("Pending") : ""),
            FontSize = 15, Foreground = MutedTextBrush, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 16)
        };
        // The polite live setting lets screen readers announce message changes without
        // interrupting what they are reading.
        System.Windows.Automation.AutomationProperties.SetLiveSetting(_activationMessage, System.Windows.Automation.AutomationLiveSetting.Polite);
        panel.Children.Add(_activationMessage);
        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        var later = NoticeButton(ActivationText.Get("Later"));
        later.Click += (_, _) => _activationWindow?.Close();
        actions.Children.Add(later);
        _activationContinue = NoticeButton(ActivationText.Get(_activationPending ? "CheckAgain" : "Continue"));
        _activationContinue.IsDefault = true;
        _activationContinue.Style = CreateRoundedButtonStyle(PrimaryBrush, PrimaryForegroundBrush, PrimaryHoverBrush, PrimaryBrush);
        _activationContinue.Click += async (_, _) => await SubmitActivationAsync();
        actions.Children.Add(_activationContinue);
        panel.Children.Add(actions);
        var window = new Window
        {
            Title = "NorriRia", Width = 480, SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            Background = BackgroundBrush, FontFamily = FontFamily,
            Content = new System.Windows.Controls.Border { Background = BackgroundBrush, Padding = new Thickness(24), Child = panel }
        };
        window.Icon = Icon;
        window.Owner = _compactWindow ?? this;
        window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        window.Topmost = true;
        window.ShowInTaskbar = false;
        _activationWindow = window;
        // Polling stops on close because ScheduleActivationPoll and SubmitActivationAsync both do
        // nothing without a window. The field is cleared only if it still points at this instance.
        window.Closed += (_, _) =>
        {
            StopActivationPolling();
            if (ReferenceEquals(_activationWindow, window)) _activationWindow = null;
        };
        window.Show();
        NativeMethods.BringToForeground(new System.Windows.Interop.WindowInteropHelper(window).Handle);
        window.Activate();
        _activationEmail.Focus();
        // A pending activation resumes polling 30 seconds after the window opens.
        if (_activationPending) ScheduleActivationPoll(30);
    }

    /// <summary>
    /// Shared by the Continue button and poll ticks. It validates locally, so an invalid email
    /// sends nothing, and it honours the back-off by rescheduling instead of calling the server.
    /// Reading and connection retries stop before activation starts.
    /// </summary>
    private async Task SubmitActivationAsync()
    {
        if (_activationBusy || _disposing || _activationWindow is null) return;
        var email = _activationEmail!.Text.Trim();
        if (!NorriRiaIdentity.IsSchoolEmail(email))
        {
            _activationMessage!.Text = ActivationText.Get("Invalid");
            return;
        }
        // An already-activated device with an unchanged email only re-checks
        // its access instead of reactivating.
        if (_deviceToken is not null && !_activationRequired
            && string.Equals(email, _activationUsername, StringComparison.OrdinalIgnoreCase))
        {
            _activationWindow.Close();
            await CheckAccountAccessAsync();
            return;
        }
        // Example: if the next attempt is 12.3 seconds away, Ceiling gives a 13-second poll and
        // the server is not contacted now.
        if (DateTimeOffset.UtcNow < _activationNextAttempt)
        {
            ScheduleActivationPoll((int)Math.Ceiling((_activationNextAttempt - DateTimeOffset.UtcNow).TotalSeconds));
            return;
        }
        StopActivationPolling();
        EnsureBackend();
        // Reading stops before the identity changes.
        StopExperience();
        StopConnectionRetry(true);
        try
        {
            _activationGeneration++;
            if (await ActivateSchoolEmailAsync(email))
            {
                // Waits in 50 ms steps for a voice load already in progress, so the forced reload
                // does not overlap it. Cancelling the backend lifetime ends the wait through the
                // cancellation catch below.
                while (_isLoadingElevenLabsVoices && !_disposing)
                    await Task.Delay(50, _backendLifetime.Token);
                if (!_disposing) await LoadBackendVoicesAsync(true);
            }
        }
        catch (OperationCanceledException) when (_backendLifetime.IsCancellationRequested) { }
        catch
        {
            if (!_disposing && _activationMessage is not null)
                _activationMessage.Text = ActivationText.Get("Unavailable");
        }
    }

    /// <summary>
    /// Returns true only when the server grants access at once; pending, errors and shutdown return
    /// false. The previous token, email and access are saved first so a failure can restore them.
    /// Input is disabled throughout, and the finally block turns it back on for every path.
    /// </summary>
    private async Task<bool> ActivateSchoolEmailAsync(string email)
    {
        if (_activationBusy || _disposing) return false;
        var previousToken = _deviceToken;
        var previousEmail = _activationUsername;
        var previousAccess = _bootstrap;
        _activationBusy = true;
        if (_activationContinue is not null) _activationContinue.IsEnabled = false;
        if (_activationEmail is not null) _activationEmail.IsEnabled = false;
        try
        {
            // Let in-flight reading, transcription and usage reporting finish,
            // within a bounded wait, before the account changes.
            if (_usage is not null)
            {
                StopExperience();
                // One ten-second budget covers the reader quiesce, dictation finalization and
                // forced usage flush together. A timeout or any error there is swallowed, and
                // activation goes ahead.
                using var flushTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                try
                {
                    if (_reader is not null) await _reader.QuiesceAsync(flushTimeout.Token);
                    await _scribeFinalization.WaitAsync(flushTimeout.Token);
                    await _usage.FlushAsync(flushTimeout.Token, force: true);
                }
                catch { }
            }
            // Relies on SubmitActivationAsync having called EnsureBackend before this runs.
            var response = await _backend.ActivateAsync(
                new ActivationRequest { Username = email, InstallId = _identity.InstallId, DeviceName = Environment.MachineName },
                _backendLifetime.Token);
            // Only the activated status stores a token. Any other status leaves the device without
            // one and deletes a saved token when there was one.
            if (response.Status == "activated")
            {
                _identity.SaveDeviceToken(response.DeviceToken!);
                _deviceToken = response.DeviceToken;
                _identity.ClearPendingClaim();
            }
            else
            {
                if (previousToken is not null) _identity.ClearDeviceToken();
                _deviceToken = null;
            }
            // The email is saved for every response that did not throw, including pending, so the
            // next window starts with it.
            _identity.SaveUsername(email);
            _activationUsername = email;
            // Heartbeat and license state belong to the previous account.
            _heartbeat?.Stop();
            _heartbeat = null;
            _licenseCredential = null;
            _licenseSchoolName = null;
            _licenseSchoolStatus = null;
            _trialDomain = null;
            _reader?.ResetAccess();
            // Disposal is checked only after the previous account's state has been cleared, so
            // shutdown never leaves stale license data behind.
            if (_disposing) return false;
            _activationFailures = 0;
            _activationRequired = false;
            _activationPending = response.Status == "pending";
            _activationNextAttempt = DateTimeOffset.MinValue;
            // Pending grants nothing: access is dropped, the window shows the pending text, and
            // the poll uses the server's interval. ScheduleActivationPoll raises 0 or negative
            // values to 1 second.
            if (response.Status == "pending")
            {
                _bootstrap = null;
                _voiceVerified = false;
                _voiceFailure = ActivationText.Get("Pending");
                ShowActivationWindow(_voiceFailure);
                _activationContinue!.Content = ActivationText.Get("CheckAgain");
                ScheduleActivationPoll(response.PollSeconds);
                RefreshLicenseStatus();
                RefreshVoiceStatus();
                return false;
            }
            _reader.ResetAccess();
            // The response's access context becomes the bootstrap that the voice reload in
            // SubmitActivationAsync then uses.
            _bootstrap = response.AccessContext();
            // A trial is school-scoped, not an unowned install-wide grant.
            _trialDomain = response.Status == "trial" ? response.Domain : null;
            _activationRequired = false;
            UpdateLicenseBootstrap(_bootstrap);
            _activationWindow?.Close();
            return true;
        }
        catch (OperationCanceledException) when (_backendLifetime.IsCancellationRequested) { return false; }
        catch (Exception caught)
        {
            if (_disposing) return false;
            // Restoring depends on whether an account existed before this attempt. The saved
            // username on disk is only written in the first-run branch.
            if (previousToken is not null || previousAccess is not null)
            {
                // A failed activation keeps the previous account.
                _activationUsername = previousEmail;
                _bootstrap = previousAccess;
            }
            else
            {
                // First run: remember the input, but grant no voices.
                _identity.SaveUsername(email);
                _activationUsername = email;
                _bootstrap = null;
                _voiceVerified = false;
            }
            // Only retryable API errors keep the pending state; any other error clears it.
            if (caught is not NorriRiaApiException { Retryable: true })
                _activationPending = false;
            _voiceFailure = caught is NorriRiaApiException apiFailure ? apiFailure.UserMessage : ActivationText.Get("Unavailable");
            ShowActivationWindow(_voiceFailure);
            SetStatus(_voiceFailure);
            RefreshLicenseStatus();
            if (caught is NorriRiaApiException { Retryable: true } retryable)
            {
                // The server's retry-after value wins, and in that case the failure count is not
                // increased. Otherwise the delay is 30·2^n seconds, with n the count before the
                // increment capped at 4, and at most 300: 30, 60, 120, 240, then 300, because 480
                // is capped.
                var delay = retryable.RetryAfterSeconds
                    ?? (int)Math.Min(300, 30 * Math.Pow(2, Math.Min(_activationFailures++, 4)));
                // Storing the time makes an earlier click or tick reschedule instead of calling
                // the server.
                _activationNextAttempt = DateTimeOffset.UtcNow.AddSeconds(delay);
                ScheduleActivationPoll(delay);
            }
            return false;
        }
        finally
        {
            _activationBusy = false;
            if (_activationContinue is not null) _activationContinue.IsEnabled = true;
            if (_activationEmail is not null) _activationEmail.IsEnabled = true;
        }
    }

    /// <summary>
    /// Replaces any existing timer, and a timer is created only while the window is open. Each tick
    /// stops its own timer before re-submitting, so every schedule fires at most once.
    /// </summary>
    private void ScheduleActivationPoll(int seconds)
    {
        StopActivationPolling();
        if (_activationWindow is null || _disposing) return;
        _activationPoll = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(Math.Max(1, seconds))
        };
        _activationPoll.Tick += async (_, _) =>
        {
            StopActivationPolling();
            await SubmitActivationAsync();
        };
        _activationPoll.Start();
    }

    private void StopActivationPolling()
    {
        _activationPoll?.Stop();
        _activationPoll = null;
    }

    /// <summary>
    /// Refuses while activation or a voice load is running. With no device token the cached
    /// bootstrap is dropped; with one, the heartbeat runs first. Voices then reload without
    /// forcing, and the license view refreshes.
    /// </summary>
    private async Task CheckAccountAccessAsync()
    {
        if (_disposing || _activationBusy || _isLoadingElevenLabsVoices) return;

        EnsureBackend();

        // Without a school email there is nothing to check: onboard first.
        if (_activationRequired || !NorriRiaIdentity.IsSchoolEmail(_activationUsername))
        {
            ShowActivationWindow();
            return;
        }
        // Do not interrupt reading, dictation or a running voice change.
        if (_updateReadOperations > 0 || _dictation.IsRunning || _proBusy)
        {
            ShowExperienceStatus("Afslut oplæsning eller diktering, og tryk Tjek adgang igen.");
            return;
        }
        StopExperience();
        _reader?.ResetAccess();
        if (_deviceToken is null)
        {
            _bootstrap = null;
        }
        else
        {
            // Heartbeat is the authority for an activated device.
            await HeartbeatAsync();
        }
        await LoadBackendVoicesAsync(false);
        RefreshLicenseStatus();
    }
}
