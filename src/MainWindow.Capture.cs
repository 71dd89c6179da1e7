/*
 * Lets the user drag a rectangle over a nearly transparent window that spans the whole virtual
 * screen. That screen region is captured as PNG and handed to the backend reading.
 * CaptureProImageAsync refuses to start while other work is running, stops the current experience
 * and hides the compact window. It then awaits the selection, waits for the overlay to leave the
 * screen, captures and encodes, restores the windows and reads under a new reading generation. Its
 * cancellation source is linked to the backend lifetime and stored in _proCancellation until the
 * capture ends.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ScreenReaderTool;

internal sealed partial class MainWindow
{
    /// <summary>Læs område: the pupil marks a region of the screen, and its picture is read aloud.</summary>
    private async Task CaptureProImageAsync()
    {
        // Returns quietly while a capture, an update install, shutdown or an activation is already
        // in progress.
        if (_proBusy || _installingUpdate || _disposing || _activationBusy) return;
        StopExperience();
        _proBusy = true;
        // Linked so that ending the backend lifetime cancels the delay and the reading. The source
        // is stored so other code can cancel this capture.
        var cancellation = _proCancellation = CancellationTokenSource.CreateLinkedTokenSource(_backendLifetime.Token);
        var restore = IsVisible;
        var restoreCompact = _compactWindow?.IsVisible == true;
        try
        {
            _compactWindow?.Hide();
            var region = await SelectCaptureRegionAsync();
            if (region is null)
            {
                ShowExperienceStatus("Læs område blev annulleret.");
                return;
            }
            // The overlay must be gone from the screen before the region is copied.
            await Task.Delay(150, cancellation.Token);
            byte[] png;
            using (var bitmap = ScreenCaptureService.Capture(region.Value))
                png = OpenRouterImageService.EncodeImage(bitmap);
            // Windows come back before the reading starts. After this, the finally block passes
            // false for the compact window.
            RestoreWindowAfterCapture(restore, restoreCompact);
            restoreCompact = false;
            await ReadBackendAsync(png, null!, ++_readingGeneration, cancellation.Token);
        }
        catch (OperationCanceledException) { }
        catch (Exception error) { ShowExperienceStatus("Kunne ikke læse området: " + error.Message); }
        finally
        {
            RestoreWindowAfterCapture(restore, restoreCompact);
            // The field is cleared only if it still holds this capture's source, so a newer source
            // is left in place.
            if (ReferenceEquals(_proCancellation, cancellation)) _proCancellation = null;
            cancellation.Dispose();
            _proBusy = false;
        }
    }

    // A full-screen overlay on which a region is dragged out; Esc or a click without a region cancels.
    private static Task<System.Drawing.Rectangle?> SelectCaptureRegionAsync()
    {
        var selected = new TaskCompletionSource<System.Drawing.Rectangle?>();
        var marker = new System.Windows.Shapes.Rectangle { Fill = OverlaySelectionBrush, Stroke = OverlayStrokeBrush, StrokeThickness = 2 };
        var canvas = new Canvas { Background = OverlayBackgroundBrush, Cursor = Cursors.Cross, Children = { marker } };
        // The overlay spans the virtual screen, so a region can be marked on any monitor.
        var overlay = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            // Alpha 1, not 0, in every theme (High Contrast has no dimming): Windows passes the mouse through alpha 0.
            Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0)),
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            Topmost = true,
            Left = SystemParameters.VirtualScreenLeft,
            Top = SystemParameters.VirtualScreenTop,
            Width = SystemParameters.VirtualScreenWidth,
            Height = SystemParameters.VirtualScreenHeight,
            Content = canvas,
            Title = "Læs område"
        };
        Point? start = null;
        void Mark(Point end)
        {
            Canvas.SetLeft(marker, Math.Min(start!.Value.X, end.X));
            Canvas.SetTop(marker, Math.Min(start.Value.Y, end.Y));
            marker.Width = Math.Abs(end.X - start.Value.X);
            marker.Height = Math.Abs(end.Y - start.Value.Y);
        }
        canvas.MouseLeftButtonDown += (_, e) =>
        {
            start = e.GetPosition(canvas);
            // Capturing the mouse keeps move and button-up events coming even if the pointer
            // leaves the canvas.
            canvas.CaptureMouse();
            Mark(start.Value);
        };
        canvas.MouseMove += (_, e) => { if (start is not null) Mark(e.GetPosition(canvas)); };
        canvas.MouseLeftButtonUp += (_, e) =>
        {
            if (start is null) return;
            canvas.ReleaseMouseCapture();
            // PointToScreen gives device-pixel screen coordinates. Near edges are cast to int and
            // far edges are rounded up, so partly covered pixels are included. For example, (10.4,
            // 20.6) to (50.2, 60.1) gives a 41 × 41 region from (10, 20) to (51, 61).
            Point from = canvas.PointToScreen(start.Value), to = canvas.PointToScreen(e.GetPosition(canvas));
            var region = System.Drawing.Rectangle.FromLTRB((int)Math.Min(from.X, to.X), (int)Math.Min(from.Y, to.Y),
                (int)Math.Ceiling(Math.Max(from.X, to.X)), (int)Math.Ceiling(Math.Max(from.Y, to.Y)));
            // A region narrower or shorter than 8 pixels counts as a plain click and yields null,
            // which the caller treats as cancelled.
            selected.TrySetResult(region.Width >= 8 && region.Height >= 8 ? region : null);
            overlay.Close();
        };
        overlay.KeyDown += (_, e) => { if (e.Key == Key.Escape) overlay.Close(); };
        // Escape or any other close yields null. After a mouse-up this TrySetResult does nothing,
        // because the result is already set.
        overlay.Closed += (_, _) => selected.TrySetResult(null);
        overlay.Show();
        // Bringing the overlay to the foreground lets it receive Escape.
        NativeMethods.BringToForeground(new System.Windows.Interop.WindowInteropHelper(overlay).Handle);
        overlay.Activate();
        return selected.Task;
    }
}
