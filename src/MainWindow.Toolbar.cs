/*
 * Runs the compact always-on-top toolbar, the voice picker, the global read hotkey, the tray menu
 * and the two-pass shutdown of the main window. Start either writes preview or verification output
 * and returns, or creates the window handle and then sets up the toolbar, tray icon and hotkey
 * before starting the voice load and the feature check. Loaded voices go into
 * _cachedElevenLabsVoices. PopulateElevenLabsVoicePicker copies them into the combo box while
 * _isUpdatingVoicePicker is set, so its own selection changes are not treated as user choices.
 * RefreshVoiceStatus turns the shared voice flags into the status dot and text. WM_HOTKEY messages
 * lead to the capture path, and Speak sends text either to the backend reader or to the legacy
 * speech engine.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using NAudio.Wave;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;

namespace ScreenReaderTool;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Keeps the picker in _elevenLabsVoicePicker so later voice loads can repopulate it, then
    /// fills it from whatever is already cached.
    /// </summary>
    private void AddElevenLabsSettings(Panel panel)
    {
        var voicePicker = CreateComboBox(260);
        voicePicker.DisplayMemberPath = nameof(ElevenLabsVoice.Name);
        voicePicker.ToolTip = "Vælg den AI-stemme, du vil høre.";
        AutomationProperties.SetName(voicePicker, "Stemme");
        _elevenLabsVoicePicker = voicePicker;
        PopulateElevenLabsVoicePicker(voicePicker);
        // Returns early while the picker is being repopulated, so only user choices reach the
        // save. A choice resets playback verification and starts a quiet reload (announceResult
        // false) when the voice cannot be counted as verified.
        voicePicker.SelectionChanged += (_, _) =>
        {
            if (_isUpdatingVoicePicker || voicePicker.SelectedItem is not ElevenLabsVoice voice) return;
            _settings.ElevenLabsVoiceId = voice.Id;
            _settings.ElevenLabsVoiceName = voice.Name;
            _voicePlaybackVerified = false;
            // This must run before the next line clears _voiceFailure: a choice made after a
            // failure stays unverified and so triggers the reload.
            _voiceVerified = _voiceFailure is null && _cachedElevenLabsVoices.Any(candidate => candidate.Id == voice.Id);
            _voiceFailure = null;
            _settings.Save();
            RefreshVoiceStatus();
            if (!_voiceVerified) _ = LoadElevenLabsVoicesAtStartupAsync(false);
        };
        panel.Children.Add(voicePicker);
    }

    /// <summary>
    /// The non-legacy pipeline hands off entirely to the backend loader. The legacy path fetches
    /// the voice collection, keeps the saved voice if it is still offered and disables the picker
    /// while the fetch runs.
    /// </summary>
    private async Task LoadElevenLabsVoicesAtStartupAsync(bool announceResult)
    {
        if (!UseLegacyPipeline)
        {
            await LoadBackendVoicesAsync(announceResult);
            return;
        }

        // A call made while a load is running returns at once without waiting for that load.
        if (_isLoadingElevenLabsVoices) return;
        try
        {
            _isLoadingElevenLabsVoices = true;
            if (_elevenLabsVoicePicker is not null) _elevenLabsVoicePicker.IsEnabled = false;
            RefreshVoiceStatus();

            // UI fixture mode uses a non-empty placeholder key so the flow gets past the empty-key
            // check.
            var apiKey = _uiFixture ? "fixture-only" : GetElevenLabsApiKey();
            // With no key the cache is emptied. The picker then shows only the saved voice through
            // the fallback in PopulateElevenLabsVoicePicker, and the finally block leaves it
            // disabled.
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                _cachedElevenLabsVoices = [];
                PopulateElevenLabsVoicePicker(_elevenLabsVoicePicker);
                RefreshVoiceStatus();
                return;
            }
            var voices = await _elevenLabs.GetVoicesAsync(apiKey);
            // The window may have started closing during the await, so settings and UI are left
            // alone.
            if (_disposing) return;
            _cachedElevenLabsVoices = voices;
            // The cache is assigned before this throw, so an empty collection ends in the catch
            // with an empty cache, a failure message and a disabled picker.
            if (voices.Count == 0) throw new InvalidOperationException("Ingen stemmer er tilgængelige i ScreenReader-collectionen.");
            // For example, if the saved ID is no longer in the collection, the first voice is
            // adopted and the next line resets playback verification.
            var selectedVoice = voices.FirstOrDefault(voice => voice.Id == _settings.ElevenLabsVoiceId) ?? voices.First();
            if (_settings.ElevenLabsVoiceId != selectedVoice.Id) _voicePlaybackVerified = false;
            _settings.ElevenLabsVoiceId = selectedVoice.Id;
            _settings.ElevenLabsVoiceName = selectedVoice.Name;
            _settings.Save();
            _voiceVerified = true;
            _voiceFailure = null;
            PopulateElevenLabsVoicePicker(_elevenLabsVoicePicker);
            RefreshVoiceStatus();
            if (announceResult) SetStatus($"ScreenReader-collectionen er opdateret: {voices.Count} stemmer.");
        }
        catch (Exception ex)
        {
            // On failure the cache keeps its earlier contents, so the picker still lists the
            // previous voices or the saved one, as the status message says.
            if (_disposing) return;
            _voiceVerified = false;
            _voiceFailure = $"Stemme: kunne ikke kontrollere forbindelsen · {ex.Message}";
            PopulateElevenLabsVoicePicker(_elevenLabsVoicePicker);
            RefreshVoiceStatus();
            if (announceResult) SetStatus($"Kunne ikke opdatere ScreenReader-stemmer. Seneste stemme bevares: {ex.Message}");
        }
        finally
        {
            _isLoadingElevenLabsVoices = false;
            // The picker is enabled only if at least one voice was loaded. A saved-voice fallback
            // entry on its own leaves it disabled.
            if (_elevenLabsVoicePicker is not null) _elevenLabsVoicePicker.IsEnabled = _cachedElevenLabsVoices.Count > 0;
            RefreshVoiceStatus();
        }
    }

    /// <summary>
    /// Rebuilds the items from the cache. The flag set here stops Items.Clear and the SelectedItem
    /// assignment from running the user-selection handler.
    /// </summary>
    private void PopulateElevenLabsVoicePicker(ComboBox? voicePicker)
    {
        if (voicePicker is null) return;
        _isUpdatingVoicePicker = true;
        try
        {
            voicePicker.Items.Clear();
            foreach (var voice in _cachedElevenLabsVoices) AddElevenLabsVoiceChoice(voicePicker, voice);
            // Only when the cache is empty is the saved voice added as the sole entry. Its ID
            // stands in as the display name if no name was saved. ID matches here are
            // case-insensitive.
            if (_cachedElevenLabsVoices.Count == 0 && !string.IsNullOrWhiteSpace(_settings.ElevenLabsVoiceId)
                && !voicePicker.Items.Cast<ElevenLabsVoice>().Any(voice => string.Equals(voice.Id, _settings.ElevenLabsVoiceId, StringComparison.OrdinalIgnoreCase)))
            {
                AddElevenLabsVoiceChoice(voicePicker, new ElevenLabsVoice(_settings.ElevenLabsVoiceId, string.IsNullOrWhiteSpace(_settings.ElevenLabsVoiceName) ? _settings.ElevenLabsVoiceId : _settings.ElevenLabsVoiceName));
            }
            // Selects the saved ID, or else the first item, and writes the selection back to
            // settings. If the list lacks the saved voice, the settings therefore switch to the
            // first voice. With no items, nothing is selected and settings stay unchanged.
            var selected = voicePicker.Items.Cast<ElevenLabsVoice>().FirstOrDefault(voice => string.Equals(voice.Id, _settings.ElevenLabsVoiceId, StringComparison.OrdinalIgnoreCase))
                ?? voicePicker.Items.Cast<ElevenLabsVoice>().FirstOrDefault();
            if (selected is not null)
            {
                voicePicker.SelectedItem = selected;
                _settings.ElevenLabsVoiceId = selected.Id;
                _settings.ElevenLabsVoiceName = selected.Name;
                _settings.Save();
            }
        }
        finally
        {
            _isUpdatingVoicePicker = false;
        }
    }

    /// <summary>
    /// Skips any voice whose ID already appears, ignoring case, so the first entry with a given ID
    /// wins.
    /// </summary>
    private static void AddElevenLabsVoiceChoice(ComboBox voicePicker, ElevenLabsVoice voice)
    {
        if (voicePicker.Items.Cast<ElevenLabsVoice>().Any(existing => string.Equals(existing.Id, voice.Id, StringComparison.OrdinalIgnoreCase))) return;
        voicePicker.Items.Add(voice);
    }

    /// <summary>
    /// async void entry point. With --preview-voices it awaits a full voice load and writes two
    /// PASS/FAIL lines next to the executable. The first passes only if the cache is non-empty and
    /// the picker's item IDs equal the cached IDs in the same order. The second passes if the
    /// selected item has the saved ID.
    /// </summary>
    internal async void Start()
    {
        if (Environment.GetCommandLineArgs().Contains("--preview-voices"))
        {
            BuildSettingsContent(); await LoadElevenLabsVoicesAtStartupAsync(true);
            // The null-forgiving operator assumes BuildSettingsContent has created the picker.
            var actualIds = _elevenLabsVoicePicker!.Items.Cast<ElevenLabsVoice>().Select(voice => voice.Id).ToArray();
            var cachedIds = _cachedElevenLabsVoices.Select(voice => voice.Id).ToArray();
            var verification = Path.Combine(AppContext.BaseDirectory, "verification-voice-picker.txt");
            File.WriteAllLines(verification, [(cachedIds.Length > 0 && actualIds.SequenceEqual(cachedIds) ? "PASS: " : "FAIL: ") + $"Stemmevælgeren viser præcis collectionens {cachedIds.Length} stemmer.", (_elevenLabsVoicePicker.SelectedItem is ElevenLabsVoice selectedVoice && selectedVoice.Id == _settings.ElevenLabsVoiceId ? "PASS: " : "FAIL: ") + "Gemte stemmevalg er valgt i brugerfladen."]);
            SavePreview();
            return;
        }
        if (Environment.GetCommandLineArgs().Contains("--preview")) { SavePreview(); return; }
        // Creates the main window's handle without showing the window. RegisterHotkey reads that
        // handle.
        new WindowInteropHelper(this).EnsureHandle();
        ShowToolbar();
        SetupTrayIcon();
        RegisterHotkey();
        InitializeExperience();
        StartAutomaticUpdates();
        if (!UseLegacyPipeline && NorriRiaBuild.UseMock) ShowAccessNotice(AccessNotice.Mock);
        // Not awaited, so the feature check starts while voices are still loading.
        _ = LoadElevenLabsVoicesAtStartupAsync(true);
        await CheckFeaturesAsync();
    }

    /// <summary>
    /// Creates and places the window only once. Later Show calls therefore keep wherever the user
    /// dragged it.
    /// </summary>
    private void ShowToolbar()
    {
        if (_disposing) return;
        if (_compactWindow is null)
        {
            _compactWindow = CreateCompactWindow();
            PlaceCompactWindow(_compactWindow);
        }
        _compactWindow.Show();
    }

    /// <summary>
    /// Fixed size, borderless, transparent, topmost, kept off the taskbar and not activated when
    /// shown.
    /// </summary>
    private Window CreateCompactWindow()
    {
        var window = new Window
        {
            Title = "Skærmoplæser",
            Width = CompactWindowWidth,
            Height = CompactWindowHeight,
            MinWidth = CompactWindowWidth,
            MinHeight = CompactWindowHeight,
            MaxWidth = CompactWindowWidth,
            MaxHeight = CompactWindowHeight,
            WindowStartupLocation = WindowStartupLocation.Manual,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            ShowActivated = false,
            Topmost = true,
            Content = BuildCompactUi(),
            Icon = Icon
        };
        // SourceInitialized is the first point at which the native handle exists to pass to
        // NativeMethods.MakeNonActivating.
        window.SourceInitialized += (_, _) => NativeMethods.MakeNonActivating(new WindowInteropHelper(window).Handle);
        // Closing the toolbar closes the whole app unless shutdown is already under way. The
        // Equals check keeps a stale window from clearing a newer reference.
        window.Closed += (_, _) =>
        {
            if (Equals(_compactWindow, window)) _compactWindow = null;
            if (!_disposing) Close();
        };
        return window;
    }

    /// <summary>
    /// Lets the user drag the toolbar from any point except a button, so button clicks still work.
    /// </summary>
    private void CompactWindowDragMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState != MouseButtonState.Pressed || IsInsideButton(e.OriginalSource)) return;
        try { _compactWindow?.DragMove(); }
        catch (InvalidOperationException)
        {
            // Double-clicks and similar follow-up events can arrive after Windows
            // has already stopped dragging; that is not a real error.
        }
    }

    /// <summary>
    /// For example, a click on the TextBlock inside a command button climbs to its StackPanel, then
    /// to the Button, and returns true.
    /// </summary>
    private static bool IsInsideButton(object? source)
    {
        for (var current = source as DependencyObject; current is not null; current = GetDependencyParent(current))
        {
            if (current is ButtonBase) return true;
        }
        return false;
    }

    /// <summary>
    /// Tries the logical parent first and falls back to the visual parent.
    /// </summary>
    private static DependencyObject? GetDependencyParent(DependencyObject current)
    {
        if (current is FrameworkElement element && element.Parent is not null) return element.Parent;
        if (current is FrameworkContentElement contentElement && contentElement.Parent is not null) return contentElement.Parent;

        // Button internals are visual-only and do not expose their hosting
        // button through FrameworkElement.Parent; walking the visual tree catches them.
        try { return VisualTreeHelper.GetParent(current); }
        catch (InvalidOperationException) { return null; }
    }

    /// <summary>
    /// Centres the window horizontally in the work area, 10 px from the top. For example, a work
    /// area from 0 to 1920 with a 400-wide window gives Left = 760.
    /// </summary>
    private static void PlaceCompactWindow(Window window)
    {
        window.Left = SystemParameters.WorkArea.Left + (SystemParameters.WorkArea.Width - window.Width) / 2;
        window.Top = SystemParameters.WorkArea.Top + 10;
    }

    /// <summary>
    /// The message hook is installed before the --verify-word-fix check. In that mode HwndHook
    /// still sees messages, but no global read hotkey is registered.
    /// </summary>
    private void RegisterHotkey()
    {
        var helper = new WindowInteropHelper(this);
        _source = HwndSource.FromHwnd(helper.Handle);
        _source.AddHook(HwndHook);
        if (Environment.GetCommandLineArgs().Contains("--verify-word-fix")) return;
        // Ctrl (0x2) + Shift (0x4), virtual key 'R' (0x52).
        _hotkeyRegistered = NativeMethods.RegisterHotKey(helper.Handle, HotkeyId, 6u, 82u);
        // The Win32 error code is shown so the user can still use the read button instead.
        if (!_hotkeyRegistered)
        {
            var error = Marshal.GetLastWin32Error();
            SetStatus($"Ctrl + Shift + R kunne ikke registreres. Brug Læs område. Fejlkode: {error}.");
            return;
        }
        SetStatus("Klar. Ctrl + Shift + R kan også bruges.");
    }

    /// <summary>
    /// Experience hotkeys are checked first, so a WM_HOTKEY they claim never reaches the
    /// read-hotkey test. Any other message is left unhandled.
    /// </summary>
    private nint HwndHook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // 0x0312 is WM_HOTKEY.
        if (msg == 0x0312 && HandleExperienceHotkey(wParam.ToInt32()))
        {
            handled = true;
            return IntPtr.Zero;
        }
        if (msg == 0x0312 && wParam.ToInt32() == HotkeyId)
        {
            handled = true;
            // Fire-and-forget, so the message loop is not blocked while the capture runs.
            _ = CaptureAndReadAsync();
        }
        return IntPtr.Zero;
    }

    private Task CaptureAndReadAsync() => CaptureProImageAsync();

    /// <summary>
    /// A result is current only while no newer reading has bumped _readingGeneration. The backend
    /// path of Speak increments it on every call.
    /// </summary>
    private bool IsCurrentReading(int version) => !_disposing && version == _readingGeneration;

    /// <summary>
    /// Stale or disposed results are dropped silently. Blank text gives a hint to select a larger
    /// area. Anything else becomes the text to repeat and is spoken.
    /// </summary>
    private async Task ReadCapturedTextAsync(Func<Task<string>> recognize, int version)
    {
        var text = await recognize();
        if (!IsCurrentReading(version)) return;
        if (string.IsNullOrWhiteSpace(text))
        {
            SetStatus("Der blev ikke fundet tekst i området. Prøv at markere lidt større.");
            return;
        }
        _lastSpokenText = text;
        SetStatus($"Læser op: {Preview(text)}");
        Speak(text);
    }

    /// <summary>
    /// Shows the toolbar again only when asked to and the app is not shutting down.
    /// </summary>
    private void RestoreWindowAfterCapture(bool restore, bool restoreCompact)
    {
        if (!_disposing && restoreCompact) ShowToolbar();
    }

    /// <summary>
    /// Queries the recognizer off the UI thread and marshals the result back through the
    /// Dispatcher. An exception is treated as "no Danish recognizer", but the check still counts as
    /// done.
    /// </summary>
    private async Task CheckFeaturesAsync()
    {
        await Task.Run(() =>
        {
            try
            {
                var hasRecognizer = _ocr.HasDanishRecognizer;
                Dispatcher.Invoke(() =>
                {
                    _hasCheckedFeatures = true;
                    _hasDanishRecognizer = hasRecognizer;
                    UpdateFeatureStatusUi();
                });
            }
            catch (Exception ex)
            {
                Dispatcher.Invoke(() =>
                {
                    _hasCheckedFeatures = true;
                    _hasDanishRecognizer = false;
                    SetStatus($"Kunne ikke kontrollere danske Windows-komponenter: {ex.Message}");
                    UpdateFeatureStatusUi();
                });
            }
        });
    }

    private void UpdateFeatureStatusUi()
    {
        if (_settingsFeatureStatusText is not null) _settingsFeatureStatusText.Text = GetFeatureStatusText();
        // The install button appears only in --previous-pointer mode, after the check has finished
        // and found no Danish recognizer.
        if (_installButton is not null) _installButton.Visibility = Environment.GetCommandLineArgs().Contains("--previous-pointer") && _hasCheckedFeatures && !_hasDanishRecognizer ? Visibility.Visible : Visibility.Collapsed;
        RefreshVoiceStatus();
    }

    private string GetFeatureStatusText()
    {
        // Without that flag the text is fixed and ignores the check result.
        if (Environment.GetCommandLineArgs().Contains("--previous-pointer"))
        {
            if (!_hasCheckedFeatures) return "Peg og lyt: kontrollerer tekstgenkendelse …";
            return _hasDanishRecognizer ? "Peg og lyt: lokal tekstgenkendelse er klar." : "Peg og lyt: dansk tekstgenkendelse mangler.";
        }
        return "Peg og lyt: digital tekst · billeder læses med Læs område.";
    }

    private void InstallDanishFeatures()
    {
        try
        {
            _languageFeatures.StartElevatedInstall();
            SetStatus("Installationen er startet i et administratorkonsolvindue. Genstart appen bagefter.");
        }
        catch (Exception ex)
        {
            SetStatus($"Kunne ikke starte installationen: {ex.Message}");
        }
    }

    /// <summary>
    /// The stored failure keeps the status red until a new selection or a successful voice load
    /// clears it.
    /// </summary>
    private void HandleSpeechFailed(Exception ex)
    {
        if (_disposing) return;
        _voiceFailure = $"Stemme: oplæsningen stoppede · {ex.Message}";
        RefreshVoiceStatus();
        SetStatus("Oplæsningen kunne ikke fortsætte. Prøv igen.");
    }

    private void Speak(string text)
    {
        // Nothing is spoken while an update is installing or the app is shutting down.
        if (_installingUpdate || _disposing) return;
        if (!UseLegacyPipeline)
        {
            // Both players are stopped before the backend reading starts, and the generation is
            // bumped so older recognitions are discarded.
            _reader?.Stop();
            _speech.Stop();
            _ = ReadBackendAsync(null, text, ++_readingGeneration, _backendLifetime.Token);
            return;
        }
        // The legacy path hands the text to the speech engine with the key, voice ID and pacing
        // read at call time.
        _currentSpeechText = text;
        _speech.Speak(text, GetElevenLabsApiKey(), GetElevenLabsVoiceId(), GetElevenLabsPacingMode());
    }

    private void RepeatLastSpeech()
    {
        var text = _lastSpokenText;
        if (string.IsNullOrWhiteSpace(text))
        {
            SetStatus("Der er ingen tidligere oplæsning at gentage endnu.");
            return;
        }

        _lastSpokenText = text;
        SetStatus($"Gentager: {Preview(text)}");
        Speak(text);
    }

    private void ShowHelp()
    {
        MessageBox.Show(
            this,
            "Tryk på Læs område, eller brug Ctrl + Shift + R.\n\nMarkér teksten med musen. Appen læser den op med den valgte stemme.\n\nBrug Gentag, hvis du vil høre den samme tekst igen.",
            "Hjælp",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    /// <summary>
    /// Each tray action runs through the WPF Dispatcher. Double-click calls ShowToolbar directly.
    /// </summary>
    private void SetupTrayIcon()
    {
        _notifyIcon = new Forms.NotifyIcon
        {
            Text = "Skærmoplæser",
            Icon = LoadTrayIcon(),
            Visible = true
        };

        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Læs område", null, async (_, _) => await Dispatcher.InvokeAsync(async () => await CaptureAndReadAsync()));
        menu.Items.Add("Gentag seneste oplæsning", null, (_, _) => Dispatcher.Invoke(RepeatLastSpeech));
        menu.Items.Add("Kopiér tale", null, (_, _) => Dispatcher.Invoke(CopyDictation));
        menu.Items.Add("Stop", null, (_, _) => Dispatcher.Invoke(StopExperience));
        menu.Items.Add("Vis", null, (_, _) => Dispatcher.Invoke(ShowToolbar));
        menu.Items.Add("Indstillinger", null, (_, _) => Dispatcher.Invoke(ShowSettingsWindow));
        menu.Items.Add("Afslut", null, (_, _) => Dispatcher.Invoke(Close));
        _notifyIcon.ContextMenuStrip = menu;
        _notifyIcon.DoubleClick += (_, _) => ShowToolbar();
    }

    /// <summary>
    /// Closing happens in two passes. The first pass, with _usage set, cancels the close, shuts
    /// down for at most 10 seconds in total, since all four awaits share one token and any error is
    /// ignored, and then posts Close again. The second pass tears everything down. Update
    /// cancellation and the prompt close run on both passes.
    /// </summary>
    private async void OnClosing(object? sender, CancelEventArgs e)
    {
        _updateLifetime.Cancel();
        _updateTimer?.Stop();
        CloseUpdatePrompt();
        if (!_closeReady && _usage is not null)
        {
            e.Cancel = true;
            // A close requested while the first pass is still waiting is cancelled and otherwise
            // ignored.
            if (_closingInProgress) return;
            _closingInProgress = true;
            DisposeExperience();
            _backendLifetime.Cancel();
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            try { await _reader.ShutdownAsync(timeout.Token); await _scribeFinalization.WaitAsync(timeout.Token); await _usage.StopWorkerAsync(timeout.Token); await _usage.FlushAsync(timeout.Token, force: true); } catch { }
            _closeReady = true;
            Dispatcher.BeginInvoke(Close);
            return;
        }
        DisposeExperience();
        DisposeBackend();
        _accessNoticeWindow?.Close();
        // The field is cleared before Close, so the toolbar's Closed handler no longer finds a
        // matching window.
        if (_compactWindow is not null)
        {
            var window = _compactWindow;
            _compactWindow = null;
            window.Close();
        }
        // Unregisters with the same handle and ID that were used to register.
        if (_hotkeyRegistered) NativeMethods.UnregisterHotKey(new WindowInteropHelper(this).Handle, HotkeyId);
        if (_source is not null) _source.RemoveHook(HwndHook);
        if (_notifyIcon is not null)
        {
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
        }
        _speech.Dispose();
    }

    /// <summary>
    /// Checks run in priority order: a missing legacy key or voice ID, then a stored failure, then
    /// loading or unverified, then success. Because &amp;&amp; binds tighter than ||, fixture mode
    /// skips only the key check and a missing voice ID still counts.
    /// </summary>
    private void RefreshVoiceStatus()
    {
        Brush brush;
        string message;
        if (UseLegacyPipeline && (!_uiFixture && string.IsNullOrWhiteSpace(GetElevenLabsApiKey()) || string.IsNullOrWhiteSpace(GetElevenLabsVoiceId())))
        {
            brush = ErrorTextBrush;
            message = "Stemme: oplæsning er ikke tilgængelig. Kontakt den ansvarlige.";
        }
        else if (!string.IsNullOrWhiteSpace(_voiceFailure))
        {
            brush = ErrorTextBrush;
            message = _voiceFailure;
        }
        else if (_isLoadingElevenLabsVoices || !_voiceVerified)
        {
            brush = MutedTextBrush;
            message = "Stemme: kontrollerer forbindelsen …";
        }
        else
        {
            brush = SuccessTextBrush;
            message = _voicePlaybackVerified ? "Stemme: seneste oplæsning lykkedes" : "Stemme: forbindelse og stemmevalg er kontrolleret · Oplæsning afprøves ved brug";
        }
        // The connection-retry note is added only while the voice is unverified. It replaces the
        // compact status text only when no update reads are pending.
        if (ConnectionRetryMessage is not null && !_voiceVerified) message += $" {ConnectionRetryMessage}";
        if (ConnectionRetryMessage is not null && !_voiceVerified && _compactStatus is not null && _updateReadOperations == 0)
        {
            _compactStatus.Text = ConnectionRetryMessage;
            _compactStatus.ToolTip = message;
        }
        if (_compactStatusDot is not null)
        {
            _compactStatusDot.Fill = brush;
            _compactStatusDot.ToolTip = message;
            AutomationProperties.SetName(_compactStatusDot, message);
            AutomationProperties.SetHelpText(_compactStatusDot, "Status for oplæsning; ikke en kontrol af mikrofon eller billedaflæsning.");
        }
        if (_voiceStatusText is not null)
        {
            // On success the settings panel shows a short ready line, while the tooltip keeps the
            // full message.
            _voiceStatusText.Text = ReferenceEquals(brush, SuccessTextBrush) ? "Oplæsning: forbindelse og stemme er klar." : message;
            _voiceStatusText.ToolTip = message;
            _voiceStatusText.Foreground = brush;
        }
    }

    private static TextBlock CreateFieldLabel(string text) => new()
    {
        Text = text,
        Foreground = TextBrush,
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, 12, 0, 5)
    };

    /// <summary>
    /// In high-contrast mode the style is null so the system theme applies. Otherwise the
    /// VoicePicker style is read from a ResourceDictionary loaded anew on each call.
    /// </summary>
    private static ComboBox CreateComboBox(double minWidth) => new()
    {
        MinWidth = minWidth,
        MaxWidth = 480,
        Height = 44,
        FontSize = 14,
        MaxDropDownHeight = 280,
        IsTextSearchEnabled = true,
        Style = SystemParameters.HighContrast ? null : (Style)new ResourceDictionary
        {
            Source = new Uri("/ScreenReaderTool;component/Themes/Controls.xaml", UriKind.Relative)
        }["VoicePicker"],
        Margin = new Thickness(0, 0, 0, 4)
    };

    private static TextBox CreateTextBox(double minWidth) => new()
    {
        MinWidth = minWidth,
        MaxWidth = 480,
        Height = 34,
        FontSize = 14,
        Padding = new Thickness(8, 5, 8, 5),
        Margin = new Thickness(0, 0, 0, 4)
    };

    /// <summary>
    /// An empty glyph means the button gets no icon.
    /// </summary>
    private static Button CreateSmallButton(string text) => CreateCommandButton(text, string.Empty);

    /// <summary>
    /// Builds an optional icon and a centred label inside a rounded button.
    /// </summary>
    private static Button CreateCommandButton(string text, string iconGlyph)
    {
        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        if (!string.IsNullOrWhiteSpace(iconGlyph))
        {
            var icon = AppIcons.Create(iconGlyph, 16, TextBrush);
            icon.Margin = new Thickness(0, 0, 7, 0);
            content.Children.Add(icon);
        }

        content.Children.Add(new TextBlock
        {
            Text = text,
            Foreground = TextBrush,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });

        var button = new Button
        {
            Content = content,
            MinHeight = 36,
            MinWidth = 112,
            Padding = new Thickness(14, 7, 14, 7),
            FontWeight = FontWeights.SemiBold,
            Style = CreateRoundedButtonStyle(SurfaceBrush, TextBrush, SubtleSurfaceBrush, FieldBorderBrush, new Thickness(1), 10)
        };
        // Assistive technology gets the plain label here instead of the StackPanel content.
        AutomationProperties.SetName(button, text);
        return button;
    }
}
