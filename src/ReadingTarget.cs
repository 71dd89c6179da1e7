/*
 * Immutable records describing text to read aloud, with its screen bounds, its reading kind and
 * optional accessibility-related bounds.
 */
using System.Windows;

namespace ScreenReaderTool;

sealed record ReadingTarget(string Identity, string Text, Rect Bounds, bool Continuous, string Method, ReadingKind Kind = ReadingKind.Sentence, DirectReadingSequence? Sequence = null);
sealed record AccessibleReading(ReadingTarget Target, bool SuppressOcr, Rect? MenuBounds = null, bool VisibleOnly = false, Rect? DocumentBounds = null);
