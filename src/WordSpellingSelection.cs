/*
 * Captures the text a user has selected in a Word document window, gives it out as plain text with
 * LF line breaks, and later writes a corrected version back over the same span. TryCapture checks
 * the foreground window's class, finds the focused document pane, gets Word's automation object
 * through the accessibility API and builds an instance that records the selection's position,
 * story and text. Validate reads the live selection again and refuses if anything differs from
 * that record, and Replace calls Validate before it writes. Every Word member is reached through
 * late-bound reflection, and the instance holds its COM references until Dispose.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace ScreenReaderTool;

internal sealed class WordSpellingSelection : IDisposable
{
    private const uint ObjectIdentifierNativeOM = 0xFFFFFFF0;
    private const int ReturnCodeNoInterface = unchecked((int)0x80004002);
    private const int WordNoProtection = -1;
    /// <summary>
    /// Limit on plain-text length. The raw range check allows one extra character, so a single
    /// trailing paragraph mark does not count against it.
    /// </summary>
    private const int MaximumTextLength = 3000;

    private object? _window;
    /// <summary>
    /// Duplicate of the selection with its trailing paragraph marks cut off. Replace writes to this
    /// range, so those marks survive the edit.
    /// </summary>
    private object? _range;
    private object? _document;
    private readonly IntPtr _foreground;
    private readonly IntPtr _pane;
    /// <summary>
    /// Recorded start, end and story of the selection, which Validate compares against the live
    /// selection.
    /// </summary>
    private readonly int _start;
    private readonly int _end;
    private readonly int _story;
    /// <summary>
    /// Full selection text including trailing marks, then the text of the trimmed range. Validate
    /// checks both again.
    /// </summary>
    private readonly string _selectedText;
    private readonly string _nativeText;

    /// <summary>
    /// Any failure releases the COM references acquired so far and rethrows. The temporary
    /// selection and range are released on every path by the finally block.
    /// </summary>
    private WordSpellingSelection(IntPtr foreground, IntPtr pane, object window)
    {
        _foreground = foreground;
        _pane = pane;
        _window = window;
        object? selection = null, range = null;

        try
        {
            selection = _window.GetType().InvokeMember("Selection", System.Reflection.BindingFlags.GetProperty, null, _window, null)!;
            // Only a selection whose Type reports 2 is accepted. Anything else is refused before
            // its range is read.
            if ((int)selection.GetType().InvokeMember("Type", System.Reflection.BindingFlags.GetProperty, null, selection, null)! != 2)
                throw new InvalidOperationException("Markér almindelig tekst i Word, og prøv Ret stavning igen.");

            range = selection.GetType().InvokeMember("Range", System.Reflection.BindingFlags.GetProperty, null, selection, null)!;
            _start = (int)range.GetType().InvokeMember("Start", System.Reflection.BindingFlags.GetProperty, null, range, null)!;
            _end = (int)range.GetType().InvokeMember("End", System.Reflection.BindingFlags.GetProperty, null, range, null)!;
            _story = (int)range.GetType().InvokeMember("StoryType", System.Reflection.BindingFlags.GetProperty, null, range, null)!;
            if (_start == _end)
                throw new InvalidOperationException("Markér den tekst i Word, du vil rette.");
            // Raw span check before any text is read. For example, 3,001 characters ending in one
            // paragraph mark pass here and trim to 3,000 below.
            if (_end - _start > MaximumTextLength + 1)
                throw new InvalidOperationException("Markér højst 3.000 tegn ad gangen.");
            _selectedText = (string)range.GetType().InvokeMember("Text", System.Reflection.BindingFlags.GetProperty, null, range, null)!;
            _document = range.GetType().InvokeMember("Document", System.Reflection.BindingFlags.GetProperty, null, range, null)!;
            // Read-only or protected documents are rejected before any duplicate range is made.
            EnsureEditable();

            // Duplicate gives a separate range, so moving its End leaves the visible selection
            // unchanged. With selected text "abc\r\r", two marks are trimmed and End becomes _end
            // - 2.
            _range = range.GetType().InvokeMember("Duplicate", System.Reflection.BindingFlags.GetProperty, null, range, null)!;
            _range!.GetType().InvokeMember(
                "End",
                System.Reflection.BindingFlags.SetProperty,
                null,
                _range,
                new object[] { _end - TrailingParagraphMarks(_selectedText) });
            _nativeText = (string)_range!.GetType().InvokeMember("Text", System.Reflection.BindingFlags.GetProperty, null, _range, null)!;
            Text = ToPlainText(_nativeText);
            if (string.IsNullOrWhiteSpace(Text))
                throw new InvalidOperationException("Markér den tekst i Word, du vil rette.");
            if (Text.Length > MaximumTextLength)
                throw new InvalidOperationException("Markér højst 3.000 tegn ad gangen.");

            // Word's U+0007 separates table cells and row markers.  Refuse
            // selections that include any of those boundaries instead of
            // attempting to reconstruct a table structure in plain text.
            if (Text.Contains('\a'))
                throw new InvalidOperationException("Markér teksten inde i én tabelcelle i Word, frem for hele celler.");
        }
        catch
        {
            // A constructor that throws returns no instance for the caller to dispose, so cleanup
            // happens here. This also releases the window object passed in.
            Dispose();
            throw;
        }
        finally
        {
            Release(selection);
            Release(range);
        }
    }

    internal string Text { get; }

    /// <summary>
    /// Returns null when the foreground window's class is not OpusApp or the pane reports no such
    /// interface. Throws when no document pane has focus or the call fails with any other code.
    /// </summary>
    internal static WordSpellingSelection? TryCapture(IntPtr foreground)
    {
        if (ClassName(foreground) != "OpusApp") return null;
        IntPtr pane = FocusedWordPane(foreground);
        if (pane == IntPtr.Zero)
            throw new InvalidOperationException("Klik i selve Word-dokumentet, markér teksten, og prøv Ret stavning igen.");

        Guid iid = new("00020400-0000-0000-C000-000000000046");
        int result = AccessibleObjectFromWindow(pane, ObjectIdentifierNativeOM, ref iid, out object value);
        // Release ignores null, so this line works whether or not the out value was set.
        if (result == ReturnCodeNoInterface) { Release(value); return null; }
        Marshal.ThrowExceptionForHR(result);
        return value is null ? null : new WordSpellingSelection(foreground, pane, value);
    }

    /// <summary>
    /// Fails unless the same window and pane still have focus and the live selection matches every
    /// recorded value, including the trimmed range's text. It then checks again that the document
    /// is still editable.
    /// </summary>
    internal void Validate()
    {
        if (NativeMethods.GetForegroundWindow() != _foreground || FocusedWordPane(_foreground) != _pane)
            throw new InvalidOperationException("Tekstfeltet blev ændret. Markér teksten igen, og prøv Ret stavning.");
        object? selection = null, range = null, document = null;
        try
        {
            selection = _window!.GetType().InvokeMember("Selection", System.Reflection.BindingFlags.GetProperty, null, _window, null)!;
            range = selection.GetType().InvokeMember("Range", System.Reflection.BindingFlags.GetProperty, null, selection, null)!;
            document = range.GetType().InvokeMember("Document", System.Reflection.BindingFlags.GetProperty, null, range, null)!;
            // SameComObject compares identity rather than wrapper references, because each
            // property read can return a new wrapper for the same document.
            if ((int)selection.GetType().InvokeMember("Type", System.Reflection.BindingFlags.GetProperty, null, selection, null)! != 2 ||
                !SameComObject(document, _document!) ||
                (int)range.GetType().InvokeMember("Start", System.Reflection.BindingFlags.GetProperty, null, range, null)! != _start ||
                (int)range.GetType().InvokeMember("End", System.Reflection.BindingFlags.GetProperty, null, range, null)! != _end ||
                (int)range.GetType().InvokeMember("StoryType", System.Reflection.BindingFlags.GetProperty, null, range, null)! != _story ||
                (string)range.GetType().InvokeMember("Text", System.Reflection.BindingFlags.GetProperty, null, range, null)! != _selectedText ||
                (string)_range!.GetType().InvokeMember("Text", System.Reflection.BindingFlags.GetProperty, null, _range, null)! != _nativeText)
            {
                throw new InvalidOperationException("Markeringen blev ændret. Markér teksten igen, og prøv Ret stavning.");
            }
            EnsureEditable();
        }
        finally
        {
            Release(document);
            Release(range);
            Release(selection);
        }
    }

    /// <summary>
    /// Validate runs first, so the write lands only on the span that was captured. Line breaks
    /// become CR, and trailing marks outside _range are kept.
    /// </summary>
    internal void Replace(string corrected)
    {
        Validate();
        _range!.GetType().InvokeMember("Text", System.Reflection.BindingFlags.SetProperty, null, _range, new object[] { ToWordText(corrected) });
    }

    internal static string ToPlainText(string text)
    {
        // Example: "a\r\nb\rc" becomes "a\nb\nc". CRLF is handled first so it yields one LF, not
        // two.
        return text.Replace("\r\n", "\n").Replace('\r', '\n');
    }

    /// <summary>
    /// Example: "a\r\nb\nc" becomes "a\rb\rc". CRLF is collapsed first so it does not become two
    /// paragraph marks.
    /// </summary>
    internal static string ToWordText(string text)
    {
        // Word stores a paragraph as CR, not LF.
        return text.Replace("\r\n", "\r").Replace('\n', '\r');
    }

    /// <summary>
    /// Counts CR characters at the end only. "ab\r\r" gives 2, "a\rb" gives 0 and an empty string
    /// gives 0.
    /// </summary>
    internal static int TrailingParagraphMarks(string text)
    {
        int marks = 0;
        for (int i = text.Length - 1; i >= 0 && text[i] == '\r'; i--) marks++;
        return marks;
    }

    private void EnsureEditable()
    {
        // A read-only document fails this check. So does any protection type other than
        // WordNoProtection.
        if ((bool)_document!.GetType().InvokeMember("ReadOnly", System.Reflection.BindingFlags.GetProperty, null, _document, null)! ||
            (int)_document!.GetType().InvokeMember("ProtectionType", System.Reflection.BindingFlags.GetProperty, null, _document, null)! != WordNoProtection)
        {
            throw new InvalidOperationException("Word-dokumentet er skrivebeskyttet. Ret stavning kan ikke ændre det.");
        }
    }

    /// <summary>
    /// Compares IUnknown pointers, since COM identity is defined by IUnknown and two wrappers may
    /// stand for one object. Each pointer obtained is released in finally, and the second only if
    /// it was obtained.
    /// </summary>
    private static bool SameComObject(object first, object second)
    {
        IntPtr firstUnknown = Marshal.GetIUnknownForObject(first), secondUnknown = IntPtr.Zero;
        try { secondUnknown = Marshal.GetIUnknownForObject(second); return firstUnknown == secondUnknown; }
        finally { Marshal.Release(firstUnknown); if (secondUnknown != IntPtr.Zero) Marshal.Release(secondUnknown); }
    }

    private static IntPtr FocusedWordPane(IntPtr foreground)
    {
        uint processId;
        uint thread = NativeMethods.GetWindowThreadProcessId(foreground, out processId);
        GuiThreadInfo info = new() { Size = Marshal.SizeOf<GuiThreadInfo>() };
        // Size must be set before the call. The focused window must have the foreground window as
        // its ancestor for the given flag, so focus in any other top-level window yields no pane.
        if (!GetGUIThreadInfo(thread, ref info) || GetAncestor(info.Focus, 2) != foreground) return IntPtr.Zero;
        // Walks from the focused window up through its parents, stops at the foreground window and
        // returns the first window whose class is _WwG.
        for (IntPtr candidate = info.Focus; candidate != IntPtr.Zero && candidate != foreground; candidate = GetParent(candidate))
            if (ClassName(candidate) == "_WwG") return candidate;
        return IntPtr.Zero;
    }

    [DllImport("user32.dll")]
    private static extern bool GetGUIThreadInfo(uint thread, ref GuiThreadInfo info);

    [DllImport("user32.dll")]
    private static extern IntPtr GetParent(IntPtr window);

    [DllImport("user32.dll")]
    private static extern IntPtr GetAncestor(IntPtr window, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(IntPtr window, StringBuilder name, int count);

    [DllImport("oleacc.dll")]
    private static extern int AccessibleObjectFromWindow(
        IntPtr window,
        uint objectId,
        ref Guid iid,
        [MarshalAs(UnmanagedType.IDispatch)] out object result);

    private static string ClassName(IntPtr window)
    {
        // The buffer holds 128 characters, so a longer class name comes back truncated.
        StringBuilder name = new(128);
        GetClassName(window, name, name.Capacity);
        return name.ToString();
    }

    private static void Release(object? value)
    {
        // ReleaseComObject lowers the wrapper's reference count. Null and non-COM values are
        // skipped.
        if (value is not null && Marshal.IsComObject(value)) Marshal.ReleaseComObject(value);
    }

    public void Dispose()
    {
        // Each field is set to null after release, so calling Dispose again releases nothing
        // twice.
        Release(_range); _range = null;
        Release(_document); _document = null;
        Release(_window); _window = null;
    }

    /// <summary>
    /// Field order and types mirror the native structure that GetGUIThreadInfo fills. The last four
    /// ints form its rectangle.
    /// </summary>
    private struct GuiThreadInfo
    {
        public int Size;
        public uint Flags;
        public IntPtr Active;
        public IntPtr Focus;
        public IntPtr Capture;
        public IntPtr MenuOwner;
        public IntPtr MoveSize;
        public IntPtr Caret;
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
