/*
 * Runs the window's hands-free features: global hotkeys, pointer reading on a 120 ms timer, spoken
 * playback of read targets, dictation typed into another application's text field, and a
 * click-through overlay that outlines the text being read. Two counters, _readingGeneration and
 * _dictationGeneration, are shared by all of this; StopExperience increments both, so any playback
 * step or dictation callback queued earlier sees a stale value and drops its work.
 * InitializeExperience reads the window's native handle to register hotkeys. DisposeExperience
 * sets _disposing first, then stops everything and unregisters only the hotkeys that were recorded
 * as registered. Preview rendering, a clipboard retry loop and a failure log round out the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Mail;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Data.Sqlite;
using System.Threading;
using NAudio.Wave;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;

namespace ScreenReaderTool;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Builds a 32×32 icon-only toolbar button with its own template instead of the default chrome.
    /// The tooltip joins label and shortcut, so label "Stop" with shortcut "Ctrl + Shift + S" gives
    /// "Stop · Ctrl + Shift + S". Passing stop: true swaps the foreground to the error brush.
    /// </summary>
    private System.Windows.Controls.Button CompactIconButton(string glyph, string label, Action action, bool stop = false, string? shortcut = null)
    {
        var button = new System.Windows.Controls.Button
        {
            Content = AppIcons.Create(glyph, 18, null),
            Width = 32,
            Height = 32,
            Margin = new Thickness(0, 0, 2, 0),
            Padding = new Thickness(0),
            Background = SurfaceBrush,
            Foreground = stop ? ErrorTextBrush : TextBrush,
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(0, 0, 0, 2),
            Cursor = Cursors.Hand,
            ToolTip = shortcut == null ? label : label + " · " + shortcut
        };
        // The content is only a glyph, so the automation name is what a screen reader announces
        // for the button.
        AutomationProperties.SetName(button, label);
        ToolTipService.SetInitialShowDelay(button, 350);
        ToolTipService.SetShowDuration(button, 10000);
        button.Click += (_, _) => action();
        var template = new ControlTemplate(typeof(System.Windows.Controls.Button));
        // The name "RootBorder" is what the trigger setters below target; renaming it here without
        // renaming it there leaves the hover and focus styles with nothing to apply to.
        var border = new FrameworkElementFactory(typeof(Border), "RootBorder");
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        // Template bindings let later changes to the button's Background, BorderBrush and
        // BorderThickness (as UpdateExperienceButtons makes) reach the visible border.
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(presenter);
        template.VisualTree = border;
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BackgroundProperty, SubtleSurfaceBrush, "RootBorder"));
        template.Triggers.Add(hover);
        // By default only the bottom edge is 2 px thick; keyboard focus draws a full 2 px
        // primary-colored frame so focus is visible without a mouse.
        var focus = new Trigger { Property = UIElement.IsKeyboardFocusedProperty, Value = true };
        focus.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(2), "RootBorder"));
        focus.Setters.Add(new Setter(Border.BorderBrushProperty, PrimaryBrush, "RootBorder"));
        template.Triggers.Add(focus);
        // This setter has no target name, so the reduced opacity applies to the whole button, not
        // just the border.
        var pressed = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
        pressed.Setters.Add(new Setter(UIElement.OpacityProperty, 0.65));
        template.Triggers.Add(pressed);
        button.Template = template;
        return button;
    }

    /// <summary>
    /// Sets up playback, chooses the pointer reader, registers hotkeys, subscribes to dictation
    /// events and starts the pointer timer.
    /// </summary>
    private void InitializeExperience()
    {
        _speech.PreparePlayback();
        // The "--previous-pointer" argument selects the OCR-backed PointerReader; without it the
        // DirectPointerReader is used.
        _pointerReader = Environment.GetCommandLineArgs().Contains("--previous-pointer")
            ? new PointerReader(_ocr, false)
            : new DirectPointerReader();
        // The "--verify-word-fix" argument replaces the normal hotkey set: ids 2103 and 2104 move
        // to other keys, 2105 is added and 2101 and 2102 are not registered.
        IntPtr handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        (int Id, char Key)[] hotkeys = Environment.GetCommandLineArgs().Contains("--verify-word-fix")
            ? new[] { (2103, 'K'), (2104, 'J'), (2105, 'Q') }
            : new[] { (2101, 'L'), (2102, 'D'), (2103, 'S'), (2104, 'F') };
        foreach ((int id, char key) in hotkeys)
        {
            // Only ids that register successfully are added to _experienceHotkeys, so
            // DisposeExperience never unregisters a key this window does not hold. Each failure
            // shows the same status message.
            if (NativeMethods.RegisterHotKey(handle, id, 0x4006u, key))
            {
                _experienceHotkeys.Add(id);
            }
            else
            {
                SetStatus("En genvej er optaget. Brug knapperne i værktøjslinjen.");
            }
        }
        // The generation is captured when the event fires, then compared on the UI thread; a
        // StopExperience call in between makes the text arrive stale, and it is dropped.
        _dictation.Transcript += (text, committed) =>
        {
            int generation = _dictationGeneration;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (generation == _dictationGeneration && !_disposing)
                {
                    ReceiveDictation(text, committed);
                }
            }));
        };
        // After the same staleness check, usage is closed as failed and everything is stopped.
        // StopExperience sets its own status, so the provider's message is shown last to replace
        // it.
        _dictation.Failed += message =>
        {
            int generation = _dictationGeneration;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_disposing || generation != _dictationGeneration)
                {
                    return;
                }
                FinishScribeUsage("failed", "PROVIDER_UNAVAILABLE");
                StopExperience();
                ShowExperienceStatus(message);
            }));
        };
        // Every 120 ms PointerTick samples the pointer; the timer runs for the window's lifetime
        // until DisposeExperience stops it.
        _pointerTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
        _pointerTimer.Tick += PointerTick;
        _pointerTimer.Start();
    }

    /// <summary>
    /// Returns true when the id belongs to this feature set; 2105 counts only while the
    /// verification argument is present, otherwise it falls through to false.
    /// </summary>
    private bool HandleExperienceHotkey(int id)
    {
        if (id == 2101)
        {
            TogglePointer();
        }
        else if (id == 2102)
        {
            // The task is discarded; ToggleDictationAsync catches its own exceptions and reports
            // them through the status line.
            _ = ToggleDictationAsync();
        }
        else if (id == 2103)
        {
            StopExperience();
        }
        else if (id == 2104)
        {
            _ = FixSelectionAsync();
        }
        else if (id == 2105 && Environment.GetCommandLineArgs().Contains("--verify-word-fix"))
        {
            Close();
        }
        else
        {
            return false;
        }
        return true;
    }

    private void TogglePointer()
    {
        if (_installingUpdate || _disposing)
        {
            return;
        }
        // The new state is computed first because StopExperience below forces _pointerEnabled to
        // false.
        bool enabled = !_pointerEnabled;
        StopExperience();
        _pointerEnabled = enabled;
        // Resetting stability tracking makes the next read wait for the pointer to settle again
        // rather than reuse the old target.
        _stableSince = DateTime.UtcNow;
        _targetIdentity = "";
        _readAtStablePoint = false;
        _arrivalTarget = null;
        _pointerArrival++;
        // If the cursor position cannot be read, pointing is still switched on but no arrival read
        // is started.
        if (enabled && NativeMethods.GetCursorPos(out NativeMethods.CursorPoint point))
        {
            _stablePoint = point;
            CapturePointerArrival(point, NativeMethods.GetForegroundWindow());
        }
        UpdateExperienceButtons();
        ShowExperienceStatus(enabled
            ? "Peg og lyt er tændt. Hold musen roligt over tekst eller en knap."
            : "Peg og lyt er slukket.");
    }

    /// <summary>
    /// Starts an early read at the pointer's current position, cancelling and disposing any earlier
    /// one so only one arrival read is live.
    /// </summary>
    private void CapturePointerArrival(NativeMethods.CursorPoint point, IntPtr foreground)
    {
        _arrivalCancellation?.Cancel();
        _arrivalCancellation?.Dispose();
        _arrivalCancellation = new CancellationTokenSource();
        _arrivalTarget = _pointerReader.ReadAsync(point.X, point.Y, foreground, _arrivalCancellation.Token, 530);
        // Reading the exception marks it observed, so a failed arrival read does not surface as an
        // unobserved task exception.
        _ = _arrivalTarget.ContinueWith(task => _ = task.Exception, TaskContinuationOptions.OnlyOnFaulted);
        _pointerArrival++;
    }

    /// <summary>
    /// FocusedElement is queried on a worker thread; _focusBusy stays true while the query runs,
    /// and any failure records null.
    /// </summary>
    private async Task RefreshExternalFocusAsync()
    {
        _focusBusy = true;
        try { _lastExternalFocus = await Task.Run(() => AutomationElement.FocusedElement); }
        catch { _lastExternalFocus = null; }
        finally { _focusBusy = false; }
    }

    /// <summary>
    /// Speaks one target. The default path hands the text to the backend and streams sentence
    /// highlights; the legacy path speaks chunks directly and checks for cancellation between
    /// chunks.
    /// </summary>
    private async Task ReadTargetAsync(ReadingTarget target, int version)
    {
        if (!UseLegacyPipeline)
        {
            // Marks this version as the one now playing; the finally block clears it to -1 only if
            // no newer read has taken over.
            _pointerPlaybackGeneration = version;
            try
            {
                // A streaming callback is passed only when the target carries a sentence sequence;
                // each sentence played calls MarkPlayedSentence to move the highlight.
                await ReadBackendAsync(null, target.Text, version, _backendLifetime.Token, null, target.Sequence == null
                    ? null
                    : (limit, total, token) => target.Sequence.Stream(limit, total, sentence => MarkPlayedSentence(target.Sequence, sentence, version), token));
            }
            finally
            {
                if (_pointerPlaybackGeneration == version) _pointerPlaybackGeneration = -1;
                // The overlay is hidden only if this read is still current, so a finishing old
                // read cannot hide a newer read's highlight.
                if (version == Volatile.Read(ref _readingGeneration)) _highlight?.Hide();
            }
            return;
        }
        try
        {
            _lastSpokenText = target.Text;
            // Menu items and sentences are spoken as one chunk, paragraphs are split at natural
            // break points, and any other kind yields nothing to speak.
            IEnumerable<string> chunks = target.Kind switch
            {
                ReadingKind.MenuItem => [target.Text],
                ReadingKind.Sentence => [target.Text],
                ReadingKind.Paragraph => TextChunker.SplitIntoNaturalChunks(target.Text, TextChunker.SpeechChunkLength),
                _ => []
            };
            // One context object is shared by every chunk of this target.
            SpeechSequenceContext context = new();
            foreach (string chunk in chunks)
            {
                // Checked before each chunk, so stopping or switching pointing off ends the read
                // at the next chunk boundary.
                if (version != _readingGeneration || !_pointerEnabled) return;
                _currentSpeechText = chunk;
                ShowExperienceStatus(target.Method + " · " + chunk);
                await _speech.SpeakAsync(chunk, GetElevenLabsApiKey(), GetElevenLabsVoiceId(), GetElevenLabsPacingMode(), context);
            }
        }
        catch (System.OperationCanceledException) { }
        catch (System.Exception ex)
        {
            // Errors from a read that has already been superseded are ignored, so they cannot stop
            // the newer activity.
            if (version != Volatile.Read(ref _readingGeneration)) return;
            StopExperience();
            ShowExperienceStatus("ElevenLabs-oplæsning stoppede: " + ex.Message);
        }
    }

    /// <summary>
    /// Moves the highlight to the sentence just played, on the UI thread. It tries the sentence's
    /// single rectangle first and then its line rectangles; ShowHighlight hides the overlay if the
    /// resulting bounds are empty or under one pixel.
    /// </summary>
    private void MarkPlayedSentence(
        DirectReadingSequence sequence,
        DirectSentence sentence,
        int version)
    {
        _ = Dispatcher.BeginInvoke(() =>
        {
            if (version != Volatile.Read(ref _readingGeneration)) return;
            if (!sequence.TryGetRectangle(sentence.Text, out Rect bounds))
            {
                _ = sequence.TryGetLines(sentence.Text, out bounds);
            }
            ShowHighlight(bounds);
        });
    }

    /// <summary>
    /// Resets every activity at once and is called before starting pointing or dictation, so each
    /// start begins from a clean state. Incrementing both generations invalidates every callback
    /// already queued.
    /// </summary>
    private void StopExperience()
    {
        _reader?.Stop();
        FinishScribeUsage("cancelled", null);
        _proCancellation?.Cancel();
        _pointerEnabled = false;
        _readingGeneration++;
        _dictationGeneration++;
        _arrivalTarget = null;
        _pointerArrival++;
        _arrivalCancellation?.Cancel();
        _arrivalCancellation?.Dispose();
        _arrivalCancellation = null;
        _speech.Stop();
        _dictation.Abort();
        _highlight?.Hide();
        UpdateExperienceButtons();
        ShowExperienceStatus("Stoppet · Vælg Peg og lyt, Tal og skriv eller Læs område.");
    }

    /// <summary>
    /// Toggles dictation: a running session is finished, otherwise a new one starts for the last
    /// external text field. _dictationBusy blocks re-entry while either path is awaiting.
    /// </summary>
    private async Task ToggleDictationAsync()
    {
        if (_dictationBusy || _installingUpdate || _disposing || _activationBusy)
        {
            return;
        }
        _dictationBusy = true;
        try
        {
            if (_dictation.IsRunning)
            {
                ShowExperienceStatus("Afslutter indtaling …");
                await _dictation.FinishAsync();
                // Usage is recorded as completed only when the final transcript was confirmed;
                // otherwise it is recorded as failed with a provider error code.
                FinishScribeUsage(_dictation.LastFinishConfirmed ? "completed" : "failed",
                    _dictation.LastFinishConfirmed ? null : "PROVIDER_UNAVAILABLE");
                ShowExperienceStatus(_dictation.LastFinishConfirmed
                    ? "Indtaling afsluttet."
                    : "Den sidste indtaling blev ikke bekræftet. Kontrollér teksten.");
                return;
            }
            // Stopping first also increments _dictationGeneration, so transcript callbacks from
            // any earlier session are ignored.
            StopExperience();
            _dictationWindow = _lastExternalWindow;
            _dictationFocus = _lastExternalFocus;
            if (_dictationWindow == IntPtr.Zero || _dictationFocus == null)
            {
                throw new InvalidOperationException("Klik først i det tekstfelt, du vil skrive i. Brug derefter Ctrl + Shift + D.");
            }
            // Checks writability on a worker thread. Password and disabled fields fail. A value
            // pattern decides by its read-only flag. A text pattern counts only if its read-only
            // attribute is a bool false, so mixed or unsupported values fail. Otherwise only Edit
            // controls pass.
            bool writable = await Task.Run(() =>
            {
                if (_dictationFocus.Current.IsPassword || !_dictationFocus.Current.IsEnabled) return false;
                if (_dictationFocus.TryGetCurrentPattern(ValuePattern.Pattern, out object? value)) return !((ValuePattern)value).Current.IsReadOnly;
                if (_dictationFocus.TryGetCurrentPattern(TextPattern.Pattern, out object? text))
                {
                    object readOnly = ((TextPattern)text).DocumentRange.GetAttributeValue(TextPattern.IsReadOnlyAttribute);
                    return readOnly is bool isReadOnly && !isReadOnly;
                }
                return _dictationFocus.Current.ControlType == ControlType.Edit;
            });
            if (!writable) throw new InvalidOperationException("Vælg et skrivbart tekstfelt først, fx i Word eller Notesblok.");
            // The target window is brought to the front and given 180 ms to get there; if it is
            // still not in front, dictation is refused so typed text cannot land elsewhere.
            if (NativeMethods.GetForegroundWindow() != _dictationWindow)
            {
                NativeMethods.SetForegroundWindow(_dictationWindow);
                await Task.Delay(180);
            }
            if (NativeMethods.GetForegroundWindow() != _dictationWindow)
            {
                throw new InvalidOperationException("Klik i tekstfeltet og brug Ctrl + Shift + D.");
            }
            _dictatedText = "";
            ShowExperienceStatus("Forbinder mikrofonen til ElevenLabs …");
            if (UseLegacyPipeline)
            {
                await _dictation.StartAsync(GetElevenLabsApiKey());
            }
            else
            {
                await StartBackendDictationAsync();
            }
            System.Media.SystemSounds.Asterisk.Play();
            ShowExperienceStatus("Mikrofon tændt · Tal nu. Tryk igen for at afslutte.");
            return;
        }
        catch (System.OperationCanceledException)
        {
            ShowExperienceStatus("Diktering stoppet.");
            return;
        }
        catch (System.Exception ex)
        {
            _dictation.Abort();
            FinishScribeUsage("failed", null);
            // These licence codes are stored and the licence status refreshed; DEMO_EXHAUSTED
            // additionally shows the access notice.
            if (ex is NorriRiaApiException licence && licence.Code is "NO_CREDIT" or "SCHOOL_SUSPENDED" or "DEMO_EXHAUSTED")
            {
                _licenseFailureCode = licence.Code;
                RefreshLicenseStatus();
            }
            if (ex is NorriRiaApiException demo && demo.Code == "DEMO_EXHAUSTED")
            {
                ShowAccessNotice(AccessNotice.Failure(demo.Code, false));
            }
            // API errors show their user-facing message; other exceptions show their raw message.
            ShowExperienceStatus(ex is NorriRiaApiException api ? api.UserMessage : ex.Message);
            return;
        }
        finally
        {
            // This runs on every exit, including the early returns, so the busy flag is always
            // released and the buttons reflect the final microphone state.
            _dictationBusy = false;
            UpdateExperienceButtons();
        }
    }

    /// <summary>
    /// Interim text only updates the status line. Committed text is appended with one space, so
    /// "hej" then "verden" gives "hej verden", and it is typed only if the same window and focused
    /// element are still active.
    /// </summary>
    private void ReceiveDictation(string text, bool committed)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        if (!committed)
        {
            ShowExperienceStatus("Lytter · " + text);
            return;
        }
        _dictatedText = _dictatedText + (_dictatedText.Length > 0 ? " " : "") + text.Trim();
        if (UseLegacyPipeline)
        {
            _lastSpokenText = _dictatedText;
        }
        try
        {
            // If focus moved, nothing is typed; the accumulated text stays available to
            // CopyDictation.
            if (NativeMethods.GetForegroundWindow() != _dictationWindow ||
                !System.Windows.Automation.Automation.Compare(AutomationElement.FocusedElement, _dictationFocus))
            {
                ShowExperienceStatus("Tekstfeltet er skiftet. Din indtaling er klar via Kopiér tale.");
                return;
            }
            // A trailing space keeps the next committed segment from joining onto this one.
            NativeMethods.TypeText(text.Trim() + " ");
            ShowExperienceStatus("Skrevet · " + text);
        }
        catch
        {
            ShowExperienceStatus("Indtalingen er klar. Brug Kopiér tale for at indsætte den.");
        }
    }

    private void CopyDictation()
    {
        if (string.IsNullOrWhiteSpace(_dictatedText))
        {
            ShowExperienceStatus("Der er ingen indtaling at kopiere.");
            return;
        }
        try
        {
            // Another process can hold the clipboard, so this can throw; the catch reports it
            // instead.
            Clipboard.SetText(_dictatedText);
            ShowExperienceStatus("Indtaling kopieret. Indsæt med Ctrl + V.");
        }
        catch
        {
            ShowExperienceStatus("Udklipsholderen er optaget. Prøv igen.");
        }
    }

    /// <summary>
    /// Repaints every pointer and microphone button from _pointerEnabled and _dictation.IsRunning.
    /// The compact microphone button uses the brand brushes when on, while the full-size ones use
    /// the error brushes.
    /// </summary>
    private void UpdateExperienceButtons()
    {
        foreach (System.Windows.Controls.Button button in _pointerButtons)
        {
            button.Background = _pointerEnabled ? InstructionBrush : SurfaceBrush;
            button.BorderBrush = _pointerEnabled ? BrandBrush : FieldBorderBrush;
            AutomationProperties.SetHelpText(button, _pointerEnabled ? "Tændt" : "Slukket");
        }
        foreach (System.Windows.Controls.Button button in _microphoneButtons)
        {
            button.Background = _dictation.IsRunning ? ErrorSoftBrush : SurfaceBrush;
            button.BorderBrush = _dictation.IsRunning ? ErrorTextBrush : FieldBorderBrush;
            AutomationProperties.SetHelpText(button, _dictation.IsRunning ? "Mikrofon tændt" : "Mikrofon slukket");
        }
        if (_compactPointerButton != null)
        {
            _compactPointerButton.Background = _pointerEnabled ? InstructionBrush : SurfaceBrush;
            _compactPointerButton.BorderBrush = _pointerEnabled ? BrandBrush : Brushes.Transparent;
            _compactPointerButton.Foreground = _pointerEnabled ? BrandSoftTextBrush : TextBrush;
        }
        if (_compactMicrophoneButton != null)
        {
            _compactMicrophoneButton.Background = _dictation.IsRunning ? InstructionBrush : SurfaceBrush;
            _compactMicrophoneButton.BorderBrush = _dictation.IsRunning ? BrandBrush : Brushes.Transparent;
            _compactMicrophoneButton.Foreground = _dictation.IsRunning ? BrandSoftTextBrush : TextBrush;
        }
    }

    /// <summary>
    /// All feature status text goes through this single call to SetStatus.
    /// </summary>
    private void ShowExperienceStatus(string message)
    {
        SetStatus(message);
    }

    private void ShowHighlight(Rect bounds) => ShowHighlight([bounds]);

    /// <summary>
    /// Draws one outlined box per line inside a borderless, topmost, non-activating window sized to
    /// the union of the lines. For example, (100,200,300,20) and (100,222,150,20) give an envelope
    /// of (100,200,300,42). Lines under 1 px wide or high are dropped, and if none remain the
    /// overlay is hidden.
    /// </summary>
    private void ShowHighlight(IReadOnlyList<Rect> lines)
    {
        var visibleLines = lines.Where(r => !r.IsEmpty && r.Width >= 1 && r.Height >= 1).ToArray();
        if (visibleLines.Length == 0)
        {
            _highlight?.Hide();
            return;
        }
        Rect envelope = visibleLines.Aggregate(Rect.Empty, (current, rect) => Rect.Union(current, rect));
        if (_highlight == null)
        {
            // The overlay is created once and reused for all later calls; it is closed only in
            // DisposeExperience.
            _highlight = new Window
            {
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ShowInTaskbar = false,
                ShowActivated = false,
                Topmost = true,
                IsHitTestVisible = false,
                ResizeMode = ResizeMode.NoResize
            };
            // Click-through needs a native handle, so it is applied when the handle is first
            // created.
            _highlight.SourceInitialized += (_, _) => NativeMethods.MakeClickThrough(new System.Windows.Interop.WindowInteropHelper(_highlight!).Handle);
        }
        // A 4 px minimum keeps the overlay from collapsing to a zero-size window.
        _highlight.Width = Math.Max(4, envelope.Width);
        _highlight.Height = Math.Max(4, envelope.Height);
        _highlight.Show();
        IntPtr handle = new System.Windows.Interop.WindowInteropHelper(_highlight!).Handle;
        // Placing the overlay before reading its DPI means GetDpiForWindow reports the value for
        // where the overlay now sits.
        NativeMethods.PlaceHighlight(handle, envelope);
        uint dpi = NativeMethods.GetDpiForWindow(handle);
        // Rectangles are divided by dpi/96 to convert them to WPF units. At 144 DPI the scale is
        // 1.5, so a 300-wide line becomes 200 units. A DPI of zero falls back to a scale of 1.
        var scale = new DpiScale(dpi > 0 ? dpi / 96.0 : 1, dpi > 0 ? dpi / 96.0 : 1);
        var canvas = new Canvas();
        foreach (Rect rect in visibleLines)
        {
            var line = new Border
            {
                Width = rect.Width / scale.DpiScaleX,
                Height = rect.Height / scale.DpiScaleY,
                BorderBrush = BrandBrush,
                BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(2),
                Background = HighlightOverlayBrush
            };
            // Each line is positioned relative to the envelope's top-left corner, because the
            // canvas origin is the overlay's corner.
            Canvas.SetLeft(line, (rect.Left - envelope.Left) / scale.DpiScaleX);
            Canvas.SetTop(line, (rect.Top - envelope.Top) / scale.DpiScaleY);
            canvas.Children.Add(line);
        }
        _highlight.Content = canvas;
        // Placement is applied again after the size and content changes made above, so the final
        // window bounds match the envelope.
        NativeMethods.PlaceHighlight(handle, envelope);
    }

    /// <summary>
    /// _disposing is set before anything else so dispatcher callbacks still queued return without
    /// acting; the timer is stopped so no further pointer ticks start reads.
    /// </summary>
    private void DisposeExperience()
    {
        _disposing = true;
        _pointerTimer?.Stop();
        StopExperience();
        _dictation.Dispose();
        nint handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        foreach (int id in _experienceHotkeys) NativeMethods.UnregisterHotKey(handle, id);
        _highlight?.Close();
    }

    /// <summary>
    /// Waits until the dispatcher is idle, renders the compact toolbar and the settings panel to
    /// PNG files in a "preview" folder beside the executable, then closes the window.
    /// </summary>
    private void SavePreview()
    {
        _ = Dispatcher.BeginInvoke(() =>
        {
            string folder = Path.Combine(AppContext.BaseDirectory, "preview");
            Directory.CreateDirectory(folder);
            SaveElementPreview(BuildCompactUi(), Path.Combine(folder, "toolbar.png"), 334, 70);
            SaveElementPreview(BuildSettingsContent(), Path.Combine(folder, "settings.png"), 474, 701);
            Close();
        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// The element is not in a visible window, so it is measured and arranged at the requested size
    /// before rendering. At 96 DPI one pixel equals one WPF unit, so a 334×70 request gives a
    /// 334×70 image.
    /// </summary>
    private static void SaveElementPreview(UIElement element, string path, int width, int height)
    {
        element.Measure(new Size(width, height));
        element.Arrange(new Rect(0, 0, width, height));
        element.UpdateLayout();
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(element);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using FileStream stream = File.Create(path);
        encoder.Save(stream);
    }

    /// <summary>
    /// Returns true when any of the three queried keys has the high bit of its asynchronous key
    /// state set.
    /// </summary>
    private static bool FixModifierPressed() =>
        (NativeMethods.GetAsyncKeyState(0x10) & 0x8000) != 0 ||
        (NativeMethods.GetAsyncKeyState(0x11) & 0x8000) != 0 ||
        (NativeMethods.GetAsyncKeyState(0x12) & 0x8000) != 0;

    /// <summary>
    /// Retries an ExternalException on attempts 0 to 3 with a 60 ms pause after each, so there are
    /// five attempts and about 240 ms of waiting before the busy-clipboard error is thrown. Any
    /// other exception propagates at once.
    /// </summary>
    private static async Task<T> RetryFixClipboardAsync<T>(Func<T> action)
    {
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                return action();
            }
            catch (ExternalException) when (attempt < 4)
            {
                await Task.Delay(60);
            }
            catch (ExternalException)
            {
                throw new InvalidOperationException("Udklipsholderen er optaget. Prøv Fix igen om et øjeblik.");
            }
        }
    }

    /// <summary>
    /// Overwrites one report file on each call with the timestamp, assembly version, stage,
    /// exception type and HResult as eight hex digits, plus the API code when present. Any error
    /// while writing the report is swallowed so logging cannot raise a second failure.
    /// </summary>
    private static void LogFixFailure(string stage, Exception ex)
    {
        try
        {
            string path = Path.Combine(AppPaths.DataDirectory, "fix-error.txt");
            string report = $"{DateTimeOffset.UtcNow:O}\nVersion={typeof(MainWindow).Assembly.GetName().Version}\nStage={stage}\nType={ex.GetType().Name}\nHResult=0x{ex.HResult:X8}\n";
            File.WriteAllText(path, report + (ex is NorriRiaApiException api ? "Code=" + api.Code + "\n" : ""));
        }
        catch
        {
        }
    }
}
