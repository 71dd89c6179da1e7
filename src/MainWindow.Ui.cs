/*
 * Builds parts of the window in code: icon-and-label buttons, a rounded button template, glyph
 * icons, app and tray icon loading, status text, and the detached compact toolbar. Each button
 * factory puts an icon Viewbox and a label into a panel and gets its look from
 * CreateRoundedButtonStyle, whose template triggers handle hover, keyboard focus, press and
 * disabled states. Every glyph icon goes through CreateFluentIcon. BuildCompactUi re-registers its
 * pointer and microphone buttons in the shared button collections and creates _compactStatus,
 * which SetStatus then keeps in step with the main status text. Small helpers read ElevenLabs
 * settings with fallbacks and shorten text for previews.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Versioning;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace ScreenReaderTool;

internal sealed partial class MainWindow
{
    /// <summary>
    /// Builds a 54-high stretching button with a 20x20 icon to the left of a SemiBold label. The
    /// style's corner radius of 12 is capped to 8 by CreateRoundedButtonStyle.
    /// </summary>
    private static Button CreateCompactButton(string text, UIElement icon, Brush background, Brush hover, Brush foreground)
    {
        var panel = new Grid
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        // Two auto-width columns keep the icon and the label side by side and let the grid shrink
        // to its content, so the centred pair stays centred as a unit.
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        panel.Children.Add(new Viewbox
        {
            Width = 20,
            Height = 20,
            Child = icon,
            Margin = new Thickness(0, 0, 7, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        });
        panel.Children.Add(new TextBlock
        {
            Text = text,
            FontSize = 13.5,
            FontWeight = System.Windows.FontWeights.SemiBold,
            Foreground = foreground,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        });
        // Children[1] is the TextBlock because it was added second. The Viewbox stays in column 0
        // by default, so this line is what keeps the label from drawing over the icon.
        Grid.SetColumn(panel.Children[1], 1);

        var button = new Button
        {
            Content = panel,
            Height = 54,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
            FontWeight = System.Windows.FontWeights.SemiBold,
            Style = CreateRoundedButtonStyle(background, foreground, hover, background, new Thickness(0), 12)
        };
        // The content is a panel rather than a string, so the automation name is set explicitly to
        // give screen readers the label text.
        AutomationProperties.SetName(button, text);
        return button;
    }

    /// <summary>
    /// Creates a 38x38 circular-intent icon button whose tooltip doubles as its automation name.
    /// The radius of 19 passed here is capped to 8 by the style, so it renders as a rounded square.
    /// </summary>
    private static Button CreateTopIconButton(UIElement icon, string tooltip)
    {
        var button = new Button
        {
            Content = icon,
            Width = 38,
            Height = 38,
            ToolTip = tooltip,
            Style = CreateRoundedButtonStyle(SubtleSurfaceBrush, TextBrush, SecondaryHoverBrush, FieldBorderBrush, new Thickness(1), 19)
        };
        AutomationProperties.SetName(button, tooltip);
        return button;
    }

    /// <summary>
    /// Builds the large 68-high primary button with a 30x30 icon and a 21-point label, which makes
    /// it the most prominent control. The label and the automation name must be kept the same when
    /// either is changed.
    /// </summary>
    private static Button CreatePrimaryReadButton()
    {
        var panel = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        panel.Children.Add(new Viewbox
        {
            Width = 30,
            Height = 30,
            Child = CreateReadIcon(PrimaryForegroundBrush, PrimaryForegroundBrush),
            Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        });
        panel.Children.Add(new TextBlock
        {
            Text = "Læs område",
            Foreground = PrimaryForegroundBrush,
            FontSize = 21,
            FontWeight = System.Windows.FontWeights.SemiBold,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        });

        var button = new Button
        {
            Content = panel,
            Height = 68,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
            Effect = CreateShadow(0.08, 10, 1.5),
            Style = CreateRoundedButtonStyle(PrimaryBrush, PrimaryForegroundBrush, PrimaryHoverBrush, PrimaryBrush, new Thickness(0), 14)
        };
        AutomationProperties.SetName(button, "Læs område");
        return button;
    }

    /// <summary>
    /// Works like CreateCompactButton but with caller-chosen size, font size and a light shadow.
    /// Passing double.NaN as width leaves Width unset in WPF terms and switches the button to
    /// Stretch, so it fills its container; a number such as 200 gives a fixed 200-wide button
    /// centred in the space.
    /// </summary>
    private static Button CreateActionButton(
        string label,
        UIElement icon,
        Brush background,
        Brush hover,
        Brush foreground,
        double width,
        double height,
        double fontSize)
    {
        var panel = new Grid
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        panel.Children.Add(new Viewbox
        {
            Width = 20,
            Height = 20,
            Child = icon,
            Margin = new Thickness(0, 0, 7, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        });
        panel.Children.Add(new TextBlock
        {
            Text = label,
            Foreground = foreground,
            FontSize = fontSize,
            FontWeight = System.Windows.FontWeights.SemiBold,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        });
        Grid.SetColumn(panel.Children[1], 1);

        var button = new Button
        {
            Content = panel,
            Width = width,
            Height = height,
            HorizontalAlignment = double.IsNaN(width) ? System.Windows.HorizontalAlignment.Stretch : System.Windows.HorizontalAlignment.Center,
            Effect = CreateShadow(0.06, 8, 1),
            Style = CreateRoundedButtonStyle(background, foreground, hover, background, new Thickness(0), 12)
        };
        AutomationProperties.SetName(button, label);
        return button;
    }

    /// <summary>
    /// Shorthand for the common case: a 1-pixel border and a corner radius of 8.
    /// </summary>
    private static Style CreateRoundedButtonStyle(Brush background, Brush foreground, Brush hover, Brush border) =>
        CreateRoundedButtonStyle(background, foreground, hover, border, new Thickness(1), 8);

    /// <summary>
    /// Returns a new Style whose ControlTemplate replaces the default button chrome with a single
    /// named Border around a ContentPresenter. Background, border brush and thickness come through
    /// template bindings, so setting them on a button still works until a trigger overrides them.
    /// </summary>
    private static Style CreateRoundedButtonStyle(Brush background, Brush foreground, Brush hover, Brush border, Thickness borderThickness, double radius)
    {
        var style = new Style(typeof(Button));
        style.Setters.Add(new Setter(Control.BackgroundProperty, background));
        style.Setters.Add(new Setter(Control.ForegroundProperty, foreground));
        style.Setters.Add(new Setter(Control.BorderBrushProperty, border));
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, borderThickness));
        // Padding is set on the style, but the template neither binds nor uses it, so only the
        // button's own size and the content alignment decide where the content sits.
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(10, 6, 10, 6)));
        style.Setters.Add(new Setter(CursorProperty, System.Windows.Input.Cursors.Hand));
        style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, System.Windows.HorizontalAlignment.Center));
        style.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, System.Windows.VerticalAlignment.Center));

        var rootBorder = new FrameworkElementFactory(typeof(Border));
        // The triggers below find this element by the name "RootBorder". Renaming it here without
        // renaming the trigger targets makes the template fail when it is applied.
        rootBorder.Name = "RootBorder";
        rootBorder.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        rootBorder.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        rootBorder.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        // Any radius above 8 is clamped: 12 and 19 both become 8, while 6 would stay 6.
        rootBorder.SetValue(Border.CornerRadiusProperty, new CornerRadius(Math.Min(radius, 8)));
        rootBorder.SetValue(UIElement.SnapsToDevicePixelsProperty, true);
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, new TemplateBindingExtension(Control.VerticalContentAlignmentProperty));
        // Lets an underscore in string content mark an access key, as in a default WPF button.
        presenter.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true);
        rootBorder.AppendChild(presenter);

        var template = new ControlTemplate(typeof(Button))
        {
            VisualTree = rootBorder
        };
        // Template trigger setters outrank the template bindings above, so while the mouse is over
        // the button the hover brush replaces the bound background and returns to it afterwards.
        template.Triggers.Add(new Trigger { Property = UIElement.IsMouseOverProperty, Value = true, Setters = { new Setter(Border.BackgroundProperty, hover, "RootBorder") } });
        // Keyboard focus draws a 2-pixel border in PrimaryBrush, even on buttons styled with no
        // border. This keeps focus visible for keyboard users of the compact and primary buttons.
        template.Triggers.Add(new Trigger { Property = UIElement.IsKeyboardFocusedProperty, Value = true, Setters = { new Setter(Border.BorderBrushProperty, PrimaryBrush, "RootBorder"), new Setter(Border.BorderThicknessProperty, new Thickness(2), "RootBorder") } });
        template.Triggers.Add(new Trigger { Property = System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty, Value = true, Setters = { new Setter(UIElement.OpacityProperty, 0.86, "RootBorder") } });
        // This trigger and the pressed trigger both set Opacity. When both apply, the later one
        // wins, so a disabled button shows 0.48.
        template.Triggers.Add(new Trigger { Property = IsEnabledProperty, Value = false, Setters = { new Setter(UIElement.OpacityProperty, 0.48, "RootBorder") } });
        style.Setters.Add(new Setter(Control.TemplateProperty, template));

        return style;
    }

    /// <summary>
    /// Only mainBrush colours the glyph; the result is the 32x32 box from CreateFluentIcon.
    /// </summary>
    private static UIElement CreateReadIcon(Brush mainBrush, Brush accentBrush)
    {
        return CreateFluentIcon("\uF8B3", mainBrush, 27);
    }

    private static UIElement CreateStopIcon(Brush brush)
    {
        return CreateFluentIcon("\uE71A", brush, 22);
    }

    private static UIElement CreateRepeatIcon(Brush brush)
    {
        return CreateFluentIcon("\uE72C", brush, 24);
    }

    private static UIElement CreateMiniIcon(Brush brush)
    {
        return CreateFluentIcon("\uE73F", brush, 22);
    }

    private static UIElement CreateFullScreenIcon(Brush brush)
    {
        return CreateFluentIcon("\uE740", brush, 22);
    }

    private static UIElement CreateSettingsIcon(Brush brush)
    {
        return CreateFluentIcon("\uE713", brush, 22);
    }

    private static UIElement CreateHelpIcon(Brush brush)
    {
        return CreateFluentIcon("\uE897", brush, 22);
    }

    private static UIElement CreateSpeakerIcon(Brush brush)
    {
        return CreateFluentIcon("\uE767", brush, 24);
    }

    private static UIElement CreateKeyboardIcon(Brush brush)
    {
        return CreateFluentIcon("\uE765", brush, 22);
    }

    /// <summary>
    /// Wraps an AppIcons glyph in a fixed 32x32 box so every icon has the same layout size.
    /// Callers' Viewboxes then scale that box: a 20x20 Viewbox shrinks it by 20/32 = 0.625, and the
    /// 30x30 one in the primary button by 0.9375.
    /// </summary>
    private static FrameworkElement CreateFluentIcon(string glyph, Brush brush, double size)
    {
        return new Border
        {
            Width = 32,
            Height = 32,
            Child = AppIcons.Create(glyph, size, brush),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
    }

    /// <summary>
    /// Writes the status to the main text and, once BuildCompactUi has created it, to the compact
    /// toolbar's status and tooltip. Before that, _compactStatus is null and only the main text
    /// changes.
    /// </summary>
    private void SetStatus(string text)
    {
        _statusText.Text = text;
        if (_compactStatus is not null)
        {
            _compactStatus.Text = text;
            _compactStatus.ToolTip = text;
        }
    }

    private void SetAppIcon()
    {
        try
        {
            Icon = CreateAppIconSource();
        }
        catch
        {
            // The window still works without an embedded icon.
        }
    }

    /// <summary>
    /// Returns null instead of throwing if the image cannot be created, so callers must handle a
    /// missing image.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static Image? CreateAppIconImage(double size)
    {
        try
        {
            return new Image
            {
                Source = new System.Windows.Media.Imaging.BitmapImage(
                    new Uri("pack://application:,,,/assets/icons/app.png", UriKind.Absolute)),
                Width = size,
                Height = size,
                Stretch = Stretch.Uniform
            };
        }
        catch
        {
            return null;
        }
    }

    [SupportedOSPlatform("windows")]
    private static System.Windows.Media.Imaging.BitmapFrame CreateAppIconSource()
    {
        return System.Windows.Media.Imaging.BitmapFrame.Create(
            new Uri("pack://application:,,,/assets/icons/app.ico", UriKind.Absolute));
    }

    /// <summary>
    /// Loads the tray icon from the embedded .ico and falls back to the stock application icon when
    /// the resource is missing or any step throws.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static System.Drawing.Icon LoadTrayIcon()
    {
        try
        {
            var resource = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/assets/icons/app.ico", UriKind.Absolute));
            if (resource is null)
            {
                return System.Drawing.SystemIcons.Application;
            }
            // The stream and the Icon read from it are both disposed at the end of this block, so
            // a clone is returned to give the caller an Icon that does not depend on them.
            using (resource.Stream)
            {
                using var icon = new System.Drawing.Icon(resource.Stream);
                return (System.Drawing.Icon)icon.Clone();
            }
        }
        catch
        {
            return System.Drawing.SystemIcons.Application;
        }
    }

    /// <summary>
    /// Flattens text to one line and caps it at 120 characters. For example, "a\r\nb" becomes "a
    /// b" with two spaces, text of exactly 120 characters is returned unchanged, and a
    /// 300-character text becomes its first 120 characters plus "...", 123 characters in all.
    /// </summary>
    private static string Preview(string text)
    {
        var compact = text.Replace("\r", " ").Replace("\n", " ");
        return compact.Length <= 120 ? compact : compact[..120] + "...";
    }

    /// <summary>
    /// The shadow colour comes from the DesignColors entry, which must be a SolidColorBrush or the
    /// cast throws. Direction 270 places the shadow straight below the element, offset by depth.
    /// </summary>
    private static System.Windows.Media.Effects.DropShadowEffect CreateShadow(double opacity, double blurRadius, double depth)
    {
        return new System.Windows.Media.Effects.DropShadowEffect
        {
            Color = ((SolidColorBrush)DesignColors["NorriRiaShadowBrush"]).Color,
            Opacity = opacity,
            BlurRadius = blurRadius,
            ShadowDepth = depth,
            Direction = 270
        };
    }

    private static string GetElevenLabsApiKey() => PilotElevenLabsKey.Load();

    /// <summary>
    /// A null voice id becomes an empty string, so callers never receive null.
    /// </summary>
    private string GetElevenLabsVoiceId() => _settings.ElevenLabsVoiceId ?? string.Empty;

    /// <summary>
    /// Only "slow" or "fast" in any casing pass through, and they are returned exactly as stored,
    /// so "Slow" stays "Slow". Null, empty or any other value gives "normal".
    /// </summary>
    private string GetElevenLabsPacingMode() => string.Equals(_settings.ElevenLabsPacingMode, "slow", StringComparison.OrdinalIgnoreCase)
        || string.Equals(_settings.ElevenLabsPacingMode, "fast", StringComparison.OrdinalIgnoreCase)
        ? _settings.ElevenLabsPacingMode!
        : "normal";

    // Detached toolbar UI. It intentionally uses the same handlers as the
    // main control centre: this is a second layout, not a second
    // implementation of behaviour.
    private UIElement BuildCompactUi()
    {
        // The compact pointer and microphone buttons are replaced on each build, so the previous
        // ones are taken out of the shared collections first. That leaves the collections holding
        // only the buttons currently shown.
        _pointerButtons.Remove(_compactPointerButton!);
        _microphoneButtons.Remove(_compactMicrophoneButton!);

        var root = new StackPanel();
        var controls = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Height = 32 };
        AutomationProperties.SetName(controls, "Værktøjer og kontroller");
        var dragHandle = new Border
        {
            Background = BrandBrush,
            Width = 16,
            Height = 22,
            CornerRadius = new CornerRadius(5),
            Child = AppIcons.Create("\uE784", 12, BrandTextBrush),
            Margin = new Thickness(0, 0, 2, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Cursor = System.Windows.Input.Cursors.SizeAll
        };
        // The handle is the only drag surface of the toolbar; its right-click menu below gives
        // access to settings and copying dictation.
        dragHandle.MouseLeftButtonDown += CompactWindowDragMouseDown;
        AutomationProperties.SetName(dragHandle, "Flyt værktøjslinjen");
        controls.Children.Add(dragHandle);

        var handleMenu = new ContextMenu();
        var settingsItem = new MenuItem { Header = "Indstillinger" };
        settingsItem.Click += (_, _) => ShowSettingsWindow();
        handleMenu.Items.Add(settingsItem);
        var copyItem = new MenuItem { Header = "Kopiér tale" };
        copyItem.Click += (_, _) => CopyDictation();
        handleMenu.Items.Add(copyItem);
        dragHandle.ContextMenu = handleMenu;
        dragHandle.ToolTip = "Træk for at flytte. Højreklik for indstillinger og Kopiér tale.";

        _compactPointerButton = CompactIconButton("\uE962", "Peg og lyt", () => TogglePointer(), false, "Ctrl + Shift + L");
        // Adding the new button to the shared collection lets the same state updates that drive
        // the main window's pointer buttons also drive this one.
        _pointerButtons.Add(_compactPointerButton);
        controls.Children.Add(_compactPointerButton);
        _compactMicrophoneButton = CompactIconButton("\uE720", "Tal og skriv", () => _ = ToggleDictationAsync(), false, "Ctrl + Shift + D");
        _microphoneButtons.Add(_compactMicrophoneButton);
        controls.Children.Add(_compactMicrophoneButton);
        controls.Children.Add(CompactIconButton("\uE7A8", "Læs område", () => _ = CaptureAndReadAsync(), false, "Ctrl + Shift + R"));
        controls.Children.Add(CompactIconButton("\uE8AC", "Ret stavning", () => _ = FixSelectionAsync(), false, "Ctrl + Shift + F"));
        controls.Children.Add(new Border { Width = 1, Height = 20, Margin = new Thickness(4, 0, 4, 0), Background = FieldBorderBrush });
        // Stops whatever is running before repeating, so the repeated speech does not overlap
        // current output.
        var repeatButton = CompactIconButton("\uE72C", "Gentag", () =>
        {
            StopExperience();
            RepeatLastSpeech();
        }, false, null);
        repeatButton.ToolTip = "Gentag seneste oplæsning";
        controls.Children.Add(repeatButton);
        controls.Children.Add(CompactIconButton("\uE71A", "Stop", StopExperience, true, "Ctrl + Shift + S"));
        // Hides rather than closes the toolbar window; the null-conditional call does nothing when
        // no compact window exists.
        var minimizeButton = CompactIconButton("\uE921", "Minimer", () => _compactWindow?.Hide(), false, null);
        minimizeButton.ToolTip = "Minimer · Skjul værktøjslinjen. Dobbeltklik på ikonet ved Windows-uret for at åbne igen.";
        controls.Children.Add(minimizeButton);
        controls.Children.Add(CompactIconButton("\uE713", "Indstillinger", ShowSettingsWindow, false, null));
        root.Children.Add(controls);

        // LastChildFill gives the status text all the width left after the dot, and the 16-pixel
        // height keeps the row to one line.
        var statusRow = new DockPanel
        {
            Height = 16,
            Margin = new Thickness(3, 2, 3, 0),
            LastChildFill = true
        };
        _compactStatusDot = new Ellipse
        {
            Width = 5,
            Height = 5,
            Fill = MutedTextBrush,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0)
        };
        DockPanel.SetDock(_compactStatusDot, Dock.Left);
        statusRow.Children.Add(_compactStatusDot);
        // A blank main status is shown as the ready text instead, so the toolbar never starts with
        // an empty status line.
        var compactStatusText = string.IsNullOrWhiteSpace(_statusText.Text) ? "Klar · Peg og lyt er slukket" : _statusText.Text;
        _compactStatus = new TextBlock
        {
            Text = compactStatusText,
            ToolTip = compactStatusText,
            FontSize = 12,
            LineHeight = 16,
            Foreground = MutedTextBrush,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        AutomationProperties.SetName(_compactStatus, "Status");
        // A polite live region lets screen readers announce status changes without interrupting
        // what they are reading.
        AutomationProperties.SetLiveSetting(_compactStatus, AutomationLiveSetting.Polite);
        statusRow.Children.Add(_compactStatus);
        root.Children.Add(statusRow);
        // These run only after the new buttons, the dot and the status text exist, so the current
        // experience and voice state can be applied to them right away.
        UpdateExperienceButtons();
        RefreshVoiceStatus();
        return new Border
        {
            Child = root,
            CornerRadius = new CornerRadius(10),
            Background = SurfaceBrush,
            BorderBrush = FieldBorderBrush,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(7, 6, 7, 6),
            Margin = new Thickness(2)
        };
    }
}
