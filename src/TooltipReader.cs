/*
 * Finds the tooltip under a screen point by walking top-level windows from the top of the z-order.
 * Only visible windows whose bounds contain the point and whose class is the Win32 tooltip class
 * or a WPF HwndWrapper are checked. UI Automation then looks for a ToolTip element, and the first
 * one whose bounds contain the point is returned with its window handle, or null if none is found.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Text;

namespace ScreenReaderTool;

internal static class TooltipReader
{
    [DllImport("user32.dll")] private static extern IntPtr GetTopWindow(IntPtr window);
    [DllImport("user32.dll")] private static extern IntPtr GetWindow(IntPtr window, uint command);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr window);
    [DllImport("user32.dll", CharSet=CharSet.Unicode)] private static extern int GetClassName(IntPtr window, StringBuilder text, int count);

    internal static (IntPtr Handle, AutomationElement Element)? AtPoint(int x, int y, bool allowOwnProcess)
    {
        IntPtr window = GetTopWindow(IntPtr.Zero);
        // GetWindow with command 2 (GW_HWNDNEXT) steps to the next window down; the walk stops
        // after 128 windows.
        for (int guard = 0; guard < 128 && window != IntPtr.Zero; guard++, window = GetWindow(window, 2))
        {
            if (!IsWindowVisible(window) || !NativeMenuReader.GetWindowRect(window, out var bounds) || x < bounds.Left || x > bounds.Right || y < bounds.Top || y > bounds.Bottom) continue;
            var className = new StringBuilder(256);
            GetClassName(window, className, className.Capacity);
            bool toolTipClass = className.ToString().Equals("tooltips_class32", StringComparison.OrdinalIgnoreCase);
            if (!toolTipClass && !className.ToString().StartsWith("HwndWrapper", StringComparison.Ordinal)) continue;
            NativeMethods.GetWindowThreadProcessId(window, out uint processId);
            // Windows of this process are skipped unless allowOwnProcess is set.
            if (!allowOwnProcess && processId == Environment.ProcessId) continue;
            // The root is used if it is itself a ToolTip; otherwise its subtree is searched, and a
            // Win32 tooltip window falls back to its root.
            try { var root = AutomationElement.FromHandle(window); var tip = root.Current.ControlType == ControlType.ToolTip ? root : root.FindFirst(TreeScope.Subtree, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.ToolTip)); if (tip == null && toolTipClass) tip = root; if (tip != null && tip.Current.BoundingRectangle.Contains(new System.Windows.Point(x, y))) return (window, tip); }
            catch(ElementNotAvailableException){} catch(InvalidOperationException){} catch(COMException){}
            // The walk ends at the first HwndWrapper window containing the point, even when it
            // held no tooltip.
            if (className.ToString().StartsWith("HwndWrapper", StringComparison.Ordinal)) break;
        }
        return null;
    }
}
