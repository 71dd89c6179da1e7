using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Text;
using Forms = System.Windows.Forms;
using Point = System.Windows.Point;

namespace ScreenReaderTool;

internal sealed class PointerReader : IPointerReader
{
    private readonly OcrService _ocr;
    private readonly bool _allowOwnProcess;

    public PointerReader(OcrService ocr, bool allowOwnProcess = false)
    {
        _ocr = ocr;
        _allowOwnProcess = allowOwnProcess;
    }

    public async Task<ReadingTarget?> ReadAsync(
        int x,
        int y,
        nint window,
        CancellationToken cancellationToken = default,
        int deferMilliseconds = 0)
    {
        var snapshot = await Task.Run(() =>
        {
            var menu = NativeMenuReader.Read(x, y, _allowOwnProcess);
            if (menu is not null)
                return (menu, Rect.Empty, Rectangle.Empty, (Bitmap?)null, (AccessibleReading?)null);
            var tooltip = TooltipReader.AtPoint(x, y, _allowOwnProcess);
            var element = tooltip?.Element ?? AutomationElement.FromPoint(new Point(x, y));
            var monitor = Forms.Screen.FromPoint(new System.Drawing.Point(x, y)).Bounds;
            var popupWindow = tooltip?.Handle ?? NativeMenuReader.WindowAt(x, y);
            if (tooltip is null && element is not null && element.Current.NativeWindowHandle != 0)
                popupWindow = NativeMenuReader.RootOf(new nint(element.Current.NativeWindowHandle));
            var capture = monitor;
            if (NativeMenuReader.GetWindowRect(popupWindow, out var popupRect))
                capture = Rectangle.Intersect(monitor, Rectangle.FromLTRB(popupRect.Left, popupRect.Top, popupRect.Right, popupRect.Bottom));
            var bitmap = capture.Width > 1 && capture.Height > 1 ? ScreenCaptureService.Capture(capture) : null;
            try
            {
                var direct = ReadAccessible(element!, x, y, _allowOwnProcess);
                if (tooltip is not null || NativeMenuReader.IsOwnedPopup(popupWindow))
                {
                    if (element is not null && (_allowOwnProcess || element.Current.ProcessId != Environment.ProcessId) && !element.Current.IsPassword && direct.MenuBounds is null)
                        direct = new AccessibleReading(new ReadingTarget("popup", "", new Rect(capture.Left, capture.Top, capture.Width, capture.Height), false, "Popup · synlig sætning", ReadingKind.Sentence), false, null, true);
                }
                return (
                    (ReadingTarget?)null,
                    direct.DocumentBounds ?? element?.Current.BoundingRectangle ?? Rect.Empty,
                    capture,
                    bitmap,
                    direct);
            }
            catch
            {
                bitmap?.Dispose();
                throw;
            }
        }, cancellationToken).ConfigureAwait(false);
        if (snapshot.Item1 is not null)
            return snapshot.Item1;
        var frozenBitmap = snapshot.Item4;
        try
        {
            if (deferMilliseconds > 0)
                await Task.Delay(deferMilliseconds, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            if (snapshot.Item5 is { MenuBounds: { } menuBounds } direct)
                return await ReadMenuWordAsync(direct.Target, menuBounds, x, y, window, frozenBitmap, snapshot.Item3).ConfigureAwait(false);
            if (snapshot.Item5?.Target is { } accessibleTarget && !snapshot.Item5.VisibleOnly)
                return accessibleTarget;
            if (snapshot.Item5?.SuppressOcr == true)
                return null;
            if (!_ocr.HasAnyRecognizer)
                return snapshot.Item5?.VisibleOnly == true ? null : snapshot.Item5?.Target;
            var region = snapshot.Item3;
            var bounds = snapshot.Item2;
            if (!bounds.IsEmpty && bounds.Width > 40 && bounds.Height > 16)
                region = Rectangle.Intersect(region, Rectangle.FromLTRB((int)bounds.Left, (int)bounds.Top, (int)Math.Ceiling(bounds.Right), (int)Math.Ceiling(bounds.Bottom)));
            if (region.Width < 2 || region.Height < 2 || frozenBitmap is null) return null;
            using var bitmap = frozenBitmap.Clone(new Rectangle(region.Left - snapshot.Item3.Left, region.Top - snapshot.Item3.Top, region.Width, region.Height), System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            var lines = await _ocr.RecognizeLinesAsync(bitmap).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            return SelectOcrTarget(lines, region, window, x, y, snapshot.Item5?.Target?.Kind, snapshot.Item5?.DocumentBounds is not null, snapshot.Item5?.Target?.Bounds);
        }
        finally { frozenBitmap?.Dispose(); }
    }

    private async Task<ReadingTarget?> ReadMenuWordAsync(ReadingTarget? namedTarget, Rect bounds, int x, int y, nint window, Bitmap? frozenBitmap, Rectangle frozenRegion)
    {
        var label = namedTarget is null || namedTarget.Text.Any(char.IsWhiteSpace) ? null : namedTarget;
        if (!_ocr.HasAnyRecognizer) return label;
        var screen = Forms.Screen.FromPoint(new System.Drawing.Point(x, y)).Bounds;
        var region = Rectangle.Intersect(screen, Rectangle.FromLTRB(
            (int)Math.Max(bounds.Left, x - 240), (int)Math.Max(bounds.Top, y - 24),
            (int)Math.Min(bounds.Right, x + 240), (int)Math.Min(bounds.Bottom, y + 24)));
        region = Rectangle.Intersect(region, frozenRegion);
        if (region.Width < 2 || region.Height < 2 || frozenBitmap is null) return label;
        using var bitmap = frozenBitmap.Clone(new Rectangle(region.Left - frozenRegion.Left, region.Top - frozenRegion.Top, region.Width, region.Height), System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        var point = new Point(x - region.Left, y - region.Top);
        var lines = await _ocr.RecognizeLinesAsync(bitmap).ConfigureAwait(false);
        var word = lines.SelectMany(line => line.Words).OrderBy(item => Distance(item.Bounds, point)).FirstOrDefault();
        if (word is null || Distance(word.Bounds, point) > 8) return label;
        var text = CleanControlLabel(word.Text);
        return text is null || namedTarget is not null && namedTarget.Text.IndexOf(text, StringComparison.OrdinalIgnoreCase) < 0
            ? label
            : new ReadingTarget($"menu-word:{window}:{new Rect(region.Left + word.Bounds.Left, region.Top + word.Bounds.Top, word.Bounds.Width, word.Bounds.Height)}:{text}", text, new Rect(region.Left + word.Bounds.Left, region.Top + word.Bounds.Top, word.Bounds.Width, word.Bounds.Height), false, "Menupunkt · OCR", ReadingKind.MenuItem);
    }

    internal static ReadingTarget? SelectOcrTarget(IReadOnlyList<OcrTextLine> lines, Rectangle region, nint window, int x, int y, ReadingKind? hint = null, bool documentText = false, Rect? textBounds = null)
    {
        var point = new Point(x - region.Left, y - region.Top);
        var line = lines.OrderBy(item => Distance(item.Bounds, point)).FirstOrDefault();
        if (line is null || Distance(line.Bounds, point) > 28)
            return null;
        var word = line.Words.OrderBy(item => Distance(item.Bounds, point)).FirstOrDefault();
        if (word is null || Distance(word.Bounds, point) > 8) return null;
        var wordGaps = line.Words.Zip(line.Words.Skip(1), (a, b) => b.Bounds.Left - a.Bounds.Right)
            .Count(gap => gap > Math.Max(16, line.Bounds.Height * 0.9));
        if (hint is ReadingKind.MenuItem || !documentText && !LooksLikeProse(line.Text) && !Regex.IsMatch(line.Text, @"[=+−×·^²³√≤≥]") && wordGaps >= 1 && line.Words.Count <= 8)
        {
            var label = CleanControlLabel(word.Text);
            if (label is null)
                return null;
            var target = new Rect(word.Bounds.Left + region.Left, word.Bounds.Top + region.Top, word.Bounds.Width, word.Bounds.Height);
            return new ReadingTarget($"ocr-menu:{window}:{target}:{label}", label, target, false, "Menupunkt · OCR", ReadingKind.MenuItem);
        }
        var column = lines.Where(item => Math.Abs(item.Bounds.Left - line.Bounds.Left) <= 60
            && item.Bounds.Right >= line.Bounds.Left
            && item.Bounds.Left <= line.Bounds.Right).OrderBy(item => item.Bounds.Top).ToList();
        var first = column.IndexOf(line);
        var last = first;
        bool Contiguous(OcrTextLine a, OcrTextLine b) => b.Bounds.Top >= a.Bounds.Top
            && b.Bounds.Top - a.Bounds.Bottom <= Math.Max(8, Math.Min(a.Bounds.Height, b.Bounds.Height) * 0.8)
            && (!documentText || Math.Min(a.Bounds.Height, b.Bounds.Height) >= Math.Max(a.Bounds.Height, b.Bounds.Height) * 0.8);
        if (documentText && textBounds.HasValue)
        {
            var anchor = textBounds.Value;
            anchor.Offset(-region.Left, -region.Top);
            while (first > 0 && Contiguous(column[first - 1], column[first]) && CenterWithin(column[first - 1].Bounds, anchor))
                first--;
            while (last + 1 < column.Count && Contiguous(column[last], column[last + 1]) && CenterWithin(column[last + 1].Bounds, anchor))
                last++;
            while (last + 1 < column.Count && !EndsSentence(column[last].Text) && Contiguous(column[last], column[last + 1]))
                last++;
        }
        else if (hint is not ReadingKind.Sentence)
        {
            while (first > 0 && Contiguous(column[first - 1], column[first])) first--;
            while (last + 1 < column.Count && Contiguous(column[last], column[last + 1])) last++;
        }
        var selection = column.Skip(first).Take(last - first + 1).ToList();
        var text = string.Join(" ", selection.Select(item => item.Text));
        if (text.Length > 2400) text = text[..2400];
        var paragraph = hint == ReadingKind.Paragraph || selection.Count > 1 || SentenceNavigator.Split(text).Count() > 1;
        var bounds = selection.Aggregate(selection[0].Bounds, (a, b) => Rect.Union(a, b.Bounds));
        bounds.Offset(region.Left, region.Top);
        return new ReadingTarget($"ocr-block:{window}:{bounds}:{text}", text, bounds, paragraph, paragraph ? "Afsnit · OCR" : "Sætning · OCR", paragraph ? ReadingKind.Paragraph : ReadingKind.Sentence);
    }

    internal static AccessibleReading ReadAccessible(AutomationElement element, int x, int y, bool allowOwnProcess)
    {
        try
        {
            if (element is null || !allowOwnProcess && element.Current.ProcessId == Process.GetCurrentProcess().Id || element.Current.IsPassword)
                return new AccessibleReading(null, true, null);
            var bounds = element.Current.BoundingRectangle;
            var controlType = element.Current.ControlType;
            var id = string.Join(".", element.GetRuntimeId());
            var name = element.Current.Name?.Trim();
            var depth = 0;
            for (var current = element; depth < 16 && current is not null; depth++, current = TreeWalker.RawViewWalker.GetParent(current))
            {
                var currentType = current.Current.ControlType;
                var currentBounds = current.Current.BoundingRectangle;
                if (current.Current.IsPassword)
                    return new AccessibleReading(null, true, null);
                if (currentType == ControlType.ToolTip)
                    return new AccessibleReading(new ReadingTarget(id, name ?? "", bounds, false, "Popup · synlig sætning", ReadingKind.Sentence), false, null, true);
                if (IsActionable(currentType) && currentBounds.Contains(new Point(x, y)))
                {
                    var controlLabel = controlType == ControlType.Text && IsCompactLabel(name, bounds)
                        ? CleanControlLabel(name)
                        : null;
                    var label = controlLabel ?? FirstControlLine(current.Current.Name);
                    var controlBounds = controlLabel is null ? currentBounds : element!.Current.BoundingRectangle;
                    var target = label is null
                        ? null
                        : new ReadingTarget(string.Join(".", current.GetRuntimeId()), label, controlBounds, false, "Menu / knap", ReadingKind.MenuItem);
                    return new AccessibleReading(
                        target,
                        true,
                        target is not null && (currentType == ControlType.MenuItem || currentType == ControlType.TabItem) ? currentBounds : null);
                }
                if (currentType == ControlType.Menu || currentType == ControlType.MenuBar || currentType == ControlType.ToolBar)
                    return new AccessibleReading(null, true, currentBounds);
                if (currentType == ControlType.Document || currentType == ControlType.Window)
                    break;
            }
            var documentBounds = FindDocumentBounds(element, new Point(x, y));
            if (documentBounds is null && controlType == ControlType.Text && !string.IsNullOrWhiteSpace(CleanControlLabel(name)))
            {
                var paragraph = bounds.Height > 64 || bounds.Height > 32 && SentenceNavigator.Split(name!).Count() > 1;
                return new AccessibleReading(
                    new ReadingTarget(id, name!, bounds, paragraph, "Synlig tekst", paragraph ? ReadingKind.Paragraph : ReadingKind.Sentence), false, null, true);
            }
            var level = 0;
            for (var current = element; level < 5 && current is not null; level++, current = TreeWalker.ControlViewWalker.GetParent(current))
            {
                if (current.Current.BoundingRectangle.Contains(new Point(x, y)) && current.TryGetCurrentPattern(TextPattern.Pattern, out var source))
                {
                    var textPattern = (TextPattern)source;
                    var range = textPattern.RangeFromPoint(new Point(x, y));
                    var word = range.Clone();
                    word.ExpandToEnclosingUnit(TextUnit.Word);
                    var rectangles = word.GetBoundingRectangles();
                    if (rectangles.Length == 0)
                        return new AccessibleReading(null, false, null, false, documentBounds);
                    var wordBounds = rectangles[0];
                    if (Distance(wordBounds, new Point(x, y)) > 24) return new AccessibleReading(null, false, null, false, documentBounds);
                    range.ExpandToEnclosingUnit(TextUnit.Paragraph);
                    var text = range.GetText(2400)?.TrimEnd();
                    if (string.IsNullOrWhiteSpace(text))
                        return new AccessibleReading(null, false, null, false, documentBounds);
                    if (documentBounds is null || LooksLikeNavigationRow(text))
                    {
                        var editable = IsEditableDocument(element!, current);
                        if (!editable && !LooksLikeProse(text))
                        {
                            var menuItem = CleanControlLabel(word.GetText(120));
                            return new AccessibleReading(
                                menuItem is null
                                ? null
                                : new ReadingTarget($"{id}:word:{wordBounds}", menuItem, wordBounds, false, "Menupunkt · tekstfelt", ReadingKind.MenuItem),
                                true);
                        }
                    }
                    var paragraphRectangles = range.GetBoundingRectangles();
                    var paragraphBounds = paragraphRectangles.Length == 0 ? wordBounds : paragraphRectangles.Aggregate((a, b) => Rect.Union(a, b));
                    var wholeDocument = range.CompareEndpoints(TextPatternRangeEndpoint.Start, textPattern.DocumentRange, TextPatternRangeEndpoint.Start) == 0
                        && range.CompareEndpoints(TextPatternRangeEndpoint.End, textPattern.DocumentRange, TextPatternRangeEndpoint.End) == 0;
                    if (IsOverBroadParagraph(text, paragraphBounds, wordBounds, wholeDocument))
                        return new AccessibleReading(null, false, null, false, documentBounds);
                    if (documentBounds is not null && !EndsSentence(text))
                        return new AccessibleReading(new ReadingTarget($"{id}:wrapped", text, paragraphBounds, true, "Afsnit · synlig dokumenttekst", ReadingKind.Paragraph), false, null, true, documentBounds);
                    return new AccessibleReading(new ReadingTarget($"{id}:paragraph:{text}", text, paragraphBounds, true, "Afsnit · dokument", ReadingKind.Paragraph), false, null);
                }
            }
            if (controlType == ControlType.Text && !string.IsNullOrWhiteSpace(name))
            {
                var paragraph = bounds.Height > 64 || bounds.Height > 32 && SentenceNavigator.Split(name).Count() > 1;
                return new AccessibleReading(new ReadingTarget(id, name, bounds, paragraph, "Tekst / overskrift", paragraph ? ReadingKind.Paragraph : ReadingKind.Sentence), false, null, documentBounds is not null, documentBounds);
            }
        }
        catch (ElementNotAvailableException) { return new AccessibleReading(null, true, null); }
        catch (InvalidOperationException) { return new AccessibleReading(null, true, null); }
        catch (COMException) { return new AccessibleReading(null, true, null); }
        return new AccessibleReading(null, false, null);
    }

    internal static bool IsActionable(ControlType type) => type == ControlType.Button || type == ControlType.MenuItem ||
        type == ControlType.TabItem || type == ControlType.ListItem || type == ControlType.TreeItem ||
        type == ControlType.Hyperlink || type == ControlType.CheckBox || type == ControlType.RadioButton ||
        type == ControlType.ComboBox || type == ControlType.SplitButton;

    internal static bool LooksLikeProse(string text) => !string.IsNullOrWhiteSpace(text)
        && Regex.IsMatch(text, @"\p{L}+[\s,]+(?:\p{L}+[\s,]+)*\p{L}+[.!?](?![.\p{L}\p{N}])(?:\s|$)");

    private static bool IsCompactLabel(string? text, Rect bounds)
        => !string.IsNullOrWhiteSpace(CleanControlLabel(text)) && text!.Length <= 100
            && text.IndexOfAny(['\r', '\n', '\t']) < 0 && bounds.Height <= 64 && !LooksLikeProse(text);
    private static bool IsEditableDocument(AutomationElement leaf, AutomationElement provider)
        => leaf.Current.ControlType == ControlType.Edit || provider.Current.ControlType == ControlType.Edit;

    private static Rect? FindDocumentBounds(AutomationElement element, Point point)
    {
        var depth = 0;
        for (var current = element; depth < 16 && current is not null; depth++, current = TreeWalker.RawViewWalker.GetParent(current))
        {
            var type = current.Current.ControlType;
            if (IsActionable(type) || type == ControlType.Menu || type == ControlType.MenuBar || type == ControlType.ToolBar || type == ControlType.ToolTip)
                return null;
            if (type == ControlType.Document && current.Current.BoundingRectangle.Contains(point))
                return current.Current.BoundingRectangle;
            if (type == ControlType.Window) break;
        }
        return null;
    }

    private static bool CenterWithin(Rect line, Rect anchor) => line.Top + line.Height / 2 >= anchor.Top && line.Top + line.Height / 2 <= anchor.Bottom;
    private static bool EndsSentence(string text) => Regex.IsMatch(text ?? "", @"[.!?][\""'”’»)]*\s*$");
    private static bool LooksLikeNavigationRow(string text)
    {
        var words = (text ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        return words.Length >= 3 && words.All(word => Regex.IsMatch(word,
            @"^(?:Arkiv|Filer|Rediger|Vis|Hjælp|Indsæt|Format|Værktøjer|Vindue|File|Edit|View|Help|Insert|Tools|Window)$",
            RegexOptions.IgnoreCase));
    }
    internal static bool IsOverBroadParagraph(string text, Rect bounds, Rect word, bool wholeDocument)
        => bounds.Height > Math.Max(220, word.Height * 8)
        || wholeDocument && (text.Contains("\n\n", StringComparison.Ordinal) || bounds.Height > Math.Max(140, word.Height * 5));

    internal static string? FirstControlLine(string? label)
    {
        if (string.IsNullOrWhiteSpace(label)) return null;
        var line = label.Split(['\r', '\n', '\t'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        return line is not null && line.Length <= 100 ? CleanControlLabel(line) : null;
    }

    internal static string? CleanControlLabel(string? label)
    {
        if (string.IsNullOrWhiteSpace(label))
            return null;
        var value = new string(label.Where(c => char.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.PrivateUse
            && (!char.IsControl(c) || char.IsWhiteSpace(c))).ToArray()).Trim();
        return value.Any(char.IsLetterOrDigit) ? value : null;
    }

    private static double Distance(Rect rect, Point point)
    {
        var dx = Math.Max(Math.Max(rect.Left - point.X, point.X - rect.Right), 0);
        var dy = Math.Max(Math.Max(rect.Top - point.Y, point.Y - rect.Bottom), 0);
        return Math.Sqrt(dx * dx + dy * dy);
    }
}
