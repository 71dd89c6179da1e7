/*
 * Builds the Licens settings card and keeps its texts in step with the activation fields.
 * BuildLicenseSection creates the status, school, email and device-id controls, and
 * RefreshLicenseStatus writes all of them from the current fields. UpdateLicenseBootstrap records
 * the school name and status from a bootstrap response, tied to the device token that was current
 * then. RefreshSettingsAccessAsync reloads voices and access and then refreshes the card.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace ScreenReaderTool;

internal sealed partial class MainWindow
{
    private UIElement BuildLicenseSection()
    {
        var content = new StackPanel();
        content.Children.Add(SettingsHeading("Licens", "\uE77B"));
        _licenseStatusText = new TextBlock { FontSize = 14, Foreground = TextBrush, TextWrapping = TextWrapping.Wrap };
        // A polite live region lets screen readers announce status changes without interrupting
        // other speech.
        AutomationProperties.SetLiveSetting(_licenseStatusText, AutomationLiveSetting.Polite);
        content.Children.Add(_licenseStatusText);
        _licenseSchoolText = new TextBlock { FontSize = 13, Foreground = MutedTextBrush, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
        content.Children.Add(_licenseSchoolText);
        _licenseUsernameText = new TextBlock { FontSize = 13, Foreground = MutedTextBrush, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
        content.Children.Add(_licenseUsernameText);
        content.Children.Add(new TextBlock { Text = "Enheds-id", FontSize = 13, Foreground = MutedTextBrush, Margin = new Thickness(0, 8, 0, 3) });
        // A read-only text box, not a text block, so the device id can be selected and copied.
        _licenseDeviceIdBox = new TextBox
        {
            IsReadOnly = true,
            FontSize = 13,
            Padding = new Thickness(6, 4, 6, 4),
            Background = SubtleSurfaceBrush,
            Foreground = TextBrush,
            BorderBrush = FieldBorderBrush
        };
        AutomationProperties.SetName(_licenseDeviceIdBox, "Enheds-id");
        content.Children.Add(_licenseDeviceIdBox);
        _activationSettingsButton = CreateSmallButton("Tjek adgang");
        _activationSettingsButton.HorizontalAlignment = HorizontalAlignment.Left;
        _activationSettingsButton.Margin = new Thickness(0, 10, 0, 0);
        _activationSettingsButton.ToolTip = "Skift skolemail, eller tjek skolens adgang igen.";
        _activationSettingsButton.Click += (_, _) => ShowActivationWindow();
        content.Children.Add(_activationSettingsButton);
        RefreshLicenseStatus();
        return SettingsCard(content);
    }

    private void RefreshLicenseStatus()
    {
        // Does nothing until BuildLicenseSection has created the controls.
        if (_licenseStatusText is null || _licenseSchoolText is null || _licenseUsernameText is null || _licenseDeviceIdBox is null) return;
        // The first matching case wins: failure code, pending activation, trial domain, device
        // token, demo mode, a missing or non-school email, then "checking". For example, with a
        // device token and school status "trial", the Trial text is shown even if the mode is
        // demo.
        _licenseStatusText.Text =
            _licenseFailureCode is not null ? new NorriRiaApiException(_licenseFailureCode).UserMessage
            : _activationPending ? ActivationText.Get("Pending")
            : _trialDomain is not null ? ActivationText.Get("Trial") + ": " + _trialDomain
            : _deviceToken is not null ? (_licenseSchoolStatus == "trial" ? ActivationText.Get("Trial") : "Skolelicensen er aktiv.")
            : _bootstrap?.Mode == "demo" ? "Demo · begrænset oplæsning, indtil skolen har oprettet NorriRia."
            : _activationRequired || !NorriRiaIdentity.IsSchoolEmail(_activationUsername) ? ActivationText.Get("EnterEmail")
            : "Adgangen kontrolleres …";
        _licenseSchoolText.Text = _licenseSchoolName is null ? "" : ActivationText.Get("School") + ": " + _licenseSchoolName;
        _licenseSchoolText.Visibility = _licenseSchoolName is null ? Visibility.Collapsed : Visibility.Visible;
        _licenseUsernameText.Text = string.IsNullOrWhiteSpace(_activationUsername) ? "" : ActivationText.Get("Email") + ": " + _activationUsername;
        _licenseUsernameText.Visibility = string.IsNullOrWhiteSpace(_activationUsername) ? Visibility.Collapsed : Visibility.Visible;
        _licenseDeviceIdBox.Text = _identity?.InstallId ?? "";
    }

    private void UpdateLicenseBootstrap(BootstrapResponse? response)
    {
        // A school name belongs to the device credential it was reported for.
        if (_licenseCredential != _deviceToken)
        {
            _licenseCredential = _deviceToken;
            _licenseSchoolName = null;
            _licenseSchoolStatus = null;
        }
        // A blank name is ignored, so the previous name stays.
        if (response?.SchoolName is { } school && !string.IsNullOrWhiteSpace(school)) _licenseSchoolName = SafeSchoolName(school);
        if (response?.SchoolStatus is not null) _licenseSchoolStatus = response.SchoolStatus;
        RefreshLicenseStatus();
    }

    // Opening Settings fetches the current voices and access once.
    private async Task RefreshSettingsAccessAsync()
    {
        // The busy flag drops a second refresh while one is running.
        if (_licenseRefreshBusy || _disposing) return;
        _licenseRefreshBusy = true;
        try
        {
            await LoadElevenLabsVoicesAtStartupAsync(false);
        }
        finally
        {
            _licenseRefreshBusy = false;
            // Runs in finally, so the card is refreshed even if loading fails.
            RefreshLicenseStatus();
        }
    }

    private static string? SafeSchoolName(string name)
    {
        // Control characters are removed and the result is trimmed. Empty becomes null, and
        // anything longer is cut to 120 characters. For example, "  Skole\n" becomes "Skole".
        var visible = new string(name.Where(character => !char.IsControl(character)).ToArray()).Trim();
        return visible.Length == 0 ? null : visible.Length <= 120 ? visible : visible[..120];
    }
}
