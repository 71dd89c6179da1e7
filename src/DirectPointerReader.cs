using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Text;

namespace ScreenReaderTool;

/// <summary>
/// Peg og lyt over digital text only: a Windows menu item, a tooltip, a control's label or a document's
/// sentences as UI Automation exposes them. Nothing is captured or recognised; what has no text is Unavailable.
/// </summary>
internal sealed class DirectPointerReader : IPointerReader
{
    public async Task<ReadingTarget?> ReadAsync(
        int x,
        int y,
        nint window,
        CancellationToken cancellationToken = default,
        int deferMilliseconds = 0)
    {
        // The element is taken when the pointer arrives, so a tooltip that opens later does not take over.
        var (menu, element) = await Task.Run(() => NativeMenuReader.Read(x, y, false) is { } item
            ? (item, null)
            : ((ReadingTarget?)null, TooltipReader.AtPoint(x, y, false)?.Element ?? AutomationElement.FromPoint(new Point(x, y))),
            cancellationToken).ConfigureAwait(false);
        if (menu is not null) return menu;
        if (deferMilliseconds > 0)
            await Task.Delay(deferMilliseconds, cancellationToken).ConfigureAwait(false);
        return await Task.Run(() => ReadAccessible(element!, new Point(x, y), false), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A button or menu item reads its own label; document text becomes a sequence starting at the
    /// pointed sentence; a plain text element reads its name. Silent (null) over this program's own
    /// windows, passwords, icons without a label and blank document space.
    /// </summary>
    internal static ReadingTarget? ReadAccessible(AutomationElement element, Point point, bool allowOwnProcess)
    {
        try
        {
            var current = element.Current;
            if (!allowOwnProcess && current.ProcessId == Environment.ProcessId || current.IsPassword) return null;
            var id = string.Join(".", element.GetRuntimeId());
            for (var (control, depth) = (element, 0); control is not null && depth < 16; control = TreeWalker.RawViewWalker.GetParent(control), depth++)
            {
                var type = control.Current.ControlType;
                if (type == ControlType.Document || type == ControlType.Edit || type == ControlType.Window) break;
                if (!PointerReader.IsActionable(type)) continue;
                var label = PointerReader.FirstControlLine(control.Current.Name) ?? PointerReader.FirstControlLine(current.Name);
                return label is null ? null : new ReadingTarget(string.Join(".", control.GetRuntimeId()), label,
                    control.Current.BoundingRectangle, false, "Menu / knap", ReadingKind.MenuItem);
            }
            for (var (provider, depth) = (element, 0); provider is not null && depth < 5; provider = TreeWalker.ControlViewWalker.GetParent(provider), depth++)
            {
                if (!provider.Current.BoundingRectangle.Contains(point) || !provider.TryGetCurrentPattern(TextPattern.Pattern, out var source))
                    continue;
                var pattern = (TextPattern)source;
                var word = pattern.RangeFromPoint(point);
                word.ExpandToEnclosingUnit(TextUnit.Word);
                if (!word.GetBoundingRectangles().Any(r => !r.IsEmpty && Rect.Inflate(r, 24, 24).Contains(point))) return null;
                var sequence = new DirectReadingSequence(provider, pattern, word);
                try { sequence.First = sequence.TakeNext(); }
                catch (InvalidOperationException error) { return Unavailable(id, current.BoundingRectangle, error.Message); }
                if (sequence.First is not { } sentence) break;
                return new ReadingTarget($"{id}:sentence:{sentence.Text}", sentence.Text,
                    sentence.Range.GetBoundingRectangles().Aggregate(Rect.Empty, Rect.Union), true, "Sætning · dokument", ReadingKind.Sentence, sequence);
            }
            if ((current.ControlType == ControlType.Text || current.ControlType == ControlType.ToolTip) && PointerReader.CleanControlLabel(current.Name) is { } text)
            {
                var paragraph = SentenceNavigator.Split(text).Count() > 1;
                return new ReadingTarget(id, text, current.BoundingRectangle, paragraph, "Synlig tekst", paragraph ? ReadingKind.Paragraph : ReadingKind.Sentence);
            }
            return Unavailable(id, current.BoundingRectangle, "Ingen digital tekst her. Brug Læs område her.");
        }
        // The element under the pointer closed, as a tooltip or menu does: silent, as PointerReader is.
        catch (ElementNotAvailableException) { return null; }
        catch (COMException) { return null; }
    }

    private static ReadingTarget Unavailable(string id, Rect bounds, string message)
        => new($"unavailable:{id}", "", bounds, false, message, ReadingKind.Unavailable);
}
