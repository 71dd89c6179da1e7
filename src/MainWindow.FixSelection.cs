/*
 * Runs three window behaviours. The first is a spelling fix: it captures the user's selected text
 * in another application (through a Word capture or UI Automation), gets a correction from the
 * backend and writes it back. The second is a timer tick that reads aloud whatever the pointer
 * rests on. The third installs a downloaded update once the user has asked and no work is running.
 * _readingGeneration is shared between them: bumping it marks in-flight reads as stale, and the
 * fix treats a changed generation as cancellation. Busy flags keep each routine from re-entering
 * while it awaits.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Text;

namespace ScreenReaderTool;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Holds everything captured for one fix, so the local selection check and the main flow
    /// compare against the same window, focus, range and text.
    /// </summary>
    private sealed class FixRun
    {
        /// <summary>
        /// Reading generation at capture time; a different value after writing means something else
        /// started reading, and the fix ends as cancelled.
        /// </summary>
        public int generation;
        public IntPtr window;
        public WordSpellingSelection? word;
        public AutomationElement? focus;
        public TextPattern? pattern;
        public TextPatternRange? selected;
        public string text = "";
        public string corrected = "";
    }

    /// <summary>
    /// Steps run in order: capture the selection, get the correction, re-verify the selection,
    /// write the result (Word replace or clipboard paste), then optionally read it aloud.
    /// failedStage names the current step, so the catch can log where it failed and pick a user
    /// message.
    /// </summary>
    private async Task FixSelectionAsync()
    {
        if (_fixBusy || _disposing || _installingUpdate || _activationBusy)
            return;
        _fixBusy = true;
        // Decremented in the outer finally, so the count stays balanced on every exit, including
        // the early throws.
        _updateReadOperations++;
        string failedStage = "markering";
        bool corrected = false;
        bool completed = false;
        string verificationFacts = "";
        try
        {
            StopExperience();
            var run = new FixRun();
            // The selection must still be the one that was corrected before anything is written over it.
            void EnsureSelectionUnchanged()
            {
                if (run.word != null)
                {
                    run.word.Validate();
                    return;
                }
                // The UIA check fails if the foreground window, the focused element, the selection
                // count, either endpoint, or the first 3001 characters differ from what was
                // captured.
                TextPatternRange[] current = run.pattern!.GetSelection();
                if (NativeMethods.GetForegroundWindow() != run.window || current.Length != 1 ||
                    !System.Windows.Automation.Automation.Compare(AutomationElement.FocusedElement, run.focus!) ||
                    current[0].CompareEndpoints(TextPatternRangeEndpoint.Start, run.selected!, TextPatternRangeEndpoint.Start) != 0 ||
                    current[0].CompareEndpoints(TextPatternRangeEndpoint.End, run.selected!, TextPatternRangeEndpoint.End) != 0 ||
                    run.selected!.GetText(3001) != run.text)
                    throw new InvalidOperationException("Markeringen blev ændret. Markér teksten igen, og prøv Ret stavning.");
            }
            run.generation = _readingGeneration;
            run.window = NativeMethods.GetForegroundWindow();
            failedStage = "markering/word";
            // Only when both verify flags are present is the Word capture skipped, which forces
            // the UIA path; otherwise a null from TryCapture also falls through to UIA.
            run.word = Array.IndexOf(Environment.GetCommandLineArgs(), "--verify-word-fix") >= 0 &&
                Array.IndexOf(Environment.GetCommandLineArgs(), "--verify-word-uia") >= 0
                ? null : WordSpellingSelection.TryCapture(run.window);
            // This inner try exists so that the captured Word selection is disposed on every exit
            // path, including the throws below.
            try
            {
            if (run.word != null)
                run.text = run.word.Text;
            else
            {
            failedStage = "markering/fokus";
            run.focus = AutomationElement.FocusedElement;
            // Rejects a missing foreground window, no focused element, password fields and
            // disabled controls before any text is read.
            if (run.window == IntPtr.Zero || run.focus == null ||
                run.focus.Current.IsPassword || !run.focus.Current.IsEnabled)
                throw new InvalidOperationException(
                    "Markér tekst i et skrivefelt, og tryk Fix.");
            AutomationElement candidate = run.focus;
            failedStage = "markering/tekstmoenster";
            object? textPatternObject = null;
            // Walks from the focused element up at most six ancestors looking for TextPattern. The
            // walk stops at a Window-type parent or at a parent in another process, so it never
            // leaves the focused control's own process.
            for (int depth = 0; candidate != null && depth < 6; depth++)
            {
                if (candidate.TryGetCurrentPattern(TextPattern.Pattern, out textPatternObject))
                    break;
                AutomationElement? parent = TreeWalker.ControlViewWalker.GetParent(candidate);
                if (parent == null || parent.Current.ControlType == ControlType.Window ||
                    parent.Current.ProcessId != run.focus.Current.ProcessId)
                    break;
                candidate = parent;
            }
            if (textPatternObject == null)
                throw new InvalidOperationException(
                    "Dette skrivefelt understøtter ikke ret stavning. Prøv i et andet skrivefelt.");
            // The element that supplied the TextPattern is also rejected if its ValuePattern
            // reports read-only.
            if (candidate!.TryGetCurrentPattern(ValuePattern.Pattern, out var valuePatternObject) &&
                ((ValuePattern)valuePatternObject!).Current.IsReadOnly)
                throw new InvalidOperationException("Tekstfeltet kan ikke redigeres.");
            run.pattern = (TextPattern)textPatternObject;
            failedStage = "markering/getselection";
            // Exactly one range is accepted; no selection and multi-range selections both fail
            // here.
            TextPatternRange[] selections = run.pattern.GetSelection();
            if (selections.Length != 1)
                throw new InvalidOperationException("Markér én tekst, og tryk Fix.");
            // The cloned range is the reference that EnsureSelectionUnchanged compares endpoints
            // against later.
            run.selected = selections[0].Clone();
            failedStage = "markering/readonly";
            if (run.selected.GetAttributeValue(TextPattern.IsReadOnlyAttribute) is bool readOnly && readOnly)
                throw new InvalidOperationException("Tekstfeltet kan ikke redigeres.");
            failedStage = "markering/gettext";
            // Reading 3001 characters, one over the limit, lets an over-long selection be caught
            // below instead of being cut silently: a 5000-character selection returns 3001 and
            // fails the length check.
            run.text = run.selected.GetText(3001);
            }
            if (string.IsNullOrWhiteSpace(run.text))
                throw new InvalidOperationException("Markér den tekst, du vil rette.");
            if (run.text.Length > 3000)
                throw new InvalidOperationException("Markér højst 3.000 tegn ad gangen.");
            // The line-break counts come from Split length minus one: "a\r\nb" gives InputCR=1 and
            // InputLF=1. These facts are written out only in verify mode.
            verificationFacts = $"Path={(run.word != null ? "Word" : "UIA")}\n" +
                $"InputChars={run.text.Length}\n" +
                $"InputCR={run.text.Split('\r').Length - 1}\nInputLF={run.text.Split('\n').Length - 1}\n";
            if (UseLegacyPipeline)
                throw new InvalidOperationException("Fix kræver NorriRia-forbindelsen.");
            failedStage = "forbindelse";
            // If the bootstrap is still missing after EnsureBackend, voices are loaded once; a
            // second null means the fix gives up.
            EnsureBackend();
            if (_bootstrap == null)
                await LoadBackendVoicesAsync();
            if (_bootstrap == null)
                throw new InvalidOperationException("NorriRia-forbindelsen er ikke klar.");
            ShowExperienceStatus("Fixer stavning …");
            failedStage = "rettelse";
            // Cancelling _backendLifetime surfaces here as OperationCanceledException, which takes
            // the cancelled branch.
            run.corrected = await _reader.FixAsync(_identity.InstallId, _deviceToken, _bootstrap,
                GetElevenLabsVoiceId(), GetElevenLabsPacingMode(), run.text, _backendLifetime.Token);
            verificationFacts += $"OutputChars={run.corrected.Length}\n" +
                $"OutputCR={run.corrected.Split('\r').Length - 1}\n" +
                $"OutputLF={run.corrected.Split('\n').Length - 1}\n";
            // With both flags set, the fix waits 15 seconds before the selection check, leaving
            // time for the selection to change before it is verified again.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "--verify-word-fix") >= 0 &&
                Array.IndexOf(Environment.GetCommandLineArgs(), "--verify-word-delay") >= 0)
                await Task.Delay(15000, _backendLifetime.Token);
            failedStage = "kontrol af markering";
            // The selection is checked again after the backend await, because writing into a
            // selection that moved would overwrite the wrong text.
            EnsureSelectionUnchanged();
            // If the correction equals the input, nothing is written, but the flow still reaches
            // the status message and the optional read-aloud.
            if (run.corrected != run.text && run.word != null)
            {
                failedStage = "indsættelse/word";
                run.word.Replace(run.corrected);
                corrected = true;
            }
            else if (run.corrected != run.text)
            {
                failedStage = "udklipsholder";
                var oldClipboard = await RetryFixClipboardAsync(() =>
                {
                    // GetDataObject is a live view of the clipboard: copy its data before the corrected text replaces it.
                    var live = Clipboard.GetDataObject();
                    var copy = new DataObject();
                    // Formats that throw ExternalException are skipped, so one unreadable format
                    // does not lose the others.
                    foreach (string format in live.GetFormats(false))
                    {
                        try
                        {
                            if (live.GetData(format, false) is { } data) copy.SetData(format, data, false);
                        }
                        catch (System.Runtime.InteropServices.ExternalException) { }
                    }
                    return copy;
                });
                await RetryFixClipboardAsync(() =>
                {
                    Clipboard.SetText(run.corrected);
                    return true;
                });
                // The sequence number is taken right after our own write, so any later clipboard
                // write by another program changes it.
                int clipboardSequence = NativeMethods.GetClipboardSequenceNumber();
                try
                {
                    failedStage = "indsættelse";
                    var deadline = DateTime.UtcNow.AddSeconds(2);
                    // Polls every 30 ms for up to 2 seconds until FixModifierPressed is false,
                    // checking the selection each round; the paste is sent only after that.
                    while (FixModifierPressed())
                    {
                        if (DateTime.UtcNow >= deadline)
                            throw new InvalidOperationException(
                                "Slip genvejstasterne, og prøv Fix igen.");
                        await Task.Delay(30);
                        EnsureSelectionUnchanged();
                    }
                    EnsureSelectionUnchanged();
                    if (NativeMethods.GetClipboardSequenceNumber() != clipboardSequence)
                        throw new InvalidOperationException(
                            "Udklipsholderen blev ændret. Markér teksten igen, og prøv Fix.");
                    NativeMethods.Paste();
                    corrected = true;
                    // Pauses before the finally restores the old clipboard, giving the target
                    // application time to read the pasted text first.
                    await Task.Delay(250);
                }
                finally
                {
                    // The old contents are restored only if nothing else has written the clipboard
                    // since; a failed restore is logged rather than thrown, so the fix outcome is
                    // unchanged.
                    if (NativeMethods.GetClipboardSequenceNumber() == clipboardSequence)
                    {
                        try
                        {
                            await RetryFixClipboardAsync(() =>
                            {
                                Clipboard.SetDataObject(oldClipboard, true);
                                return true;
                            });
                        }
                        catch (Exception clipboardError)
                        {
                            LogFixFailure("gendannelse af udklipsholder", clipboardError);
                        }
                    }
                }
            }
            // Also set when the text needed no change, so later messages report the fix as done.
            corrected = true;
            // A pointer move increments _readingGeneration, so moving the pointer during the fix
            // ends it here as cancelled, after the text was already written.
            if (run.generation != _readingGeneration)
                throw new OperationCanceledException();
            ShowExperienceStatus("Stavningen er rettet · fortryd med Ctrl + Z.");
            failedStage = "oplæsning";
            if (_settings.ReadAfterSpellingCorrection)
            {
                // Reading aloud uses a fresh generation, so a later pointer move can stop it.
                await ReadBackendAsync(null, run.corrected, ++_readingGeneration,
                    _backendLifetime.Token);
            }
            completed = true;
            }
            finally { run.word?.Dispose(); }
        }
        catch (OperationCanceledException)
        {
            ShowExperienceStatus(corrected
                ? "Stavningen er rettet. Oplæsningen blev stoppet."
                : "Fix blev stoppet.");
        }
        catch (Exception error)
        {
            LogFixFailure(failedStage, error);
            // Backend errors show their own UserMessage and InvalidOperationException messages are
            // shown as they are; other errors get a message chosen by stage prefix. For example, a
            // COM error during "markering/gettext" gets the selection message.
            string message = error switch
            {
                NorriRiaApiException api => api.UserMessage,
                InvalidOperationException => error.Message,
                not null when failedStage.StartsWith("markering", StringComparison.Ordinal) ||
                    failedStage == "kontrol af markering" =>
                    "Markeringen kunne ikke læses i dette skrivefelt. Markér teksten igen, eller prøv et andet skrivefelt.",
                not null when failedStage.StartsWith("indsættelse", StringComparison.Ordinal) =>
                    "Teksten kunne ikke indsættes i skrivefeltet. Markér teksten igen, og prøv Fix.",
                not null when failedStage is "forbindelse" or "rettelse" =>
                    "Stavefunktionen kunne ikke få svar fra NorriRia. Prøv igen.",
                _ => "Fix kunne ikke gennemføres. Prøv igen."
            };
            // Once the text has been written, the message is prefixed so the user knows the
            // correction itself succeeded.
            ShowExperienceStatus(corrected ? $"Stavningen er rettet. {message}" : message);
        }
        finally
        {
            // In verify mode, a report of the stage, whether text was applied, whether the flow
            // completed, and the collected facts goes next to the executable; write errors are
            // ignored.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "--verify-word-fix") >= 0)
            {
                try
                {
                    File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "verification-word-fix-last.txt"),
                        $"{DateTimeOffset.UtcNow:O}\nVersion={typeof(MainWindow).Assembly.GetName().Version}\n" +
                        $"Stage={failedStage}\nApplied={corrected}\nCompleted={completed}\n" +
                        verificationFacts);
                }
                catch { }
            }
            _fixBusy = false;
            _updateReadOperations--;
        }
    }

    /// <summary>
    /// Timer handler. It records the last foreground window from another process, then handles
    /// pointer reading: moving more than 10 px resets the dwell and stops speech, and resting 650
    /// ms reads the target under the pointer once.
    /// </summary>
    private async void PointerTick(object? sender, EventArgs? e)
    {
        if (_disposing || _installingUpdate)
            return;
        IntPtr focused = NativeMethods.GetForegroundWindow();
        NativeMethods.GetWindowThreadProcessId(focused, out uint focusedProcessId);
        if (focused != IntPtr.Zero && focusedProcessId != Environment.ProcessId &&
            !_dictation.IsRunning && !_dictationBusy)
        {
            _lastExternalWindow = focused;
            // Fire-and-forget; _focusBusy keeps a second refresh from starting while one runs.
            if (!_focusBusy) _ = RefreshExternalFocusAsync();
        }
        if (!_pointerEnabled || _dictation.IsRunning || _dictationBusy)
            return;
        // Virtual key 1 is the left mouse button; while it is held, nothing is read.
        if ((NativeMethods.GetAsyncKeyState(1) & 0x8000) != 0)
            return;
        if (!NativeMethods.GetCursorPos(out var p))
            return;
        // Movement is measured per axis: going from (100,100) to (105,112) counts as a move,
        // because Y changed by 12.
        if (Math.Abs(p.X - _stablePoint.X) > 10 || Math.Abs(p.Y - _stablePoint.Y) > 10)
        {
            _stablePoint = p;
            _stableSince = DateTime.UtcNow;
            _readAtStablePoint = false;
            _targetIdentity = "";
            // Incrementing the generation makes any read still awaiting discard its result.
            _readingGeneration++;
            _reader?.Stop();
            _speech.Stop();
            _highlight?.Hide();
            CapturePointerArrival(p, focused);
            return;
        }
        if (_readAtStablePoint || _pointerBusy)
            return;
        // The pointer must rest 650 ms before a read starts.
        if ((DateTime.UtcNow - _stableSince).TotalMilliseconds < 650)
            return;
        int generation = _readingGeneration;
        int arrival = _pointerArrival;
        _pointerBusy = true;
        try
        {
            // Reuses _arrivalTarget if it is already set; otherwise a read starts at the current
            // point.
            _arrivalTarget ??= _pointerReader.ReadAsync(p.X, p.Y, focused);
            ReadingTarget? target = await _arrivalTarget;
            NativeMethods.GetCursorPos(out var now);
            // After the await, the result is dropped if a new arrival or generation began, reading
            // was switched off, or the cursor drifted more than 10 px.
            if (arrival != _pointerArrival || generation != _readingGeneration ||
                !_pointerEnabled || Math.Abs(now.X - p.X) > 10 || Math.Abs(now.Y - p.Y) > 10)
                return;
            if (target == null)
            {
                _readAtStablePoint = true;
                _highlight?.Hide();
                return;
            }
            // The same target as last time is not read again; it is only marked as read.
            if (target.Identity == _targetIdentity)
            {
                _readAtStablePoint = true;
                return;
            }
            _readAtStablePoint = true;
            _targetIdentity = target.Identity;
            int targetGeneration = ++_readingGeneration;
            _speech.Stop();
            if (target.Kind == ReadingKind.Unavailable)
            {
                _highlight?.Hide();
                ShowExperienceStatus(target.Method);
                return;
            }
            // The highlight is drawn only for targets without a Sequence.
            if (target.Sequence == null) ShowHighlight(target.Bounds);
            _ = ReadTargetAsync(target, targetGeneration);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            // Errors are shown only for the current arrival; marking it read stops the same error
            // from repeating on every tick.
            if (arrival == _pointerArrival)
            {
                _readAtStablePoint = true;
                ShowExperienceStatus("Kunne ikke læse her: " + error.Message);
            }
        }
        finally
        {
            _pointerBusy = false;
        }
    }

    /// <summary>
    /// Installs only when a pending release and a package both exist. Without a user request, it
    /// prompts after 30 seconds of idle calls once any deferral has ended. With a request, it
    /// verifies the package, launches the installer and closes the window.
    /// </summary>
    private async Task TryInstallPendingUpdateAsync()
    {
        if (_pendingUpdate == null || _updatePackage == null || _installingUpdate || _disposing)
            return;
        if (UpdateWorkBusy)
        {
            // Resetting the idle start makes the 30-second count begin again after the work ends.
            _updateIdleSince = null;
            return;
        }
        var now = DateTimeOffset.UtcNow;
        if (!_updateRequested)
        {
            if (now < _updatesDeferredUntil)
                return;
            // The first idle call sets the start: if that call happens at time t, a call at or
            // after t+30s shows the prompt.
            _updateIdleSince ??= now;
            if (now - _updateIdleSince.Value >= TimeSpan.FromSeconds(30))
                ShowUpdatePrompt();
            return;
        }
        _installingUpdate = true;
        try
        {
            UpdateRelease release = _pendingUpdate;
            string packagePath = _updatePackage;
            // The fields are copied to locals, so verification off the UI thread uses the values
            // that were current when it began.
            if (!await Task.Run(() => UpdateClient.VerifyInstaller(release, packagePath)))
            {
                // A failed package is deleted and the request cleared, and another check is
                // scheduled 15 minutes later.
                if (File.Exists(packagePath))
                    File.Delete(packagePath);
                _updatePackage = null;
                _updateRequested = false;
                _nextUpdateCheck = DateTimeOffset.UtcNow.AddMinutes(15);
                _updateCheckStatus =
                    "Opdateringsfilen bestod ikke kontrollen. NorriRia prøver automatisk igen om 15 minutter.";
                return;
            }
            // Busy is checked again because work may have started during the verification await.
            if (UpdateWorkBusy)
            {
                _updateIdleSince = null;
                return;
            }
            StopExperience();
            // The pointer timer is stopped before the installer launches; the catch restarts it if
            // launching fails.
            _pointerTimer?.Stop();
            UpdateInstallLauncher.Start(release, packagePath);
            Close();
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            // A failed start defers the update and tells the user to retry from the settings.
            DeferUpdate();
            ShowExperienceStatus(
                "Opdateringen kunne ikke startes. Prøv Opdater nu i Indstillinger senere.");
            _pointerTimer?.Start();
        }
        finally
        {
            // Cleared on every path; RefreshUpdateSection then reflects the new state.
            _installingUpdate = false;
            RefreshUpdateSection();
        }
    }
}
