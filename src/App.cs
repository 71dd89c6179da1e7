using System.Windows;

namespace ScreenReaderTool;

/// <summary>
/// The WPF application that hosts NorriRia's toolbar and windows.
/// </summary>
internal sealed class App : Application
{
}
