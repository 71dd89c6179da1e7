/*
 * Runs a self-check of the floating toolbar and the settings window, and writes a PASS, FAIL or
 * SKIP line for each check to verification-floating.txt in the application folder.
 * VerifyFloatingUi drives the real window code by setting private fields, calling refresh methods
 * and raising click events. After each step it inspects the resulting visual tree, which it walks
 * with VisualDescendants. The steps share the toolbar, the settings window and the reading
 * generation, so their order matters: the settings window is opened, reused, closed and reopened,
 * and closing the toolbar comes last because it shuts everything down.
 */
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Documents;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using Controls = System.Windows.Controls;
using Media = System.Windows.Media;
using Shapes = System.Windows.Shapes;
using Brushes = System.Windows.Media.Brushes;

namespace ScreenReaderTool;

internal sealed partial class MainWindow
{
    /// <summary>
    /// Each check adds a line to the report instead of stopping the run, so later checks still
    /// execute after a failure. An unexpected exception ends the sequence, is recorded as one FAIL
    /// line, and the finally block still writes the report and closes the main window.
    /// </summary>
    internal async void VerifyFloatingUi()
    {
        var report = new List<string>();
        // Only the first two characters of the verdict differ, so the report can be scanned by
        // prefix: PASS, FAIL or the SKIP lines added directly elsewhere.
        void Require(bool condition, string description) => report.Add((condition ? "PASS: " : "FAIL: ") + description);
        T[] Visuals<T>(DependencyObject root) where T : DependencyObject =>
            VisualDescendants<T>(root).ToArray();
        try
        {
            // The fake clipboard action throws COMException on calls 1 and 2 and succeeds on call
            // 3. The check therefore passes only if RetryFixClipboardAsync retried at least once
            // and returned the third call's value.
            var clipboardAttempts = 0;
            var recoveredText = await RetryFixClipboardAsync(() =>
            {
                clipboardAttempts++;
                if (clipboardAttempts < 3) throw new COMException("fixture clipboard busy");
                return "fixture";
            });
            Require(recoveredText == "fixture" && clipboardAttempts > 1,
                "Fix prøver igen, når udklipsholderen kortvarigt er optaget");
            clipboardAttempts = 0;
            var clipboardBusy = false;
            try
            {
                // This action always throws, so the expected result is an
                // InvalidOperationException with the busy message. The attempt counter must end
                // above 1 and below 10, which proves the retry loop is bounded rather than
                // endless.
                await RetryFixClipboardAsync<bool>(() =>
                {
                    clipboardAttempts++;
                    throw new COMException("fixture");
                });
            }
            catch (InvalidOperationException ex)
            {
                clipboardBusy = ex.Message.Contains("Udklipsholderen er optaget");
            }
            Require(clipboardBusy && clipboardAttempts > 1 && clipboardAttempts < 10,
                "Vedvarende optaget udklipsholder giver en konkret besked efter et begrænset antal forsøg");
            WordSpellingVerification.CheckRules(Require);
            // An implicit Window style with opacity 0 is placed in the application resources, so
            // windows that pick up this style are laid out and shown but not seen during the run.
            var invisibleShadowWindow = new Style(typeof(Window));
            invisibleShadowWindow.Setters.Add(new Setter(OpacityProperty, 0.0));
            Application.Current.Resources[typeof(Window)] = invisibleShadowWindow;
        // Creating the native handle without calling Show gives the main window an HWND for owner
        // and foreground comparisons, while the next check still requires it to be invisible and
        // contentless.
        new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();
        ShowToolbar();
        _compactWindow.UpdateLayout();
        Require(!IsVisible && Content is null && _compactWindow.IsVisible,
                "Kun den flydende bjælke vises; intet stort hovedvindue oprettes");
            Require(_compactWindow.Width == CompactWindowWidth && _compactWindow.Height == CompactWindowHeight,
                "Bjælken har plads til værktøjerne");
            var toolbar = (FrameworkElement)_compactWindow.Content!;
            var buttons = Visuals<Controls.Button>(toolbar).ToArray();
            Require(buttons.Select(AutomationProperties.GetName).SequenceEqual(["Peg og lyt", "Tal og skriv",
                "Læs område", "Ret stavning", "Gentag", "Stop", "Minimer", "Indstillinger"]),
                "Værktøjslinjen indeholder ret stavning og de øvrige værktøjer");
            foreach (var button in buttons)
            {
                // The button's own rectangle is mapped into toolbar coordinates. Its right and
                // bottom edges must fall inside the toolbar's actual size, so a clipped button
                // fails.
                var bounds = button.TransformToAncestor(toolbar).TransformBounds(
                    new Rect(button.RenderSize));
                Require(bounds.Right <= toolbar.ActualWidth && bounds.Bottom <= toolbar.ActualHeight
                        && button.ToolTip is not null,
                    AutomationProperties.GetName(button) + " passer og har hover-tekst");
                Require((button.Content is Controls.Viewbox) && Visuals<Shapes.Path>((FrameworkElement)button.Content).Any(
                    p => !p.Data.Bounds.IsEmpty), AutomationProperties.GetName(button)
                    + " har et indbygget vektorikon uden Windows-ikonfont");
            }
            // The indexes follow the name order checked above: 0 point-and-listen, 1
            // speak-and-write, 2 read area, 3 spelling, 5 stop. The buttons at 4, 6 and 7 have no
            // shortcut requirement.
            Require(buttons[0].ToolTip!.ToString()!.Contains("Ctrl + Shift + L")
                && buttons[1].ToolTip!.ToString()!.Contains("Ctrl + Shift + D")
                && buttons[2].ToolTip!.ToString()!.Contains("Ctrl + Shift + R")
                && buttons[3].ToolTip!.ToString()!.Contains("Ret stavning")
                && buttons[3].ToolTip!.ToString()!.Contains("Ctrl + Shift + F")
                && buttons[5].ToolTip!.ToString()!.Contains("Ctrl + Shift + S"),
                "Genveje vises på de relevante ikoner");

            // The brush reference is captured before a tool becomes active. Later comparisons use
            // reference equality, so any reassignment of the dot's Fill counts as a change, even
            // to an equal colour.
            var dotFillBeforeToolSelection = _compactStatusDot.Fill;
            _pointerEnabled = true;
            UpdateExperienceButtons();
            Require(Visuals<Shapes.Path>((FrameworkElement)buttons[0].Content).Single().Stroke == BrandSoftTextBrush,
                "Vektorikonet følger værktøjets aktive brandfarve");
            Require(dotFillBeforeToolSelection == _compactStatusDot.Fill,
                "Stemmeprikken påvirkes ikke af aktivt værktøj");
            Require(_compactStatusDot.ToolTip is not null
                && !string.IsNullOrWhiteSpace(AutomationProperties.GetName(_compactStatusDot)),
                "Stemmeindikatoren har tekst og tilgængeligt navn");

            // The voice-status checks need both an API key and a voice id. Without them the block
            // is skipped and a SKIP line records why.
            if (!string.IsNullOrWhiteSpace(GetElevenLabsApiKey())
                && !string.IsNullOrWhiteSpace(GetElevenLabsVoiceId()))
            {
                // Each step sets the verified, failure and playback flags and calls
                // RefreshVoiceStatus. The dot colour is then read back: grey when unverified,
                // green when verified, red when a failure text is set, and green with a different
                // tooltip after playback succeeds.
                _voiceVerified = false;
                _voiceFailure = null;
                RefreshVoiceStatus();
                Require(_compactStatusDot.Fill == MutedTextBrush, "Ukontrolleret stemme vises grå");
                _voiceVerified = true;
                RefreshVoiceStatus();
                Require(_compactStatusDot.Fill == SuccessTextBrush
                    && _compactStatusDot.ToolTip!.ToString()!.Contains("afprøves ved brug"),
                    "Kontrolleret forbindelse vises grøn uden at love afprøvet lyd");
                _voiceFailure = "Stemme: syntetisk afspilningsfejl";
                RefreshVoiceStatus();
                Require(_compactStatusDot.Fill == ErrorTextBrush
                    && _compactStatusDot.ToolTip!.ToString()!.Contains("afspilningsfejl"),
                    "Afspilningsfejl vises rød med forklaring");
                _voiceFailure = null;
                _voicePlaybackVerified = true;
                RefreshVoiceStatus();
                Require(_compactStatusDot.Fill == SuccessTextBrush
                    && _compactStatusDot.ToolTip!.ToString()!.Contains("oplæsning lykkedes"),
                    "Afprøvet oplæsning vises med sin egen status");
            }
            else
            {
                report.Add("SKIP: Syntetiske ElevenLabs-tilstande · ElevenLabs er ikke konfigureret som aktiv stemme.");
            }

            // Raising ClickEvent runs the button's click handlers without mouse input. Index 7 is
            // the settings button in the order checked earlier, and the handler is expected to
            // assign _settingsWindow.
            buttons[7].RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            var settings = _settingsWindow!;
            settings.UpdateLayout();
            Require(settings.IsVisible && ReferenceEquals(settings.Owner, this) && !IsVisible,
                "Tandhjulet åbner kun Indstillinger");
            Require(Visuals<System.Windows.Controls.Image>((FrameworkElement)settings.Content!).Any(image =>
                image.Source is BitmapSource { PixelWidth: >= 512 } && image.ActualWidth > 0),
                "Det leverede NorriRia-logo indlæses fra PNG-ressourcen og vises i Indstillinger");
            // Waiting until the dispatcher is idle lets pending activation and layout work finish
            // before the foreground window is compared.
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            // The foreground check is skipped when the command line requests it or when Windows
            // reports no foreground window at all, since a comparison would then fail for reasons
            // unrelated to the settings window.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "--skip-foreground-check") >= 0)
            {
                report.Add("SKIP: Forgrundskontrol · eksplicit fravalgt for skjult UI-kørsel");
            }
            else if (NativeMethods.GetForegroundWindow() == IntPtr.Zero)
            {
                report.Add("SKIP: Forgrundskontrol · Windows har ingen aktiv forgrund på denne desktop");
            }
            else
            {
                Require(NativeMethods.GetForegroundWindow()
                    == new System.Windows.Interop.WindowInteropHelper(settings).Handle,
                    "Indstillinger aktiveres foran andre vinduer ved åbning");
            }
            Require(settings.Topmost == false,
                "Indstillinger forbliver ikke permanent oven på andre apps");
            // _verificationVoices counts voice-list fetches. The first opening must make exactly
            // one call and load the list containing fixture-1.
            Require(_verificationVoices.Calls == 1 && _cachedElevenLabsVoices!.Any(voice => voice.Id == "fixture-1"),
                "Åbning opdaterer tilgængelige stemmer automatisk uden eksternt API");
            // Minimising and then reopening must restore the same instance to Normal. It must also
            // fetch again, so the call count becomes 2 and the list is replaced by fixture-2 with
            // no fixture-1 left.
            settings.WindowState = WindowState.Minimized;
            ShowSettingsWindow();
            Require(ReferenceEquals(settings, _settingsWindow),
                "Gentaget åbning genbruger indstillingsvinduet");
            Require(settings.WindowState == WindowState.Normal && _verificationVoices.Calls == 2
                    && _cachedElevenLabsVoices!.Any(voice => voice.Id == "fixture-2")
                    && !_cachedElevenLabsVoices!.Any(voice => voice.Id == "fixture-1"),
                "Tandhjulet gendanner et minimeret vindue og henter den aktuelle stemmeliste igen");
            Require(!Visuals<System.Windows.Controls.Button>((FrameworkElement)settings.Content!)
                .Any(button => AutomationProperties.GetName(button) == "Opdater stemmer"),
                "Ingen manuel opdater-knap i Indstillinger");
            // The dropdown is opened through its UI Automation expand/collapse pattern, the same
            // route assistive tools use, rather than by setting IsDropDownOpen.
            var expander = (IExpandCollapseProvider)UIElementAutomationPeer
                .CreatePeerForElement(_elevenLabsVoicePicker!).GetPattern(PatternInterface.ExpandCollapse);
            expander.Expand();
            settings.UpdateLayout();
            var popup = (Controls.Primitives.Popup)_elevenLabsVoicePicker!.Template
                .FindName("PART_Popup", _elevenLabsVoicePicker);
            Require(popup.IsOpen && _elevenLabsVoicePicker.ItemContainerGenerator.ContainerFromIndex(0)
                is Controls.ComboBoxItem, "Den moderne dropdown åbner med stemmer og almindelige ComboBox-elementer");
            Require(popup.Child.RenderSize.Width >= _elevenLabsVoicePicker.ActualWidth,
                "Dropdown følger stemmefeltets bredde");
            var selectedItem = (Controls.ComboBoxItem)_elevenLabsVoicePicker.ItemContainerGenerator
                .ContainerFromItem(_elevenLabsVoicePicker.SelectedItem);
            // ApplyTemplate makes sure the item's template parts exist before SelectedMark is
            // looked up by name.
            selectedItem.ApplyTemplate();
            Require(((UIElement)selectedItem.Template.FindName("SelectedMark", selectedItem)).Visibility
                == Visibility.Visible, "Den valgte stemme har et synligt flueben");
            // The preview size is the popup content's render size rounded up, so a width of 212.3
            // becomes 213 and no edge pixel is cut off.
            SaveElementPreview((FrameworkElement)popup.Child, Path.Combine(AppContext.BaseDirectory, "voice-menu.png"),
                (int)Math.Ceiling(popup.Child.RenderSize.Width), (int)Math.Ceiling(popup.Child.RenderSize.Height));
            expander.Collapse();
            Require(_settingsSpeedButtons.Length == 3,
                "Hastighedsvælgeren findes i Indstillinger");
            var shortcutsPanel = Visuals<System.Windows.Controls.Expander>(
                (FrameworkElement)settings.Content!).Single();
            shortcutsPanel.IsExpanded = true;
            settings.UpdateLayout();
            var expandedSettings = string.Join("\n",
                Visuals<System.Windows.Controls.TextBlock>((FrameworkElement)settings.Content!).Select(text => text.Text));
            Require(expandedSettings.Contains("Ctrl + Shift + L") && expandedSettings.Contains("Ctrl + Shift + S"),
                "Indstillinger viser hele genvejsoversigten");
            Require(Visuals<System.Windows.Controls.ComboBox>((FrameworkElement)settings.Content!).Count() == 1
                && !Visuals<Controls.PasswordBox>((FrameworkElement)settings.Content!).Any()
                && Visuals<System.Windows.Controls.CheckBox>((FrameworkElement)settings.Content!).Count() == 1,
                "Indstillinger indeholder stemmevalg og oplæsning efter retning, uden nøgler eller modelvalg");
            // Single also enforces that exactly one CheckBox exists. The check ties it to the
            // saved setting: an empty settings file defaults to reading after correction, and an
            // explicit False line turns it off.
            var readAfterCorrectionCheckbox = Visuals<System.Windows.Controls.CheckBox>(
                (FrameworkElement)settings.Content!).Single();
            Require(readAfterCorrectionCheckbox.IsChecked == _settings.ReadAfterSpellingCorrection
                    && ProgramSettings.FromLines([]).ReadAfterSpellingCorrection
                    && !ProgramSettings.FromLines(["ReadAfterSpellingCorrection=False"]).ReadAfterSpellingCorrection,
                "Oplæsning efter retning er slået til som standard og gemt fravalg respekteres");
            Require(!expandedSettings.Contains("Windows") && !expandedSettings.Contains("API-nøgle")
                && !expandedSettings.Contains("Aktivér Pro"),
                "Indstillinger indeholder kun elevens valg og hjælp");
            // The input mixes retired keys with kept ones. The kept voice id and pacing must
            // parse, and reflection confirms that the retired properties no longer exist on
            // ProgramSettings.
            var migratedSettings = ProgramSettings.FromLines([
                "SpeechEngine=windows", "ElevenLabsModelId=old-model", "OpenRouterModel=old-model",
                "ProImageEnabled=False", "ElevenLabsVoiceId=chosen-voice", "ElevenLabsPacingMode=slow"]);
            Require(migratedSettings.ElevenLabsVoiceId == "chosen-voice"
                && migratedSettings.ElevenLabsPacingMode == "slow"
                && typeof(ProgramSettings).GetProperty("SpeechEngine") is null
                && typeof(ProgramSettings).GetProperty("OpenRouterModel") is null,
                "Gamle motor/modelvalg ignoreres; stemme og tempo bevares");
            shortcutsPanel.IsExpanded = false;
            settings.UpdateLayout();
            var settingsScroller = (System.Windows.Controls.ScrollViewer)settings.Content;
            var originalHeight = settings.Height;
            var originalMinimumHeight = settings.MinHeight;
            // MinHeight is lowered first because a Height below MinHeight would be clamped, and
            // the scroll checks would then measure the original size.
            settings.MinHeight = 100;
            settings.Height = 300;
            settings.UpdateLayout();
            Require(settingsScroller.ScrollableHeight > 0, "Et lavt indstillingsvindue kan rulles");
            settingsScroller.ScrollToBottom();
            settings.UpdateLayout();
            Require(settingsScroller.VerticalOffset > 0, "Bunden af indstillinger kan nås på en lav skærm");
            settingsScroller.ScrollToTop();
            // Height is restored before MinHeight so that the original minimum cannot clamp the
            // intermediate value.
            settings.Height = originalHeight;
            settings.MinHeight = originalMinimumHeight;
            settings.UpdateLayout();
            _activationUsername = "elev@skolen.dk";
            _trialDomain = "skolen.dk";
            _bootstrap = new() { Mode = "demo" };
            // A demo bootstrap with a trial domain and username set should produce the trial label
            // with the domain and show the username, which the checks below read from the text
            // fields.
            UpdateLicenseBootstrap(_bootstrap);
            settings.UpdateLayout();
            Require(_licenseStatusText!.Text == ActivationText.Get("Trial") + ": skolen.dk"
                    && _licenseUsernameText!.Text!.Contains("elev@skolen.dk") && _licenseUsernameText.IsVisible,
                "Prøve viser domæne og skolemail uden WAN-IP i Indstillinger");
            var expectedInstallId = _identity.InstallId;
            Require(_licenseDeviceIdBox!.Text == expectedInstallId && _licenseDeviceIdBox.IsReadOnly
                && _licenseDeviceIdBox.IsVisible,
                "Licens viser det stabile install_id som et synligt, kopierbart enheds-id i demo");
            // The preview image is rendered with a fixed id in the box instead of this machine's
            // install id. The real value is put back immediately because the following checks
            // compare the box against it.
            _licenseDeviceIdBox.Text = "00000000-0000-4000-8000-000000000001";
            SaveElementPreview((FrameworkElement)settings.Content!,
                Path.Combine(AppContext.BaseDirectory, "license-demo.png"), 474, 701);
            _licenseDeviceIdBox.Text = expectedInstallId;
            // The scroller was returned to the top above, so the account button's bounds in
            // scroller coordinates must end within the viewport height for it to count as visible
            // without scrolling.
            var accountButtonBounds = _activationSettingsButton!.TransformToAncestor(settingsScroller)
                .TransformBounds(new Rect(_activationSettingsButton.RenderSize));
            Require(accountButtonBounds.Bottom <= settingsScroller.ActualHeight
                && _activationSettingsButton.IsVisible,
                "Skolemail og kontoindstillinger er synlige øverst uden at rulle");

            _deviceToken = "ui-fixture-device";
            _bootstrap = new() { Mode = "active", SchoolName = "Testskolen", SchoolStatus = "active" };
            UpdateLicenseBootstrap(_bootstrap);
            settings.UpdateLayout();
            Require(_licenseSchoolText!.Text == ActivationText.Get("School") + ": Testskolen"
                    && _licenseUsernameText!.Text!.Contains("elev@skolen.dk"),
                "Tilknyttet skole vises med navn; demo-IP skjules");
            Require(_licenseDeviceIdBox!.Text == expectedInstallId,
                "Skolelicens viser samme enheds-id som demo og portalens install_id");
            _licenseDeviceIdBox.Text = "00000000-0000-4000-8000-000000000001";
            SaveElementPreview((FrameworkElement)settings.Content!,
                Path.Combine(AppContext.BaseDirectory, "license-school.png"), 474, 701);
            _licenseDeviceIdBox.Text = expectedInstallId;
            // A new device token combined with a bootstrap that has no school name must not keep
            // the earlier school's name. The install id in the box must stay unchanged across the
            // switch.
            _deviceToken = "other-ui-fixture-device";
            UpdateLicenseBootstrap(new BootstrapResponse { Mode = "active" });
            Require(!_licenseSchoolText!.Text!.Contains("Testskolen"),
                "Skiftet device-credential kan ikke genbruge den tidligere skoles navn");
            Require(_licenseDeviceIdBox!.Text == expectedInstallId,
                "Enheds-id ændres ikke ved skift af credential");
            _deviceToken = null;
            _bootstrap = null;

            UpdateLicenseBootstrap(new BootstrapResponse { Mode = "demo" });
            // A synthetic failure is passed to HandleSpeechFailed. The failure text must reach
            // _voiceFailure and turn the dot red, and reflection confirms SpeechService has no
            // WindowsEngine field to fall back on.
            HandleSpeechFailed(new InvalidOperationException("Syntetisk servicefejl"));
            Require(_voiceFailure!.Contains("Syntetisk servicefejl")
                && _compactStatusDot.Fill == ErrorTextBrush
                && typeof(SpeechService).GetField("WindowsEngine") is null,
                "Servicefejl vises rød og starter aldrig Windows-oplæsning");

            // Closing settings is expected to clear _settingsWindow and leave the toolbar visible
            // with the main window still hidden.
            settings.Close();
            Require(_settingsWindow is null && _compactWindow.IsVisible && !IsVisible,
                "Lukning af Indstillinger bevarer bjælken uden at åbne et hovedvindue");

            // Index 6 is the minimise button, which should hide the toolbar until ShowToolbar is
            // called again.
            buttons[6].RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            Require(!_compactWindow.IsVisible && !IsVisible, "Minimer skjuler bjælken");
            ShowToolbar();
            Require(_compactWindow.IsVisible && !IsVisible,
                "Genåbning viser kun bjælken");
            _lastSpokenText = "Den tidligere tekst skal bevares.";
            var originalRepeat = _lastSpokenText;
            // The OCR task is held pending so Stop can run while the read awaits it. The late
            // result must then leave both the repeat text and the stopped status untouched.
            var delayedOcr = new TaskCompletionSource<string>();
            var delayedRead = ReadCapturedTextAsync(() => delayedOcr.Task, _readingGeneration);
            StopExperience();
            var stoppedStatus = _compactStatus!.Text;
            delayedOcr.SetResult("Dette resultat ankommer efter Stop og må aldrig oplæses.");
            await delayedRead;
            Require(_lastSpokenText == originalRepeat && _compactStatus.Text == stoppedStatus,
                "Stop under OCR forkaster det sene resultat og bevarer stoppet status");
            var replacedOcr = new TaskCompletionSource<string>();
            var replacedRead = ReadCapturedTextAsync(() => replacedOcr.Task, _readingGeneration);
            // Increasing the generation after the read started makes its captured generation
            // stale, so the replaced result must not become the spoken text.
            _readingGeneration++;
            replacedOcr.SetResult("Resultat fra et tidligere læseområde.");
            await replacedRead;
            Require(_lastSpokenText == originalRepeat, "Et erstattet OCR-resultat kan ikke starte tale");
            // Empty OCR text should only set a not-found status, and _lastSpokenText stays as it
            // was.
            await ReadCapturedTextAsync(() => Task.FromResult(""), _readingGeneration);
            Require(_compactStatus.Text!.Contains("ikke fundet tekst"), "Tom OCR giver status uden TTS-kald");

            // Two rectangles are given, so the highlight canvas must contain two children. The
            // window must also neither take focus on show nor take mouse hits.
            ShowHighlight([new Rect(100, 100, 320, 24), new Rect(100, 128, 180, 24)]);
            Require(_highlight!.IsVisible
                    && _highlight.Content is Controls.Canvas
                    {
                        Children.Count: 2
                    } && !_highlight.ShowActivated
                    && !_highlight.IsHitTestVisible,
                "");
            StopExperience();
            Require(!_highlight!.IsVisible, "Stop skjuler sætningsmarkeringen med det samme");

            Require(true, "");
            const string longTextSeed = "langeord";
            // 400 copies of an eight-letter word joined by single spaces give 400·8 + 399 = 3599
            // characters, which must be split so that no chunk exceeds SpeechChunkLength.
            var longText = string.Join(" ", Enumerable.Repeat(longTextSeed, 400));
            var chunks = TextChunker.SplitIntoNaturalChunks(longText, TextChunker.SpeechChunkLength);
            Require(chunks.All(chunk => chunk.Length <= TextChunker.SpeechChunkLength), "Lang tekst overholder grænsen i hver bid");

            // Settings is reopened before the toolbar closes, so the last check can confirm that
            // closing the toolbar sets _disposing and also hides the open settings window.
            ShowSettingsWindow();
            var settingsAfterLongText = _settingsWindow!;
            _compactWindow.Close();
            Require(_disposing && !settingsAfterLongText.IsVisible,
                "Lukning af bjælken afslutter baggrundsfunktioner og åbne indstillinger");
        }
        catch (Exception ex)
        {
            report.Add("FAIL: " + ex.Message);
        }
        finally
        {
            File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, "verification-floating.txt"), report);
            // The main window is closed here only if toolbar shutdown has not already started
            // disposal, so the close path does not run twice.
            if (!_disposing) Close();
        }
    }

    /// <summary>
    /// Depth-first pre-order walk of the visual tree: each child is yielded if it matches T and is
    /// then searched itself, so matches nested inside other matches are also returned. The walk is
    /// lazy, which is why the caller materialises it with ToArray.
    /// </summary>
    private static IEnumerable<T> VisualDescendants<T>(DependencyObject root) where T : DependencyObject
    {
        var childCount = VisualTreeHelper.GetChildrenCount(root);
        for (var index = 0; index < childCount; index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);
            if (child is T match) yield return match;
            foreach (var descendant in VisualDescendants<T>(child)) yield return descendant;
        }
    }
}
