/*
 * Declares three private structs nested in MainWindow, one per kind of verification run, each
 * holding only a list of report lines, with LayoutKind.Auto leaving field order to the runtime.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;
using BrushColor = System.Windows.Media.Color;
using BrushConverter = System.Windows.Media.BrushConverter;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;
using Path = System.IO.Path;

namespace ScreenReaderTool;

internal sealed partial class MainWindow : Window
{
    [StructLayout(LayoutKind.Auto)]
    private struct VerificationStatus
    {
        /// <summary>
        /// As a struct field this starts null, so a list must be assigned before any line is added.
        /// </summary>
        public List<string> report;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct ReadingQualityVerificationRun
    {
        public List<string> report;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct DirectSpellcheckVerificationRun
    {
        public List<string> report;
    }
}
