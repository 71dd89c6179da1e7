/*
 * Connects the window to the licensing backend, from loading the stored device identity through
 * activation, bootstrap validation, voice selection, reading, dictation and heartbeats.
 * EnsureBackend lazily builds the API client, usage reporter and read session manager, and every
 * backend path calls it first. LoadBackendVoicesAsync is the single gate that turns a device token
 * or stored bootstrap into a validated session, and reads, heartbeats and retries all route back
 * through it when access fails. Shared fields such as _deviceToken, _bootstrap and
 * _activationGeneration are read again after each await, so results that arrive for a replaced
 * credential or an older activation are dropped. Failures feed ScheduleConnectionRetry, whose
 * one-second timer calls back into the same loader with a growing delay.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Text.Json;

namespace ScreenReaderTool;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Cancelled once in DisposeBackend; every backend, voice, heartbeat and reader call takes its
    /// token so in-flight requests stop at shutdown.
    /// </summary>
    private readonly CancellationTokenSource _backendLifetime = new();
    private System.Collections.Generic.IReadOnlyList<ElevenLabsVoice> _cachedElevenLabsVoices = [];
    private string _currentSpeechText = string.Empty;
    private string _lastSpokenText = string.Empty;
    /// <summary>
    /// Chain of pending dictation usage completions; FinishScribeUsage folds each new completion
    /// into it with Task.WhenAll, so earlier ones stay awaited.
    /// </summary>
    private Task _scribeFinalization = Task.CompletedTask;

    private readonly LanguageFeatureService _languageFeatures = new();
    private readonly List<Button> _pointerButtons = [];
    private readonly List<Button> _microphoneButtons = [];
    private readonly DictationService _dictation = new();
    private readonly TextBlock _statusText = new();
    private readonly List<int> _experienceHotkeys = [];
    private string _targetIdentity = "";
    private string _dictatedText = "";
    private int _pointerPlaybackGeneration = -1;
    private readonly CancellationTokenSource _updateLifetime = new();
    /// <summary>
    /// One permit, so only one holder can run the guarded update check at a time.
    /// </summary>
    private readonly SemaphoreSlim _updateCheckLock = new(1, 1);
    private string _updateCheckStatus = "Opdateringer hentes automatisk i baggrunden.";

    public MainWindow(ElevenLabsService? elevenLabs = null)
    {
        // An injected speech service marks the window as a UI fixture; production builds its own
        // service.
        _uiFixture = elevenLabs is not null;
        _elevenLabs = elevenLabs ?? new ElevenLabsService();
        Title = "Skærmoplæser";
        Width = CompactWindowWidth;
        Height = CompactWindowHeight;
        ShowInTaskbar = false;
        ShowActivated = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = BackgroundBrush;
        FontFamily = new FontFamily("Segoe UI Variable, Segoe UI");
        SetAppIcon();
        _settings = ProgramSettings.Load();
        if (string.IsNullOrWhiteSpace(_settings.ElevenLabsPacingMode) ||
            string.Equals(_settings.ElevenLabsPacingMode, "very_slow", StringComparison.OrdinalIgnoreCase))
        {
            // En tom eller kendt "meget langsom"-værdi byttes til normal.
            _settings.ElevenLabsPacingMode = "normal";
        }
        // Saved right away so the normalized pacing mode is persisted even if nothing else
        // changes.
        _settings.Save();
        _speech = new SpeechService();
        // Speech events are queued through the dispatcher so the handlers touch window state on
        // the UI thread; each handler bails out once disposal has begun.
        _speech.SpeechFailed += ex => Dispatcher.BeginInvoke(() => HandleSpeechFailed(ex));
        _speech.PlaybackFailed += (engine, ex) => Dispatcher.BeginInvoke(() =>
        {
            if (_disposing) return;
            _voiceFailure = $"Stemme: afspilningen fejlede · {ex.Message}";
            RefreshVoiceStatus();
        });
        _speech.SpeechSucceeded += engine => Dispatcher.BeginInvoke(() =>
        {
            if (_disposing) return;
            _voiceFailure = null;
            _voiceVerified = true;
            _voicePlaybackVerified = true;
            RefreshVoiceStatus();
        });
        _ocr = new OcrService();
        Closing += OnClosing;
    }

    /// <summary>
    /// Idempotent: once the backend exists, later calls return at once. It may throw while reading
    /// the config file or creating the usage reporter, and callers let that surface.
    /// </summary>
    private void EnsureBackend()
    {
        if (_backend is not null) return;
        _identity = new NorriRiaIdentity();
        try
        {
            // Mock builds never use a stored token; an API exception while loading it is treated
            // as an unusable token and wipes it, leaving the device unactivated.
            _deviceToken = NorriRiaBuild.UseMock
                ? null
                : _identity.LoadDeviceToken();
        }
        catch (NorriRiaApiException)
        {
            _identity.ClearDeviceToken();
            _deviceToken = null;
        }
        _activationUsername = _identity.LoadUsername();
        // Activation is required unless the saved username passes the school-email check; an empty
        // or missing username therefore requires activation.
        _activationRequired = !NorriRiaIdentity.IsSchoolEmail(_activationUsername);
        if (NorriRiaBuild.UseMock)
        {
            _backend = new MockNorriRiaApiClient();
        }
        else
        {
            // The environment variable overrides the base URL; only when it is blank is the
            // api_base_url property read from the config file beside the executable.
            var baseUrl = Environment.GetEnvironmentVariable("NORRIRIA_API_BASE_URL");
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                using var config = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "norriria.config.json")));
                baseUrl = config.RootElement.GetProperty("api_base_url").GetString();
            }
            _backend = new NorriRiaApiClient(baseUrl!);
        }
        // If the usage reporter cannot be built, the client is disposed and _backend reset to
        // null, so the early return above does not skip setup on the next call.
        try
        {
            _usage = new UsageReporter(_backend, startWorker: true, legacyInstallId: _identity.LegacyInstallId);
        }
        catch
        {
            (_backend as IDisposable)?.Dispose();
            _backend = null;
            throw;
        }
        // These usage codes get the exception's own user message; any other code means the usage
        // was kept locally and sending will be retried.
        _usage.Failed += code => Dispatcher.BeginInvoke(() =>
        {
            if (_disposing) return;
            ShowExperienceStatus(code is "USAGE_STORAGE_UNAVAILABLE" or "USAGE_INVALID" or "USAGE_FORBIDDEN" or "USAGE_CONFLICT"
                ? new NorriRiaApiException(code).UserMessage
                : "Forbrug gemt lokalt · afsendelse forsøges igen.");
        });
        // Only a rejection of the credential that is still current forgets the device, and then
        // voices are reloaded with the failure announced, which leads to the activation window.
        _usage.AccessRejected += (credential, error) => Dispatcher.BeginInvoke(new Action(async () =>
        {
            if (_disposing) return;
            if (ForgetRejectedDevice(error, credential)) await LoadBackendVoicesAsync(true);
        }));
        // In mock builds a single mock object stands in for both the text and speech streaming
        // clients, so no real provider is contacted.
        var mock = new MockStreamingProviders();
        _reader = new ReadSessionManager(
            _backend,
            NorriRiaBuild.UseMock ? mock : new OpenAiRealtimeTextClient(),
            NorriRiaBuild.UseMock ? mock : new ElevenLabsStreamingClient(),
            _speech.BeginStreaming,
            _usage);
    }

    /// <summary>
    /// Loads or refreshes the session and voice list, and turns every failure into status text, a
    /// retry schedule and an access notice. It is skipped while a load or activation is already
    /// running. Callers pass announceFailure as true after a device was forgotten.
    /// </summary>
    private async Task LoadBackendVoicesAsync(bool announceFailure = false)
    {
        if (_isLoadingElevenLabsVoices || _activationBusy) return;
        // Captured so that a failure arriving after a newer activation has started is ignored
        // rather than overwriting its state.
        var activationGeneration = _activationGeneration;
        _isLoadingElevenLabsVoices = true;
        if (_elevenLabsVoicePicker is not null)
            _elevenLabsVoicePicker.IsEnabled = false;
        try
        {
            // One extra pass is allowed: if the first attempt fails because the device was
            // rejected, the exception filter forgets it and the loop runs again, where the rest of
            // the load sends the user to activation. A second failure falls through to the outer
            // catch.
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    await LoadBackendVoicesCoreAsync(activationGeneration);
                    return;
                }
                catch (NorriRiaApiException error) when (attempt == 0 && ForgetRejectedDevice(error, _deviceToken))
                {
                }
            }
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            // A failure that belongs to a closing window or a superseded activation leaves the
            // state alone.
            if (_disposing || activationGeneration != _activationGeneration)
            {
                return;
            }
            // Credit, demo and provider outages keep the bootstrap so the session stays known; any
            // other error discards it and forces a full reload next time.
            if (ex is not NorriRiaApiException { Code: "NO_CREDIT" or "DEMO_EXHAUSTED" or "PROVIDER_UNAVAILABLE" })
            {
                _bootstrap = null;
            }
            _voiceVerified = false;
            _reader?.Stop();
            _speech.Stop();
            _voiceFailure = ex is NorriRiaApiException apiError
                ? apiError.UserMessage
                : "NorriRia-forbindelsen er ikke klar. Kontakt den ansvarlige.";
            if (ex is NorriRiaApiException { Code: "NO_CREDIT" or "SCHOOL_SUSPENDED" or "DEMO_EXHAUSTED" } licenseError)
            {
                _licenseFailureCode = licenseError.Code;
                RefreshLicenseStatus();
            }
            SetStatus(_voiceFailure);
            // Errors that are not API exceptions are retried as a provider outage.
            ScheduleConnectionRetry(ex as NorriRiaApiException
                ?? new NorriRiaApiException("PROVIDER_UNAVAILABLE"));
            if (announceFailure || _bootstrap is null || ex is NorriRiaApiException)
            {
                ShowAccessNotice(AccessNotice.Failure(
                    (ex as NorriRiaApiException)?.Code ?? "PROVIDER_UNAVAILABLE"));
            }
        }
        finally
        {
            _isLoadingElevenLabsVoices = false;
            if (_elevenLabsVoicePicker is not null)
                _elevenLabsVoicePicker.IsEnabled = _bootstrap is not null && _cachedElevenLabsVoices.Count > 0;
            RefreshVoiceStatus();
            // Success clears any pending retry and resets the failure count that drives the
            // backoff.
            if (_voiceVerified) StopConnectionRetry();
        }

    }

    /// <summary>
    /// Goes from the stored identity to a ready reader. The steps are activation checks, choosing a
    /// bootstrap, fetching voices, validation, voice selection, the first heartbeat and reader
    /// initialization. Returning early without an exception leaves _voiceVerified false.
    /// </summary>
    private async Task LoadBackendVoicesCoreAsync(int activationGeneration)
    {
        EnsureBackend();
        // A non-school username forces activation even if a token exists; the flag is set so
        // retries stay off until activation finishes.
        if (_activationRequired || !NorriRiaIdentity.IsSchoolEmail(_activationUsername))
        {
            _activationRequired = true;
            _voiceVerified = false;
            _voiceFailure = ActivationText.Get("EnterEmail");
            ShowActivationWindow();
            RefreshLicenseStatus();
            return;
        }
        if (_activationPending)
        {
            ShowActivationWindow();
            return;
        }
        // With neither a token nor a stored bootstrap, the school email must be activated first;
        // the load stops when activation does not succeed.
        if (_deviceToken is null && _bootstrap is null)
        {
            if (_activationRequired || string.IsNullOrWhiteSpace(_activationUsername))
            {
                ShowActivationWindow();
                return;
            }
            if (!await ActivateSchoolEmailAsync(_activationUsername!)) return;
        }
        // A device token yields a freshly built active response that takes the school name from
        // the last heartbeat; without a token, the bootstrap already held is used.
        BootstrapResponse? response = _deviceToken is null ? _bootstrap : new BootstrapResponse { Mode = "active", SchoolName = _licenseSchoolName, Controls = new() };
        if (response is null) return;
        if (_disposing) return;
        if (response.Voices is null or { Length: 0 })
        {
            // A backend that is not yet ready leaves the voice list empty; the reader's session
            // voice fills it in after initialization.
            try { response.Voices = await _backend!.VoicesAsync(_deviceToken, _backendLifetime.Token); }
            catch (NorriRiaApiException error) when (error.Code == "BACKEND_NOT_READY")
            {
            }
        }
        // Activation changed during the voice request, so this response is stale and is discarded
        // before any state is written.
        if (activationGeneration != _activationGeneration) return;
        ValidateBootstrap(response);
        _bootstrap = response; UpdateLicenseBootstrap(response);
        // Only the real client takes the server timeout; validation has already kept it between
        // 5000 and 60000 ms.
        if (_backend is NorriRiaApiClient realBackend) realBackend.TimeoutMs = response.Controls.ApiTimeoutMs;
        if (response.Voices is { Length: > 0 })
        {
            // The saved voice wins if it is still offered; otherwise the single default voice,
            // which validation guarantees, is used and saved.
            var selected = response.Voices.FirstOrDefault(v => v.Id == _settings.ElevenLabsVoiceId) ?? response.Voices.Single(v => v.Default);
            _cachedElevenLabsVoices = [.. response.Voices.Select(v => new ElevenLabsVoice(v.Id, v.Name))];
            _settings.ElevenLabsVoiceId = selected.Id; _settings.ElevenLabsVoiceName = selected.Name; _settings.Save();
        }
        else
        {
            _cachedElevenLabsVoices = [];
            _settings.ElevenLabsVoiceId = "";
            _settings.ElevenLabsVoiceName = "";
        }
        _voiceVerified = false;
        _voiceFailure = null;
        if (NorriRiaBuild.UseMock) SetStatus("Udviklingstest · ingen rigtig tale eller providerkald.");
        else if (response.Mode == "demo") SetStatus("NorriRia er klar.");
        PopulateElevenLabsVoicePicker(_elevenLabsVoicePicker);
        // Only active sessions heartbeat. The first heartbeat is awaited so a revoked device or a
        // suspended school is found before the timer starts.
        if (response.Mode == "active" && _heartbeat is null)
        {
            await HeartbeatAsync();
            // The heartbeat may have forgotten the device or cleared the bootstrap; in that case
            // no timer is started.
            if (_deviceToken is null || _bootstrap is null) return;
            StartHeartbeat();
        }
        _voiceVerified = false;
        await _reader!.InitializeAsync(_identity!.InstallId, _deviceToken, response, GetElevenLabsVoiceId(), GetElevenLabsPacingMode(), _backendLifetime.Token);
        // If activation moved on while the reader was initializing, the access just granted is
        // withdrawn rather than left attached to the old session.
        if (activationGeneration != _activationGeneration)
        {
            _reader.ResetAccess();
            return;
        }
        _voiceVerified = true;
        _licenseFailureCode = null;
        RefreshLicenseStatus();
        // With no voice list from the backend, the reader's session voice becomes the one cached
        // and saved choice, falling back to a fixed display name.
        if (response.Voices is not { Length: > 0 })
        {
            _settings.ElevenLabsVoiceId = _reader!.SessionVoiceId;
            _settings.ElevenLabsVoiceName = _reader.SessionVoiceName ?? "NorriRia-stemme";
            _cachedElevenLabsVoices = [new(_settings.ElevenLabsVoiceId!, _settings.ElevenLabsVoiceName!)];
            _settings.Save();
            PopulateElevenLabsVoicePicker(_elevenLabsVoicePicker);
        }
        // After earlier connection failures, the ready message replaces the failure text left in
        // the status line.
        if (_connectionFailures > 0) SetStatus("NorriRia er klar.");
        ClearAccessFailure();
        ShowDemoNoticeOnce(response);
    }

    /// <summary>
    /// Returns true only when it wiped the current device, and the caller should then reload
    /// through LoadBackendVoicesAsync. It is also used inside exception filters, so its side
    /// effects run during filtering.
    /// </summary>
    private bool ForgetRejectedDevice(NorriRiaApiException error, string? credential)
    {
        // The credential must equal the current token, so a late rejection of a token that has
        // already been replaced cannot wipe the new one.
        if (NorriRiaBuild.UseMock || string.IsNullOrEmpty(credential) || credential != _deviceToken ||
            !NorriRiaIdentity.IsRejectedDevice(error)) return false;
        // Clears the token, session, license details, reader access, speech, dictation, the open
        // usage ledger and the heartbeat. It then requires activation and opens the activation
        // window with the error's message.
        _identity!.ClearDeviceToken();
        _deviceToken = null; _bootstrap = null; StopConnectionRetry();
        _licenseCredential = null; _licenseSchoolName = null; _licenseSchoolStatus = null;
        _trialDomain = null; _licenseFailureCode = null; RefreshLicenseStatus();
        _reader!.ResetAccess(); _speech.Stop(); _dictation.Abort(); FinishScribeUsage("failed", error.Code);
        _heartbeat?.Stop(); _heartbeat = null;
        _activationRequired = true; _activationPending = false;
        _voiceVerified = false; _voiceFailure = error.UserMessage; RefreshLicenseStatus();
        ShowActivationWindow(error.UserMessage);
        return true;
    }

    /// <summary>
    /// Rejects any bootstrap outside the limits this client accepts by throwing
    /// CLIENT_UPDATE_REQUIRED. Mode must be active or demo, with at most 100 voices. A non-empty
    /// list needs exactly one default and unique ids, where each id is at most 128 characters and
    /// each name at most 120, and every voice must have language "da". The claim poll must lie in
    /// 2000–30000 ms, the heartbeat in 300–3600 s and the timeout in 5000–60000 ms. An active
    /// school status must be null, "active" or "trial".
    /// </summary>
    private static void ValidateBootstrap(BootstrapResponse? b)
    {
        if (b is null || b.Mode is not "active" and not "demo" ||
            b.Voices is { Length: > 100 } ||
            (b.Voices is { Length: > 0 } && (
                b.Voices.Count(v => v.Default) != 1 ||
                b.Voices.Any(v => string.IsNullOrWhiteSpace(v.Id) || v.Id.Length > 128 ||
                    string.IsNullOrWhiteSpace(v.Name) || v.Name.Length > 120 || v.Language != "da") ||
                b.Voices.Select(v => v.Id).Distinct().Count() != b.Voices.Length)) ||
            b.Controls is null || b.Controls.ClaimPollIntervalMs < 2000 ||
            b.Controls.ClaimPollIntervalMs > 30000 || b.Controls.HeartbeatIntervalSeconds < 300 ||
            b.Controls.HeartbeatIntervalSeconds > 3600 ||
            b.Controls.ApiTimeoutMs < 5000 || b.Controls.ApiTimeoutMs > 60000 ||
            (b.Mode == "active" && b.SchoolStatus is not null && b.SchoolStatus != "active" && b.SchoolStatus != "trial"))
            throw new NorriRiaApiException("CLIENT_UPDATE_REQUIRED");
    }

    /// <summary>
    /// Reads one capture through the backend reader. version ties the call to a reading so results
    /// from a superseded reading are not shown; directText is passed through to the reader
    /// unchanged.
    /// </summary>
    private async Task ReadBackendAsync(byte[] image, string text, int version, CancellationToken token,
        Stopwatch? clock = null,
        Func<int, int, CancellationToken, IAsyncEnumerable<BufferedText>>? directText = null)
    {
        if (_installingUpdate || _disposing || _activationBusy) return;
        // Counts running reads; RetryConnectionAsync waits while this is above zero, and finally
        // always decrements it.
        _updateReadOperations++;
        string? requestCredential = null;
        try
        {
            EnsureBackend();
            if (_bootstrap is null) await LoadBackendVoicesAsync();
            // The session load may have taken long enough for a newer reading to replace this one.
            if (!IsCurrentReading(version)) return;
            if (_bootstrap is null)
            {
                ShowExperienceStatus(_voiceFailure ?? "NorriRia-forbindelsen er ikke klar. Kontakt den ansvarlige.");
                return;
            }
            _lastSpokenText = "";
            ShowExperienceStatus("Forbinder oplæsningen …");
            // The token used for this request is kept, so a rejection is matched against it rather
            // than against a token that may have changed since.
            requestCredential = _deviceToken;
            var spokenText = await _reader!.ReadAsync(_identity!.InstallId, _deviceToken, _bootstrap, GetElevenLabsVoiceId(),
                GetElevenLabsPacingMode(), image, text, token, clock, directText);
            // The text is stored and the voice marked as verified only if this reading is still
            // current after streaming.
            if (!IsCurrentReading(version)) return;
            _lastSpokenText = spokenText;
            _voicePlaybackVerified = true;
            _voiceFailure = null;
            RefreshVoiceStatus();
            ShowExperienceStatus(NorriRiaBuild.UseMock
                ? "Udviklingstest afsluttet · lyd var teststilhed."
                : "Oplæsning afsluttet.");
        }
        catch (OperationCanceledException) { }
        catch (DirectTextReadException direct)
        {
            if (IsCurrentReading(version)) ShowExperienceStatus(direct.Message);
        }
        catch (Exception ex)
        {
            if (!IsCurrentReading(version)) return;
            // A rejected device triggers a reload that leads to activation, and none of the
            // general failure handling runs.
            if (ex is NorriRiaApiException rejected && ForgetRejectedDevice(rejected, requestCredential))
            {
                await LoadBackendVoicesAsync(true);
                return;
            }
            _speech.Stop();
            _voiceFailure = ex is NorriRiaApiException apiError
                ? apiError.UserMessage
                : "Oplæsningen blev afbrudt. Prøv igen.";
            if (ex is NorriRiaApiException { Code: "NO_CREDIT" or "SCHOOL_SUSPENDED" or "DEMO_EXHAUSTED" } licenseError)
            {
                _licenseFailureCode = licenseError.Code;
                RefreshLicenseStatus();
            }
            RefreshVoiceStatus();
            ShowExperienceStatus(_voiceFailure);
            ScheduleConnectionRetry(ex as NorriRiaApiException
                ?? new NorriRiaApiException("PROVIDER_UNAVAILABLE"));
            if (ex is NorriRiaApiException notice)
                ShowAccessNotice(AccessNotice.Failure(notice.Code));
            // These errors make the session invalid, so the next read goes back through
            // LoadBackendVoicesAsync.
            if (ex is NorriRiaApiException { Code: "DEVICE_REVOKED" or "SCHOOL_SUSPENDED" or "AUTH_FAILED" })
                _bootstrap = null;
        }
        finally
        {
            _updateReadOperations--;
        }
    }

    /// <summary>
    /// Uses the server heartbeat interval, which validation keeps between 300 and 3600 seconds; a
    /// second call while the timer exists does nothing.
    /// </summary>
    private void StartHeartbeat()
    {
        if (_heartbeat is not null) return;
        _heartbeat = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(_bootstrap!.Controls.HeartbeatIntervalSeconds),
        };
        _heartbeat.Tick += async (_, _) => await HeartbeatAsync();
        _heartbeat.Start();
    }

    /// <summary>
    /// Sends one heartbeat and applies the returned school details. An API error stops speech,
    /// dictation and reading, clears the session and schedules a retry. Cancellation and all other
    /// exceptions are swallowed.
    /// </summary>
    private async Task HeartbeatAsync()
    {
        var credential = _deviceToken;
        try
        {
            if (_deviceToken is null) return;
            var status = await _backend!.HeartbeatAsync(_identity!.Request, credential, _backendLifetime.Token);
            // The token was replaced or the window began closing while the request ran, so the
            // answer is ignored.
            if (credential != _deviceToken || _disposing) return;
            _licenseCredential = credential;
            if (!string.IsNullOrWhiteSpace(status.SchoolName)) _licenseSchoolName = SafeSchoolName(status.SchoolName);
            _licenseSchoolStatus = status.SchoolStatus;
            // A successful heartbeat clears an earlier suspension failure.
            if (_licenseFailureCode == "SCHOOL_SUSPENDED") _licenseFailureCode = null;
            RefreshLicenseStatus();
        }
        catch (NorriRiaApiException error)
        {
            // Errors for a credential that is no longer current are ignored so they cannot tear
            // down a newer session.
            if (credential != _deviceToken || _disposing) return;
            if (ForgetRejectedDevice(error, credential))
            {
                await LoadBackendVoicesAsync(true);
                return;
            }
            if (error.Code == "SCHOOL_SUSPENDED")
            {
                _licenseFailureCode = error.Code;
                RefreshLicenseStatus();
            }
            _reader?.Stop(); _speech.Stop(); _dictation.Abort(); FinishScribeUsage("failed", error.Code);
            _bootstrap = null;
            _voiceVerified = false;
            _voiceFailure = error.UserMessage;
            RefreshVoiceStatus();
            ScheduleConnectionRetry(error);
            ShowAccessNotice(AccessNotice.Failure(error.Code));
        }
        catch (OperationCanceledException) { }
        catch { }
    }

    /// <summary>
    /// Opens a dictation session and its usage ledger. It throws OperationCanceledException when
    /// there is no usable session or the dictation was superseded. Provider errors other than API
    /// exceptions become PROVIDER_UNAVAILABLE.
    /// </summary>
    private async Task StartBackendDictationAsync()
    {
        EnsureBackend();
        if (_bootstrap is null) await LoadBackendVoicesAsync();
        // Without an active or demo session the activation window is shown, and cancellation is
        // thrown so callers treat it as an abort rather than an error.
        if (_bootstrap?.Mode is not ("active" or "demo"))
        {
            ShowActivationWindow(_voiceFailure);
            throw new OperationCanceledException();
        }
        if (NorriRiaBuild.UseMock) throw new InvalidOperationException("Mikrofonen bruger ikke rigtige providerkald i udviklingstesten.");
        // A captured generation; a newer dictation or closing the window turns the rest into a
        // cancellation.
        var version = _dictationGeneration;
        var credential = _deviceToken;
        ScribeSessionResponse session;
        try
        {
            session = await _backend!.ScribeSessionAsync(new DeviceRequest { InstallId = _identity!.InstallId }, credential, Guid.NewGuid(), _backendLifetime.Token);
        }
        catch (NorriRiaApiException error) when (ForgetRejectedDevice(error, credential))
        {
            // The rejected device was forgotten; after reloading, one more session request is made
            // with the new token, and only if a usable session came back.
            await LoadBackendVoicesAsync(true);
            if (version != _dictationGeneration || _disposing) throw new OperationCanceledException();
            if (_bootstrap?.Mode is not ("active" or "demo")) throw new OperationCanceledException();
            credential = _deviceToken;
            session = await _backend!.ScribeSessionAsync(new DeviceRequest { InstallId = _identity!.InstallId }, _deviceToken!, Guid.NewGuid(), _backendLifetime.Token);
        }
        if (version != _dictationGeneration || _disposing) throw new OperationCanceledException();
        _licenseFailureCode = null;
        RefreshLicenseStatus();
        // Usage reporting is set from the session before the ledger starts, and audio sent is
        // counted through the ledger's callback.
        _usage!.Configure(session.UsageReporting);
        var ledger = _usage.BeginScribe(session.SessionId, credential!, _identity.InstallId, session.UsageReporting);
        _scribeUsage = ledger;
        try
        {
            await _dictation.StartAsync(session, ledger.AudioSent);
        }
        catch (OperationCanceledException)
        {
            FinishScribeUsage("cancelled");
            throw;
        }
        catch (NorriRiaApiException error)
        {
            FinishScribeUsage("failed", error.Code);
            throw;
        }
        catch
        {
            // Any other start failure closes the ledger as failed and reaches callers as
            // PROVIDER_UNAVAILABLE.
            FinishScribeUsage("failed", "PROVIDER_UNAVAILABLE");
            throw new NorriRiaApiException("PROVIDER_UNAVAILABLE");
        }
    }

    /// <summary>
    /// Calling it twice is harmless: the ledger is taken and the field cleared at once, so only the
    /// first call schedules completion.
    /// </summary>
    private void FinishScribeUsage(string status, string? error = null)
    {
        if (_scribeUsage is null) return;
        var ledger = _scribeUsage;
        _scribeUsage = null;
        // The ledger is completed only after the dictation has finished sending audio, so usage
        // covers all audio that was sent.
        _scribeFinalization = Task.WhenAll(_scribeFinalization, CompleteScribeUsageAsync(ledger, _dictation.AudioSendingFinished));
    }

    private async Task CompleteScribeUsageAsync(ScribeUsageLedger ledger, Task sender)
    {
        try
        {
            await sender;
            ledger.Complete();
        }
        catch
        {
            // A failure either in sending or in completing the ledger is reported as usage storage
            // being unavailable, unless the window is closing.
            if (!_disposing) ShowAccessNotice(AccessNotice.Failure("USAGE_STORAGE_UNAVAILABLE"));
        }
    }

    /// <summary>
    /// Cancellation comes first so pending awaits end. Timers, the activation window, the reader,
    /// the usage reporter and the client are then shut down, and the held text and credentials are
    /// cleared.
    /// </summary>
    private void DisposeBackend()
    {
        _backendLifetime.Cancel();
        StopConnectionRetry();
        StopActivationPolling();
        _activationWindow?.Close();
        _heartbeat?.Stop();
        _reader?.Dispose();
        _usage?.Dispose();
        (_backend as IDisposable)?.Dispose();
        _lastSpokenText = "";
        _currentSpeechText = "";
        _dictatedText = "";
        _deviceToken = null;
        _bootstrap = null;
    }

    /// <summary>
    /// Only transient errors are retried, and never while closing or waiting for activation. While
    /// a retry is already pending, only a server Retry-After moves it, and the failure count stays
    /// unchanged.
    /// </summary>
    private void ScheduleConnectionRetry(NorriRiaApiException error)
    {
        if (_disposing || _closingInProgress || _backendLifetime.IsCancellationRequested || _activationRequired || error.Code is not
            ("PROVIDER_UNAVAILABLE" or "RATE_LIMITED" or "NETWORK_UNVERIFIED" or
             "SESSION_EXPIRED" or "AUTH_FAILED" or "BACKEND_NOT_READY" or "VOICE_NOT_ALLOWED")) return;
        // Backoff doubles from 15 seconds with each failure and is capped at 300: 0 failures gives
        // 15, 3 gives 120, and 5 gives 15*32=480, capped to 300.
        var contractDelay = Math.Min(300, 15 * (1 << Math.Min(_connectionFailures, 5)));
        // A longer server Retry-After wins; for example 90 seconds against a backoff of 30 waits
        // 90.
        var delay = Math.Max(error.RetryAfterSeconds ?? 0, contractDelay);
        if (_connectionRetryAt is { })
        {
            if (error.RetryAfterSeconds.HasValue)
                _connectionRetryAt = DateTimeOffset.UtcNow.AddSeconds(delay);
            return;
        }
        _connectionFailures++;
        _connectionRetryAt = DateTimeOffset.UtcNow.AddSeconds(delay);
        // Ticks every second so the countdown in the status text updates; the real retry waits for
        // _connectionRetryAt.
        _connectionRetry = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _connectionRetry.Tick += async (_, _) => await RetryConnectionAsync();
        _connectionRetry.Start();
        RefreshVoiceStatus();
    }

    /// <summary>
    /// Runs on each retry tick and stops the timer for good once closing begins.
    /// </summary>
    private async Task RetryConnectionAsync()
    {
        if (_disposing || _closingInProgress || _backendLifetime.IsCancellationRequested)
        {
            StopConnectionRetry();
            return;
        }
        if (_connectionRetryAt is not { } retryAt) return;
        // Not due yet, so only the countdown text is refreshed.
        if (DateTimeOffset.UtcNow < retryAt)
        {
            RefreshVoiceStatus();
            return;
        }
        // The retry is postponed, not dropped, while loading, activation, updates, reads or
        // dictation are busy; the timer keeps ticking until these clear.
        if (_isLoadingElevenLabsVoices || _activationBusy || _activationWindow is not null ||
            _installingUpdate || _updateReadOperations > 0 || _proBusy ||
            _dictationBusy || _dictation.IsRunning) return;
        // The failure count is kept, so if this attempt fails the next delay doubles.
        StopConnectionRetry(resetFailures: false);
        await LoadBackendVoicesAsync();
    }

    private void StopConnectionRetry(bool resetFailures = true)
    {
        _connectionRetry?.Stop(); _connectionRetry = null; _connectionRetryAt = null;
        if (resetFailures) _connectionFailures = 0;
    }

    /// <summary>
    /// Rounds the remaining time up and never shows a negative value; 14.2 seconds left shows as
    /// 15.
    /// </summary>
    private string? ConnectionRetryMessage =>
        _connectionRetryAt is { } retryAt ? $"Prøver automatisk igen om " +
            $"{Math.Max(0, (int)Math.Ceiling((retryAt - DateTimeOffset.UtcNow).TotalSeconds))} sek." : null;

    /// <summary>
    /// In high-contrast mode the supplied brush replaces the design colour, so system contrast
    /// settings are respected.
    /// </summary>
    private static Brush DesignBrush(string name, Brush contrastBrush)
    {
        if (!SystemParameters.HighContrast)
        {
            return (Brush)DesignColors[name];
        }

        return contrastBrush;
    }
}
