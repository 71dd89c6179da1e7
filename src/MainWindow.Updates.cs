/*
 * Checks for updates, downloads them and offers them to the user. StartAutomaticUpdates starts a
 * 5-second DispatcherTimer. Each tick runs CheckForUpdatesAsync once _nextUpdateCheck has passed,
 * then TryInstallPendingUpdateAsync. A check sets _pendingUpdate and _updatePackage and schedules
 * the next check: 6 hours after success or no release, 15 minutes after a failure. The settings
 * section and the prompt read the same fields. RequestUpdateAsync marks the update as requested,
 * and DeferUpdate sets a 24-hour deferral that it also tries to save to the reminder file.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace ScreenReaderTool;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Falls back to 1.6.0 if the assembly carries no version.
    /// </summary>
    private static Version CurrentClientVersion => typeof(App).Assembly.GetName().Version ?? new Version(1, 6, 0);

    // Reading, dictation, area capture and the last usage record of a dictation must end before installing.
    private bool UpdateWorkBusy =>
        _updateReadOperations > 0 || _dictationBusy || _dictation.IsRunning || _proBusy || !_scribeFinalization.IsCompleted;

    private void StartAutomaticUpdates()
    {
        // A second call is ignored, so only one timer exists.
        if (_updateTimer is not null || _disposing) return;
        _updateReminder = new UpdateReminder(Path.Combine(AppPaths.DataDirectory, "update-reminder.txt"));
        _updatesDeferredUntil = _updateReminder.DeferredUntil;
        // The first check is due one minute after start. The saved deferral is loaded before it.
        _nextUpdateCheck = DateTimeOffset.UtcNow.AddMinutes(1);
        // Ticks every 5 seconds. An install attempt runs on each tick even when no check is due.
        _updateTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _updateTimer.Tick += async (_, _) =>
        {
            if (DateTimeOffset.UtcNow >= _nextUpdateCheck) await CheckForUpdatesAsync();
            await TryInstallPendingUpdateAsync();
        };
        _updateTimer.Start();
    }

    private async Task CheckForUpdatesAsync()
    {
        // WaitAsync(0) returns false at once if a check holds the lock. A button click during a
        // timer check is dropped rather than queued.
        if (_installingUpdate || _disposing || !await _updateCheckLock.WaitAsync(0)) return;
        _checkingUpdates = true;
        RefreshUpdateSection();
        try
        {
            // One client serves both the manifest and the package download. The 30-minute timeout
            // leaves room for the download.
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
            var release = await UpdateClient.CheckAsync(http, UpdateClient.ManifestUri(), CurrentClientVersion, _updateLifetime.Token);
            _pendingUpdate = release;
            // Cleared together with the new release, so a package from an earlier release is never
            // offered for this one.
            _updatePackage = null;
            if (release is null)
            {
                CloseUpdatePrompt();
                _updateCheckStatus = "Der er ingen ny version at installere.";
                _nextUpdateCheck = DateTimeOffset.UtcNow.AddHours(6);
                return;
            }
            // Shows the found version while its file downloads.
            RefreshUpdateSection();
            _updatePackage = await UpdateClient.DownloadAsync(http, release, Path.Combine(AppPaths.DataDirectory, "updates"), _updateLifetime.Token);
            // A null package means the file did not pass verification. The release stays pending
            // and is retried in 15 minutes.
            if (_updatePackage is null)
            {
                _nextUpdateCheck = DateTimeOffset.UtcNow.AddMinutes(15);
                _updateCheckStatus = "Opdateringsfilen bestod ikke kontrollen. NorriRia prøver automatisk igen om 15 minutter.";
                return;
            }
            _nextUpdateCheck = DateTimeOffset.UtcNow.AddHours(6);
        }
        catch (OperationCanceledException) when (_updateLifetime.IsCancellationRequested)
        {
        }
        catch
        {
            // Any other failure leaves the status text and retries in 15 minutes. Cancellation
            // during shutdown is caught above without changing anything.
            _nextUpdateCheck = DateTimeOffset.UtcNow.AddMinutes(15);
            _updateCheckStatus = "Der kunne ikke søges efter opdateringer. NorriRia prøver automatisk igen om 15 minutter.";
        }
        finally
        {
            _checkingUpdates = false;
            // Released in finally, so a failed check does not block later ones.
            _updateCheckLock.Release();
            RefreshUpdateSection();
        }
    }

    private UIElement BuildUpdateSection()
    {
        var content = new StackPanel();
        content.Children.Add(SettingsHeading("Opdateringer", "\uE895"));
        _updateVersion = new TextBlock
        {
            Text = "Aktuel version: " + CurrentClientVersion.ToString(3),
            FontSize = 14,
            Foreground = TextBrush,
            Margin = new Thickness(0, 0, 0, 4)
        };
        content.Children.Add(_updateVersion);
        _updateStatus = new TextBlock
        {
            FontSize = 13,
            Foreground = MutedTextBrush,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10)
        };
        content.Children.Add(_updateStatus);
        _updateNow = CreateCommandButton("Opdater nu", "\uE896");
        _updateNow.Click += (_, _) => _ = RequestUpdateAsync();
        var later = CreateCommandButton("Vent 24 timer", "\uE823");
        // The Tag lets RefreshUpdateSection find this button without a field.
        later.Tag = "Later";
        later.Click += (_, _) => DeferUpdate();
        _updateCheck = CreateCommandButton("Søg efter opdatering", "\uE72C");
        _updateCheck.Click += (_, _) => _ = CheckForUpdatesAsync();
        foreach (var button in new[] { _updateNow, later, _updateCheck })
        {
            button.HorizontalAlignment = HorizontalAlignment.Left;
            button.Margin = new Thickness(0, 0, 0, 8);
            content.Children.Add(button);
        }
        _updateSection = SettingsCard(content);
        RefreshUpdateSection();
        return _updateSection;
    }

    private void RefreshUpdateSection()
    {
        // Returns until the section has been built.
        if (_updateSection?.Child is not Panel content || _updateNow is null || _updateCheck is null || _updateStatus is null) return;
        var release = _pendingUpdate;
        var offered = release is null ? Visibility.Collapsed : Visibility.Visible;
        _updateNow.Visibility = offered;
        foreach (var button in content.Children.OfType<Button>())
            if (Equals(button.Tag, "Later")) button.Visibility = offered;
        // Install is enabled only when a verified package exists and no install is running.
        _updateNow.IsEnabled = _updatePackage is not null && !_installingUpdate;
        _updateCheck.IsEnabled = !_checkingUpdates && !_installingUpdate;
        var version = release is null ? "" : "Version " + release.VersionText + (release.Mandatory ? " (påkrævet)" : "");
        // Example: a release whose package is downloaded and that has been requested shows
        // "Version x installeres, når oplæsning og diktering er færdig."
        _updateStatus.Text =
            release is null ? (_checkingUpdates ? "Søger efter opdateringer …" : _updateCheckStatus)
            : _updatePackage is null ? version + " er fundet. " + (_checkingUpdates ? "Filen hentes og kontrolleres …" : _updateCheckStatus)
            : _updateRequested ? version + " installeres, når oplæsning og diktering er færdig."
            : version + " er hentet og klar til installation.";
    }

    private async Task RequestUpdateAsync()
    {
        CloseUpdatePrompt();
        _updateRequested = true;
        RefreshUpdateSection();
        await TryInstallPendingUpdateAsync();
    }

    private void DeferUpdate()
    {
        CloseUpdatePrompt();
        _updateRequested = false;
        // Clearing the idle start means idle time is measured anew after the deferral.
        _updateIdleSince = null;
        _updatesDeferredUntil = DateTimeOffset.UtcNow.AddHours(24);
        // Saving can fail with an I/O or access error. The in-memory deferral still applies.
        try
        {
            if (_updateReminder is not null) _updateReminder.DeferredUntil = _updatesDeferredUntil;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The deferral still holds until NorriRia restarts.
        }
        RefreshUpdateSection();
    }

    private void ShowUpdatePrompt()
    {
        // Only one prompt is shown at a time, and only while a release is pending.
        if (_updatePrompt is not null || _pendingUpdate is not { } release || _disposing) return;
        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock
        {
            Text = "Ny version af NorriRia",
            FontSize = 22,
            FontWeight = FontWeights.SemiBold,
            Foreground = TextBrush,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 14)
        });
        panel.Children.Add(new TextBlock
        {
            Text = $"Version {release.VersionText} er hentet og kontrolleret{(release.Mandatory ? " og er påkrævet" : "")}. " +
                "NorriRia lukker under installationen og starter igen bagefter.",
            FontSize = 15,
            Foreground = MutedTextBrush,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 22)
        });
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        panel.Children.Add(actions);
        var later = NoticeButton("Vent 24 timer");
        later.Click += (_, _) => DeferUpdate();
        actions.Children.Add(later);
        var now = NoticeButton("Opdater nu");
        now.IsDefault = true;
        now.Style = CreateRoundedButtonStyle(PrimaryBrush, PrimaryForegroundBrush, PrimaryHoverBrush, PrimaryBrush);
        now.Click += (_, _) => _ = RequestUpdateAsync();
        actions.Children.Add(now);

        var window = new Window
        {
            Title = "NorriRia · Opdatering",
            Width = 460,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Background = BackgroundBrush,
            FontFamily = FontFamily,
            Content = panel,
            Icon = Icon,
            Topmost = true,
            ShowInTaskbar = false
        };
        // Set before the Closed handler is attached, so the handler can tell whether its window is
        // still the current prompt.
        _updatePrompt = window;
        // Closing the prompt with its cross waits 24 hours too; CloseUpdatePrompt lets go of it first.
        window.Closed += (_, _) =>
        {
            if (!ReferenceEquals(_updatePrompt, window)) return;
            _updatePrompt = null;
            DeferUpdate();
        };
        window.Show();
    }

    /// <summary>
    /// DeferUpdate calls this first, so the prompt's own later button closes the window once. The
    /// Closed handler then finds the field cleared and does not defer a second time.
    /// </summary>
    private void CloseUpdatePrompt()
    {
        var prompt = _updatePrompt;
        _updatePrompt = null;
        prompt?.Close();
    }
}
