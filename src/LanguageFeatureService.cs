using System.Diagnostics;

namespace ScreenReaderTool;

/// <summary>Installs the Danish Windows OCR language (a Windows capability) in a console that asks for administrator rights.</summary>
internal sealed class LanguageFeatureService
{
    /// <summary>
    /// The wildcard matches any version of the Danish OCR capability. Read-Host keeps the elevated
    /// console open until the result has been read. The runas verb needs UseShellExecute.
    /// </summary>
    private const string Install =
        "$added = Get-WindowsCapability -Online -Name 'Language.OCR~~~da-DK~*' | Add-WindowsCapability -Online; " +
        "if ($added) { Write-Host 'Dansk tekstgenkendelse er installeret. Genstart NorriRia.' }; Read-Host 'Tryk Enter for at lukke'";

    /// <summary>Starts the install; throws when Windows refuses it or the user declines the elevation.</summary>
    public void StartElevatedInstall() => Process.Start(new ProcessStartInfo("powershell.exe",
        ["-NoProfile", "-Command", Install])
    {
        UseShellExecute = true,
        Verb = "runas"
    })?.Dispose();
}
