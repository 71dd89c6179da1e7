/*
 * Finds the menu item under a screen point through user32 and returns it as a ReadingTarget. Read
 * takes the window at the point and skips the caller's own process unless that is allowed. It then
 * gets a menu handle, either from an open popup menu window by message or from the root window's
 * menu bar, and tests each item's screen rectangle against the point. The first item that contains
 * the point supplies its text, with accelerator ampersands and tab-separated shortcut text
 * removed.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;

namespace ScreenReaderTool;

/// <summary>Win32 windows and menus under the pointer: menu bars and open popup menus are read by their item text.</summary>
internal static class NativeMenuReader
{
    /// <summary>
    /// The layout matches Win32 RECT, four ints in left, top, right, bottom order, so the field
    /// order must stay as it is for marshaling.
    /// </summary>
    internal struct NativeRect { public int Left, Top, Right, Bottom; }

    [DllImport("user32.dll")] internal static extern IntPtr CreateMenu();
    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "AppendMenuW")] internal static extern bool AppendMenu(IntPtr menu, uint flags, UIntPtr id, string text);
    [DllImport("user32.dll")] internal static extern bool SetMenu(IntPtr window, IntPtr menu);
    [DllImport("user32.dll")] internal static extern bool DrawMenuBar(IntPtr window);
    [DllImport("user32.dll")] internal static extern bool DestroyMenu(IntPtr menu);
    [DllImport("user32.dll")] internal static extern bool GetMenuItemRect(IntPtr window, IntPtr menu, uint item, out NativeRect rect);
    [DllImport("user32.dll")] internal static extern bool GetWindowRect(IntPtr window, out NativeRect rect);
    [DllImport("user32.dll")] private static extern IntPtr GetMenu(IntPtr window);
    [DllImport("user32.dll")] private static extern int GetMenuItemCount(IntPtr menu);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetMenuStringW")] private static extern int GetMenuString(IntPtr menu, uint item, StringBuilder text, int count, uint flags);
    [DllImport("user32.dll")] private static extern IntPtr WindowFromPoint(NativeMethods.CursorPoint point);
    [DllImport("user32.dll")] private static extern IntPtr GetAncestor(IntPtr window, uint flags);
    [DllImport("user32.dll")] private static extern IntPtr GetWindow(IntPtr window, uint command);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(IntPtr window, StringBuilder text, int count);
    [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);

    internal static nint WindowAt(int x, int y) => WindowFromPoint(new NativeMethods.CursorPoint { X = x, Y = y });

    /// <summary>
    /// GA_ROOT walks up the parent chain to the top-level window, and GetMenu reads that window's
    /// menu bar.
    /// </summary>
    internal static nint RootOf(nint window) => GetAncestor(window, 2 /* GA_ROOT */);

    /// <summary>A popup without a caption that another window owns: a menu, flyout or drop-down.</summary>
    internal static bool IsOwnedPopup(nint window) => window != 0 && GetWindow(window, 4 /* GW_OWNER */) != 0
        && IsPopupStyle((uint)NativeMethods.GetWindowLong(window, -16 /* GWL_STYLE */));

    /// <summary>WS_POPUP without WS_CAPTION, which is WS_BORDER and WS_DLGFRAME together: a border alone is no caption.</summary>
    internal static bool IsPopupStyle(uint style) => (style & 0x80000000u) != 0 && (style & 0x00C00000u) != 0x00C00000u;

    /// <summary>The item of a window's menu bar or of an open popup menu at the point, by its text without accelerator and shortcut.</summary>
    internal static ReadingTarget? Read(int x, int y, bool allowOwnProcess)
    {
        IntPtr window = WindowAt(x, y);
        if (window == IntPtr.Zero) return null;
        NativeMethods.GetWindowThreadProcessId(window, out uint processId);
        // Windows of the calling process are excluded unless allowOwnProcess is true.
        if (!allowOwnProcess && processId == Environment.ProcessId) return null;
        var className = new StringBuilder(64);
        GetClassName(window, className, className.Capacity);
        // A window of class #32768 is handled as an open popup menu. Its owner stays zero, so
        // GetMenuItemRect is called with a zero window for popup items.
        bool popup = className.ToString() == "#32768";
        IntPtr owner = popup ? IntPtr.Zero : RootOf(window);
        // MN_GETHMENU asks the popup window for its menu handle. For any other window the root's
        // menu bar is used, and that is zero when the root has no menu.
        IntPtr menu = popup ? SendMessage(window, 0x01E1 /* MN_GETHMENU */, IntPtr.Zero, IntPtr.Zero) : GetMenu(owner);
        if (menu == IntPtr.Zero) return null;
        // Math.Max(0, …) stops an error result of -1 from becoming a huge unsigned loop bound.
        for (uint item = 0, count = (uint)Math.Max(0, GetMenuItemCount(menu)); item < count; item++)
        {
            // Right and Bottom are exclusive, so a point with x equal to rect.Right belongs to the
            // next item. Items whose rectangle cannot be fetched are skipped.
            if (!GetMenuItemRect(owner, menu, item, out var rect) || x < rect.Left || x >= rect.Right || y < rect.Top || y >= rect.Bottom) continue;
            var text = new StringBuilder(256);
            // The return value is ignored; if the call fails, text stays empty and the label
            // cleaning decides the outcome.
            GetMenuString(menu, item, text, text.Capacity, 0x400 /* MF_BYPOSITION */);
            // Text before the first tab is kept, and each "&" plus the next character becomes that
            // character. For example, "&Save && Exit\tCtrl+S" becomes "Save & Exit".
            var label = PointerReader.CleanControlLabel(Regex.Replace(text.ToString().Split('\t')[0], "&(.)", "$1"));
            // The id combines the menu handle and the item index. A null label returns null at
            // once instead of trying later items.
            return label is null ? null : new ReadingTarget($"native-menu:{menu}:{item}", label,
                new Rect(rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top), false, "Menupunkt · Windows-menu", ReadingKind.MenuItem);
        }
        // Reached when no item's rectangle contains the point, including when the menu has no
        // items.
        return null;
    }
}
