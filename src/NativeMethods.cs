using System.Runtime.InteropServices;
using System.Windows;

namespace ScreenReaderTool;

/// <summary>The user32 calls of the toolbar, the pointer, the highlight and the text insertion.</summary>
internal static class NativeMethods
{
    /// <summary>
    /// Two ints in order, matching the Win32 POINT layout.
    /// </summary>
    internal struct CursorPoint { public int X; public int Y; }

    [DllImport("user32.dll", SetLastError = true)] internal static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);
    [DllImport("user32.dll")] internal static extern bool UnregisterHotKey(IntPtr hWnd, int id);
    [DllImport("user32.dll")] internal static extern bool GetCursorPos(out CursorPoint point);
    [DllImport("user32.dll")] internal static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] internal static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")] internal static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
    [DllImport("user32.dll")] internal static extern short GetAsyncKeyState(int vKey);
    [DllImport("user32.dll")] internal static extern uint GetDpiForWindow(IntPtr hWnd);
    [DllImport("user32.dll")] internal static extern int GetClipboardSequenceNumber();
    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")] internal static extern int GetWindowLong(IntPtr hWnd, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")] private static extern int SetWindowLong(IntPtr hWnd, int index, int value);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int width, int height, uint flags);
    [DllImport("user32.dll")] private static extern bool BringWindowToTop(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool AttachThreadInput(uint attach, uint attachTo, bool doAttach);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    [DllImport("user32.dll")] private static extern uint SendInput(uint count, Input[] inputs, int size);

    /// <summary>
    /// Index of the extended window style (GWL_EXSTYLE), and the NOACTIVATE, TRANSPARENT and
    /// LAYERED extended-style flags.
    /// </summary>
    private const int ExtendedStyle = -20;
    private const int NoActivate = 0x08000000, Transparent = 0x20, Layered = 0x80000;
    /// <summary>
    /// KEYEVENTF_KEYUP and KEYEVENTF_UNICODE.
    /// </summary>
    private const uint KeyUp = 0x2, Unicode = 0x4;

    [StructLayout(LayoutKind.Sequential)] private struct KeyboardInput { public ushort Key; public ushort Scan; public uint Flags; public uint Time; public IntPtr ExtraInfo; }
    [StructLayout(LayoutKind.Sequential)] private struct MouseInput { public int X; public int Y; public uint Data; public uint Flags; public uint Time; public IntPtr ExtraInfo; }
    // INPUT: the type, then the union sized by its largest member (MOUSEINPUT).
    [StructLayout(LayoutKind.Explicit)] private struct InputUnion { [FieldOffset(0)] public MouseInput Mouse; [FieldOffset(0)] public KeyboardInput Keyboard; }
    [StructLayout(LayoutKind.Sequential)] private struct Input { public uint Type; public InputUnion Data; }

    /// <summary>
    /// Type 1 is INPUT_KEYBOARD.
    /// </summary>
    private static Input Key(ushort key, ushort scan, uint flags) => new() { Type = 1, Data = new InputUnion { Keyboard = new KeyboardInput { Key = key, Scan = scan, Flags = flags } } };

    /// <summary>
    /// SendInput needs the size of the whole INPUT including the union; a smaller size makes it
    /// send nothing.
    /// </summary>
    private static void Send(Input[] inputs) => SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Input>());

    /// <summary>Types the text into the focused field as Unicode key strokes.</summary>
    internal static void TypeText(string text)
    {
        // With KEYEVENTF_UNICODE the virtual key stays 0 and the UTF-16 unit goes in the scan
        // field, down then up. A character outside the BMP is sent as its two surrogate units.
        // Empty text sends nothing.
        if (text.Length > 0) Send(text.SelectMany(c => new[] { Key(0, c, Unicode), Key(0, c, Unicode | KeyUp) }).ToArray());
    }

    /// <summary>Ctrl+V into the focused window.</summary>
    internal static void Paste() => Send([Key(0x11, 0, 0), Key(0x56, 0, 0), Key(0x56, 0, KeyUp), Key(0x11, 0, KeyUp)]);

    /// <summary>
    /// OR-ing keeps the existing extended styles; TRANSPARENT with LAYERED lets mouse input pass
    /// through to the windows below.
    /// </summary>
    internal static void MakeClickThrough(IntPtr hWnd) => SetWindowLong(hWnd, ExtendedStyle, GetWindowLong(hWnd, ExtendedStyle) | Transparent | Layered | NoActivate);

    internal static void MakeNonActivating(IntPtr hWnd) => SetWindowLong(hWnd, ExtendedStyle, GetWindowLong(hWnd, ExtendedStyle) | NoActivate);

    /// <summary>Places the highlight topmost over the bounds, given in screen pixels, without activating it.</summary>
    internal static void PlaceHighlight(IntPtr hWnd, Rect bounds)
    {
        int left = (int)Math.Floor(bounds.Left), top = (int)Math.Floor(bounds.Top);
        // HWND_TOPMOST (-1) with SWP_NOACTIVATE (0x10). Floor and ceiling cover fractional edges,
        // with at least 4 px each way; left 10.4 and right 20.2 give x 10 and width 11.
        SetWindowPos(hWnd, new IntPtr(-1), left, top, Math.Max(4, (int)Math.Ceiling(bounds.Right) - left), Math.Max(4, (int)Math.Ceiling(bounds.Bottom) - top), 0x10);
    }

    /// <summary>Brings the window to the foreground although another program holds it (its input is attached for the switch).</summary>
    internal static void BringToForeground(IntPtr hWnd)
    {
        uint current = GetCurrentThreadId(), foreground = GetWindowThreadProcessId(GetForegroundWindow(), out _);
        // Input is attached only when another, existing thread holds the foreground. The finally
        // block detaches only if the attach succeeded.
        bool attached = foreground != 0 && foreground != current && AttachThreadInput(current, foreground, true);
        try
        {
            BringWindowToTop(hWnd);
            SetForegroundWindow(hWnd);
        }
        finally
        {
            if (attached) AttachThreadInput(current, foreground, false);
        }
    }
}
