/*
 * Builds the main window's header, instruction banner and speed picker, plus the separate settings
 * window with its license, voice, speed, spelling, status, shortcut and update sections, all in
 * code rather than markup. Speed buttons exist in two sets, one in the main panel and one in the
 * settings window, and both read and write the same `_settings.ElevenLabsPacingMode`. A click in
 * either set saves the setting and restyles every button through `RefreshSpeedButtons`, so the two
 * sets stay in step. The settings window is a single instance kept in `_settingsWindow`: later
 * requests only bring it forward, and closing it clears the stored references so the next request
 * builds a new one.
 */
using System;
using System.IO;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace ScreenReaderTool;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Static, so it can only use the shared static brushes and icon helpers, not instance state;
    /// the returned border is a rounded, bordered card with a 14-unit gap above it.
    /// </summary>
    private static UIElement BuildInstructionPanel()
    {
        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        content.Children.Add(new Viewbox
        {
            Width = 22,
            Height = 22,
            Child = CreateKeyboardIcon(TextBrush),
            Margin = new Thickness(0, 0, 10, 0)
        });
        content.Children.Add(new TextBlock
        {
            Text = "Tryk Ctrl + Shift + R og markér den tekst, du vil høre.",
            FontSize = 13.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = TextBrush,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        });
        return new Border
        {
            Background = InstructionBrush,
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14, 11, 14, 11),
            Margin = new Thickness(0, 14, 0, 0),
            BorderBrush = FieldBorderBrush,
            BorderThickness = new Thickness(1),
            Child = content
        };
    }


    /// <summary>
    /// Lays out three columns: the brand block in the auto-sized first column (column 0 by
    /// default), an empty star column that takes the spare width, and the action buttons in the
    /// last auto column, which pushes them to the right edge.
    /// </summary>
    private UIElement BuildHeader()
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var brand = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The app icon is optional; when the helper returns null the brand text simply starts at
        // the left edge with no gap.
        var appIcon = CreateAppIconImage(42);
        if (appIcon is not null)
        {
            appIcon.Margin = new Thickness(0, 0, 12, 0);
            brand.Children.Add(appIcon);
        }
        var brandText = new StackPanel { Orientation = Orientation.Vertical, VerticalAlignment = VerticalAlignment.Center };
        brandText.Children.Add(new TextBlock
        {
            Text = "Skærmoplæser",
            FontSize = 24,
            FontWeight = FontWeights.SemiBold,
            Foreground = TextBrush,
            LineHeight = 28
        });
        brandText.Children.Add(new TextBlock
        {
            Text = "Tryk Ctrl + Shift + R og markér den tekst, du vil høre.",
            FontSize = 12.5,
            FontWeight = FontWeights.Normal,
            Foreground = MutedTextBrush,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(1, 0, 0, 0)
        });
        brand.Children.Add(brandText);

        grid.Children.Add(brand);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };

        // Each top button opens its window through a lambda, so the handler runs on the UI thread
        // at click time.
        var settingsButton = CreateTopIconButton(CreateSettingsIcon(TextBrush), "Indstillinger");
        settingsButton.Click += (_, _) => ShowSettingsWindow();
        actions.Children.Add(settingsButton);

        var helpButton = CreateTopIconButton(CreateHelpIcon(TextBrush), "Hjælp");
        helpButton.Margin = new Thickness(8, 0, 0, 0);
        helpButton.Click += (_, _) => ShowHelp();
        actions.Children.Add(helpButton);

        Grid.SetColumn(actions, 2);
        grid.Children.Add(actions);

        return grid;
    }

    /// <summary>
    /// The label sits in an auto column and the three buttons share the star column in equal
    /// thirds.
    /// </summary>
    private UIElement BuildSpeedPanel()
    {
        var grid = new Grid
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var label = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 18, 0)
        };
        label.Children.Add(new Viewbox
        {
            Width = 22,
            Height = 22,
            Child = CreateFluentIcon("\uEC4A", TextBrush, 22),
            Margin = new Thickness(0, 0, 8, 0)
        });
        label.Children.Add(new TextBlock
        {
            Text = "Hastighed",
            Foreground = TextBrush,
            FontWeight = FontWeights.SemiBold,
            FontSize = 13.5,
            VerticalAlignment = VerticalAlignment.Center
        });
        grid.Children.Add(label);

        var buttons = new Grid();
        buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // The side margins (0/7, 7/7, 7/0) leave 14-unit gaps between buttons while the outer
        // buttons stay flush with the panel edges. These fields are the main-panel set that
        // `RefreshSpeedButtons` restyles.
        _slowButton = CreateSpeedButton("Langsom", "slow", "\uEA79");
        _slowButton.Margin = new Thickness(0, 0, 7, 0);
        buttons.Children.Add(_slowButton);

        _normalButton = CreateSpeedButton("Normal", "normal", "\uEC49");
        _normalButton.Margin = new Thickness(7, 0, 7, 0);
        Grid.SetColumn(_normalButton, 1);
        buttons.Children.Add(_normalButton);

        _fastButton = CreateSpeedButton("Hurtig", "fast", "\uEC4A");
        _fastButton.Margin = new Thickness(7, 0, 0, 0);
        Grid.SetColumn(_fastButton, 2);
        buttons.Children.Add(_fastButton);

        Grid.SetColumn(buttons, 1);
        grid.Children.Add(buttons);

        return new Border
        {
            Background = SubtleSurfaceBrush,
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(0, 12, 0, 0),
            BorderBrush = FieldBorderBrush,
            BorderThickness = new Thickness(1),
            Child = grid
        };
    }

    /// <summary>
    /// The mode string is stored in `Tag`; `RefreshSpeedButton` later compares `Tag` with the
    /// current pacing mode to decide which button looks selected. This method makes buttons for
    /// both the main panel and the settings window.
    /// </summary>
    private Button CreateSpeedButton(string label, string mode, string iconGlyph)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        var icon = AppIcons.Create(iconGlyph, 18, null);
        icon.Margin = new Thickness(0, 0, 6, 0);
        content.Children.Add(icon);
        content.Children.Add(new TextBlock { Text = label, FontSize = 13, VerticalAlignment = VerticalAlignment.Center });
        var button = new Button
        {
            Content = content,
            Height = 36,
            FontSize = 13.5,
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Tag = mode,
            ToolTip = label,
            Style = CreateRoundedButtonStyle(
                SurfaceBrush,
                TextBrush,
                SubtleSurfaceBrush,
                FieldBorderBrush,
                new Thickness(1),
                18)
        };
        // Saving first and then refreshing every button keeps both button sets in step. For
        // example, clicking "Hurtig" in settings stores "fast", and the main panel's "Hurtig"
        // button is also restyled as selected.
        button.Click += (_, _) =>
        {
            _settings.ElevenLabsPacingMode = mode;
            _settings.Save();
            RefreshSpeedButtons();
            SetStatus($"Hastighed: {label}.");
        };
        // Gives screen readers the plain label as the button name, because the visible content is
        // a panel holding an icon and text, not a string.
        AutomationProperties.SetName(button, label);
        return button;
    }

    /// <summary>
    /// Null buttons are skipped inside `RefreshSpeedButton`, so this also works before the main
    /// panel has been built.
    /// </summary>
    private void RefreshSpeedButtons()
    {
        RefreshSpeedButton(_slowButton);
        RefreshSpeedButton(_normalButton);
        RefreshSpeedButton(_fastButton);
        foreach (var button in _settingsSpeedButtons) RefreshSpeedButton(button);
    }

    private void RefreshSpeedButton(Button? button)
    {
        if (button is null)
        {
            return;
        }

        // The match ignores case, so a stored mode of "Fast" still selects the button tagged
        // "fast". If no tag matches, every button is shown unselected.
        var isSelected = string.Equals(button.Tag as string, GetElevenLabsPacingMode(), StringComparison.OrdinalIgnoreCase);
        // Writes the selection state as item status text, because screen readers cannot perceive
        // the style change alone.
        AutomationProperties.SetItemStatus(button, isSelected ? "Valgt" : "Ikke valgt");
        // A new style is built on every refresh. Selected buttons get the brand colours
        // throughout, and unselected ones go back to the same style they were created with.
        button.Style = isSelected
            ? CreateRoundedButtonStyle(BrandBrush, BrandTextBrush, BrandBrush, BrandBrush, new Thickness(1), 6)
            : CreateRoundedButtonStyle(
                SurfaceBrush,
                TextBrush,
                SubtleSurfaceBrush,
                FieldBorderBrush,
                new Thickness(1),
                18);
        if (button.Content is TextBlock text)
        {
            text.Foreground = isSelected ? BrandTextBrush : TextBrush;
        }
    }

    /// <summary>
    /// Reuse path: if the window is already open, it is only raised and its license data refreshed;
    /// no second window is created.
    /// </summary>
    private void ShowSettingsWindow()
    {
        if (_settingsWindow is not null)
        {
            BringSettingsToFront(_settingsWindow);
            RefreshSettingsAccessAsync();
            return;
        }

        // The sizes here are replaced straight away by `FitSettingsToScreen`.
        // `BuildSettingsContent` runs inside this initializer, before `_settingsWindow` is
        // assigned.
        var window = new Window
        {
            Title = "Indstillinger",
            Owner = this,
            Width = 490,
            Height = 740,
            MinWidth = 460,
            MinHeight = 100,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Background = BackgroundBrush,
            FontFamily = new FontFamily("Segoe UI Variable, Segoe UI"),
            Content = BuildSettingsContent()
        };
        FitSettingsToScreen(window);

        // Assigned before the window is shown, so a second request arriving while this one is
        // still running takes the reuse path.
        _settingsWindow = window;
        // On close, the window reference and the text and box references that point into its
        // content are dropped. The next call then builds a fresh window instead of raising a
        // closed one.
        window.Closed += (_, _) =>
        {
            _settingsWindow = null;
            _voiceStatusText = null;
            _licenseStatusText = null;
            _licenseSchoolText = null;
            _licenseUsernameText = null;
            _licenseDeviceIdBox = null;
        };
        window.Icon = Icon;
        RefreshSpeedButtons();
        RefreshVoiceStatus();
        BringSettingsToFront(window);
        RefreshSettingsAccessAsync();
    }

    /// <summary>
    /// Chooses the monitor of `_compactWindow` when it has a handle, and otherwise the primary
    /// screen. The working area is in device pixels, so it is divided by the DPI scale to get WPF
    /// units.
    /// </summary>
    private void FitSettingsToScreen(Window window)
    {
        var handle = _compactWindow is null ? IntPtr.Zero : new System.Windows.Interop.WindowInteropHelper(_compactWindow).Handle;
        // The work area is used rather than the full screen bounds, so the result leaves out the
        // taskbar.
        var area = handle != IntPtr.Zero ? System.Windows.Forms.Screen.FromHandle(handle).WorkingArea : System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
        // Without a window handle, 96 DPI (scale 1) is assumed, and a zero DPI result also falls
        // back to scale 1.
        var dpi = handle != IntPtr.Zero ? NativeMethods.GetDpiForWindow(handle) : 96;
        var scale = dpi > 0 ? dpi / 96d : 1;
        // Caps each size at its design value. Example at 144 DPI (scale 1.5) with a 1280×720 px
        // work area: width = min(490, 853.3) = 490, height = min(740, 480) = 480, so MinHeight =
        // min(520, 480) = 480.
        window.MinWidth = Math.Min(460, area.Width / scale);
        window.Width = Math.Min(490, area.Width / scale);
        window.Height = Math.Min(740, area.Height / scale);
        window.MinHeight = Math.Min(520, window.Height);
        // Centres the window on the work area in pixels, then converts to units. Continuing the
        // example with Left 0: (1280 − 490×1.5)/2 = 272.5 px, and 272.5 / 1.5 ≈ 181.7 units.
        window.Left = (area.Left + (area.Width - window.Width * scale) / 2) / scale;
        window.Top = (area.Top + (area.Height - window.Height * scale) / 2) / scale;
    }

    /// <summary>
    /// Restores a minimised window first, because showing or activating it does not un-minimise it.
    /// </summary>
    private static void BringSettingsToFront(Window window)
    {
        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }

        // Temporarily topmost so the window appears above other applications; the native
        // foreground call and `Activate` then try to give it focus.
        window.Topmost = true;
        window.Show();
        NativeMethods.BringToForeground(new System.Windows.Interop.WindowInteropHelper(window).Handle);
        _ = window.Activate();
        window.Focus();
        // Clears topmost once the dispatcher is idle, after showing and activation have finished,
        // so the window then stacks like a normal one. This is skipped if the window was hidden in
        // the meantime.
        window.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.ApplicationIdle,
            () =>
            {
                if (window.IsVisible)
                {
                    window.Topmost = false;
                }
            });
    }

    /// <summary>
    /// Builds the sections top to bottom: title, license, voice, speed, spelling, status and
    /// install button, shortcuts, autosave note, updates. Along the way it stores references in
    /// fields that other methods update.
    /// </summary>
    private UIElement BuildSettingsContent()
    {
        var root = new StackPanel();

        var titleRow = new StackPanel { Orientation = Orientation.Horizontal };
        var settingsAppIcon = CreateAppIconImage(44);
        if (settingsAppIcon is not null)
        {
            settingsAppIcon.Margin = new Thickness(0, 2, 12, 0);
            settingsAppIcon.VerticalAlignment = VerticalAlignment.Top;
            AutomationProperties.SetName(settingsAppIcon, "NorriRia");
            titleRow.Children.Add(settingsAppIcon);
        }

        var titleStack = new StackPanel();
        titleRow.Children.Add(titleStack);
        root.Children.Add(titleRow);
        titleStack.Children.Add(new TextBlock
        {
            Text = "Indstillinger",
            FontSize = 26,
            FontWeight = FontWeights.SemiBold,
            Foreground = TextBrush,
            Margin = new Thickness(0, 0, 0, 6)
        });
        titleStack.Children.Add(new TextBlock
        {
            Text = "Din skolemail, stemme og hastighed.",
            FontSize = 15,
            Foreground = MutedTextBrush,
            Margin = new Thickness(0, 0, 0, 18)
        });

        root.Children.Add(BuildLicenseSection());

        var voiceContent = new StackPanel();
        voiceContent.Children.Add(SettingsHeading("Stemme", "\uE767"));
        AddElevenLabsSettings(voiceContent);
        root.Children.Add(SettingsCard(voiceContent));

        var speedContent = new StackPanel();
        speedContent.Children.Add(SettingsHeading("Hastighed", "\uEC4A"));
        var speedGrid = new Grid();
        for (int i = 0; i < 3; i++) speedGrid.ColumnDefinitions.Add(new ColumnDefinition());
        // Stores the second set of speed buttons in `_settingsSpeedButtons` so
        // `RefreshSpeedButtons` restyles them together with the main panel's set.
        var speedButtons = _settingsSpeedButtons = new[]
        {
            CreateSpeedButton("Langsom", "slow", "\uEA79"),
            CreateSpeedButton("Normal", "normal", "\uEC49"),
            CreateSpeedButton("Hurtig", "fast", "\uEC4A")
        };
        for (int i = 0; i < speedButtons.Length; i++)
        {
            // The first button gets no left margin and the last no right margin, leaving 8-unit
            // gaps between the three equal columns.
            speedButtons[i].Margin = new Thickness(i == 0 ? 0 : 4, 0, i == 2 ? 0 : 4, 0);
            Grid.SetColumn(speedButtons[i], i);
            speedGrid.Children.Add(speedButtons[i]);
        }
        speedContent.Children.Add(speedGrid);
        root.Children.Add(SettingsCard(speedContent));

        var spellingContent = new StackPanel();
        spellingContent.Children.Add(SettingsHeading("Ret stavning", "\uE8AC"));
        // `IsChecked` is set in the initializer, before the handlers below are attached, so
        // loading the saved value does not fire a save.
        var readAfterSpellingCheck = new CheckBox
        {
            Content = "Læs teksten op efter rettelse",
            IsChecked = _settings.ReadAfterSpellingCorrection,
            FontSize = 14,
            Foreground = TextBrush,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        // Each toggle writes the new value and saves at once, matching the autosave note shown
        // further down.
        readAfterSpellingCheck.Checked += (_, _) =>
        {
            _settings.ReadAfterSpellingCorrection = true;
            _settings.Save();
        };
        readAfterSpellingCheck.Unchecked += (_, _) =>
        {
            _settings.ReadAfterSpellingCorrection = false;
            _settings.Save();
        };
        spellingContent.Children.Add(readAfterSpellingCheck);
        root.Children.Add(SettingsCard(spellingContent));

        var voiceStatus = new StackPanel { Margin = new Thickness(2, 4, 2, 12) };
        // Kept in a field so `RefreshVoiceStatus` can update it. It starts empty and is filled by
        // the refresh calls at the end of this method.
        _voiceStatusText = new TextBlock
        {
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap
        };
        voiceStatus.Children.Add(_voiceStatusText);
        _settingsFeatureStatusText = new TextBlock
        {
            Text = GetFeatureStatusText(),
            FontSize = 13,
            Foreground = MutedTextBrush,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 0)
        };
        voiceStatus.Children.Add(_settingsFeatureStatusText);
        _installButton = CreateCommandButton("Klargør tekstgenkendelse", "\uE896");
        _installButton.Margin = new Thickness(0, 8, 0, 0);
        _installButton.HorizontalAlignment = HorizontalAlignment.Left;
        // Shown only when the command-line arguments contain exactly "--previous-pointer", the
        // features have been checked, and `_hasDanishRecognizer` is false; otherwise collapsed.
        // The argument match is exact and case-sensitive.
        _installButton.Visibility = Environment.GetCommandLineArgs().Contains("--previous-pointer") && _hasCheckedFeatures && !_hasDanishRecognizer ? Visibility.Visible : Visibility.Collapsed;
        _installButton.Click += (_, _) => InstallDanishFeatures();
        voiceStatus.Children.Add(_installButton);
        root.Children.Add(voiceStatus);

        var shortcutContent = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };

        shortcutContent.Children.Add(ShortcutRow("Peg og lyt", "Ctrl + Shift + L", "\uE962"));
        shortcutContent.Children.Add(ShortcutRow("Tal og skriv", "Ctrl + Shift + D", "\uE720"));
        shortcutContent.Children.Add(ShortcutRow("Læs område", "Ctrl + Shift + R", "\uE7A8"));
        shortcutContent.Children.Add(ShortcutRow("Ret stavning", "Ctrl + Shift + F", "\uE8AC"));
        shortcutContent.Children.Add(ShortcutRow("Stop", "Ctrl + Shift + S", "\uE71A"));
        shortcutContent.Children.Add(ShortcutRow("Annuller markering", "Esc", "\uE711"));

        // Drops the heading's bottom margin so it lines up inside the expander header. The
        // expander starts collapsed, so the shortcut list stays out of the way until opened.
        var shortcutHeader = SettingsHeading("Tastaturgenveje", "\uE765");
        shortcutHeader.Margin = new Thickness(0);
        root.Children.Add(new Expander
        {
            Header = shortcutHeader,
            Content = shortcutContent,
            Foreground = TextBrush,
            FontSize = 15,
            IsExpanded = false
        });

        root.Children.Add(new TextBlock
        {
            Text = "Dine valg gemmes automatisk.",
            FontSize = 12,
            Foreground = MutedTextBrush,
            Margin = new Thickness(2, 8, 0, 0)
        });

        root.Children.Add(BuildUpdateSection());

        // Styles the new speed buttons and fills the voice status text now that both exist;
        // `ShowSettingsWindow` calls these again after creating the window.
        RefreshSpeedButtons();
        RefreshVoiceStatus();

        // Horizontal scrolling is disabled so text wraps to the window width, and vertical
        // scrolling appears only when `FitSettingsToScreen` makes the window shorter than its
        // content.
        return new ScrollViewer
        {
            Content = root,
            Padding = new Thickness(24),
            Background = BackgroundBrush,
            FontFamily = new FontFamily("Segoe UI Variable, Segoe UI"),
            FontSize = 14,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
    }

    /// <summary>
    /// The icon is always the first child and the text the second. `ShortcutRow` relies on this
    /// order when it restyles index 1.
    /// </summary>
    private static StackPanel SettingsHeading(string text, string glyph)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 8)
        };
        var icon = CreateFluentIcon(glyph, TextBrush, 21);
        icon.Margin = new Thickness(0, 0, 10, 0);
        icon.VerticalAlignment = VerticalAlignment.Center;
        panel.Children.Add(icon);
        panel.Children.Add(new TextBlock
        {
            Text = text,
            FontSize = 17,
            FontWeight = FontWeights.SemiBold,
            Foreground = TextBrush
        });
        return panel;
    }

    /// <summary>
    /// The shared card look for settings sections, with a 12-unit bottom margin that spaces stacked
    /// cards apart.
    /// </summary>
    private static Border SettingsCard(System.Windows.UIElement content) => new Border
    {
        Child = content,
        Background = SurfaceBrush,
        BorderBrush = FieldBorderBrush,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(12),
        Padding = new Thickness(14),
        Margin = new Thickness(0, 0, 0, 12)
    };

    /// <summary>
    /// The name fills the star column and the shortcut text sits in the auto column, so shortcuts
    /// line up on the right.
    /// </summary>
    private static Grid ShortcutRow(string name, string shortcut, string glyph)
    {
        var row = new Grid { Margin = new Thickness(4, 0, 4, 10) };
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Reuses the heading layout, removes its margin, and shrinks and un-bolds the text at
        // child index 1. The casts require `SettingsHeading` to keep the TextBlock second.
        var nameText = SettingsHeading(name, glyph);
        nameText.Margin = new Thickness(0);
        ((TextBlock)nameText.Children[1]).FontSize = 14;
        ((TextBlock)nameText.Children[1]).FontWeight = FontWeights.Normal;
        row.Children.Add(nameText);

        var shortcutText = new TextBlock
        {
            Text = shortcut,
            Foreground = MutedTextBrush,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(shortcutText, 1);
        row.Children.Add(shortcutText);

        return row;
    }
}
