using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Shapes = System.Windows.Shapes;

namespace ScreenReaderTool;

/// <summary>
/// Built-in vector icons drawn on a 24 × 24 grid, keyed by the Segoe MDL2
/// code point the callers name, so no icon font is needed.
/// </summary>
internal static class AppIcons
{
    private const string Gauge = "M4 17a8 8 0 1 1 16 0";

    private static readonly Dictionary<string, string> Paths = new()
    {
        ["\uE784"] = "M8 8h8M8 12h8M8 16h8",
        ["\uE962"] = "M6 3l12 11h-6l3.5 6.5-2.5 1.3-3.5-6.6-3.5 3.8z",
        ["\uE720"] = "M9 5a3 3 0 0 1 6 0v6a3 3 0 0 1-6 0zM5 11a7 7 0 0 0 14 0M12 18v3M8 21h8",
        ["\uE7A8"] = "M4 8V4h4M16 4h4v4M20 16v4h-4M8 20H4v-4M8 10h8M8 14h6",
        ["\uE8AC"] = "M4 20l1-4L16 5l3 3L8 19zM14 7l3 3",
        ["\uE72C"] = "M20 12a8 8 0 1 1-2.3-5.7M20 4v5h-5",
        ["\uE71A"] = "M6 6h12v12H6z",
        ["\uE921"] = "M5 12h14",
        ["\uE713"] = "M12 9a3 3 0 1 0 0 6 3 3 0 1 0 0-6zM12 2v3M12 19v3M2 12h3M19 12h3M5 5l2 2M17 17l2 2M5 19l2-2M17 7l2-2",
        ["\uEA79"] = Gauge + "M12 17l-4-4",
        ["\uEC49"] = Gauge + "M12 17V10",
        ["\uEC4A"] = Gauge + "M12 17l4-4",
        ["\uE767"] = "M4 9h4l5-4v14l-5-4H4zM16 9a4 4 0 0 1 0 6M18.5 6.5a7.5 7.5 0 0 1 0 11",
        ["\uE896"] = "M12 4v11M7 10l5 5 5-5M5 20h14",
        ["\uE895"] = "M19 9a7.5 7.5 0 0 0-13.5-1M5 15a7.5 7.5 0 0 0 13.5 1M19 4v5h-5M5 20v-5h5",
        ["\uE823"] = "M12 3a9 9 0 1 0 0 18 9 9 0 1 0 0-18zM12 7v5l3 2",
        ["\uE711"] = "M6 6l12 12M18 6L6 18",
        ["\uE765"] = "M3 7h18v10H3zM6 10h2M10 10h2M14 10h2M7 14h10",
        ["\uF8B3"] = "M3 5h6a3 3 0 0 1 3 3v12a2 2 0 0 0-2-2H3zM21 5h-6a3 3 0 0 0-3 3v12a2 2 0 0 1 2-2h7z",
        ["\uE73F"] = "M4 10h10v10H4zM8 6V4h12v12h-2",
        ["\uE740"] = "M4 9V4h5M15 4h5v5M20 15v5h-5M9 20H4v-5",
        ["\uE897"] = "M12 3a9 9 0 1 0 0 18 9 9 0 1 0 0-18zM9.5 9.5a2.5 2.5 0 1 1 3.5 2.3c-0.7 0.3-1 0.9-1 1.7M12 16.5v0.5",
        ["\uE77B"] = "M12 4a4 4 0 1 0 0 8 4 4 0 1 0 0-8zM4 21a8 8 0 0 1 16 0"
    };

    /// <summary>The icon for <paramref name="glyph"/>; without a brush it follows the containing control's Foreground.</summary>
    public static FrameworkElement Create(string glyph, double size, Brush? brush)
    {
        var path = new Shapes.Path
        {
            Data = Geometry.Parse(Paths[glyph]),
            Width = 24,
            Height = 24,
            StrokeThickness = 1.8,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round
        };
        if (brush is null)
            path.SetBinding(Shapes.Shape.StrokeProperty, new Binding(nameof(Control.Foreground))
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Control), 1)
            });
        else
            path.Stroke = brush;
        return new Viewbox { Width = size, Height = size, Child = path };
    }
}
