using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;

namespace ScreenReaderTool;

/// <summary>
/// Hands a checked MSI to Windows Installer. The client starts a copy of itself in the --apply-update helper mode
/// and exits; the helper waits for the client to end, runs msiexec and starts the client again if it did not install.
/// </summary>
internal static class UpdateInstallLauncher
{
    public const string HelperFlag = "--apply-update";
    private const int HelperWaitSeconds = 120;

    public static ProcessStartInfo InstallerStart(string packagePath, string logPath)
    {
        var start = new ProcessStartInfo("msiexec.exe") { UseShellExecute = true, Verb = "runas" };
        foreach (var argument in new[] { "/i", packagePath, "/passive", "/norestart", "/l*v", logPath, "NORRIRIA_AUTORESTART=1" })
            start.ArgumentList.Add(argument);
        return start;
    }

    public static ProcessStartInfo HelperStart(string helperPath, string clientPath, string packagePath, UpdateRelease release, int processId, int waitSeconds)
    {
        var start = new ProcessStartInfo(helperPath) { UseShellExecute = false };
        foreach (var argument in new[]
        {
            HelperFlag, processId.ToString(CultureInfo.InvariantCulture), waitSeconds.ToString(CultureInfo.InvariantCulture),
            clientPath, packagePath, release.VersionText, release.Size.ToString(CultureInfo.InvariantCulture), release.Sha256
        })
            start.ArgumentList.Add(argument);
        return start;
    }

    /// <summary>Copies the running program out of its install folder (which the MSI replaces) and starts the copy
    /// as the helper for this process.</summary>
    public static void Start(UpdateRelease release, string packagePath)
    {
        var client = Environment.ProcessPath ?? throw new InvalidOperationException("NorriRia kender ikke sin egen programfil.");
        var helperDirectory = Path.Combine(AppPaths.DataDirectory, "update-helper");
        Directory.CreateDirectory(helperDirectory);
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory))
            File.Copy(file, Path.Combine(helperDirectory, Path.GetFileName(file)), true);
        using var helper = Process.Start(HelperStart(Path.Combine(helperDirectory, Path.GetFileName(client)), client, packagePath, release, Environment.ProcessId, HelperWaitSeconds));
    }

    /// <summary>The helper mode: App.Main hands it the command line when its first argument is --apply-update.
    /// Returns the process exit code.</summary>
    public static int ApplyUpdate(IReadOnlyList<string> args)
    {
        if (ReadHelperArguments(args) is not { } request) return 2;
        try
        {
            using var client = Process.GetProcessById(request.ProcessId);
            if (!client.WaitForExit(TimeSpan.FromSeconds(request.WaitSeconds))) return 1;
        }
        catch (ArgumentException)
        {
            // The client has already exited.
        }
        var installed = false;
        if (UpdateClient.VerifyInstaller(request.Release, request.PackagePath))
        {
            try
            {
                using var installer = Process.Start(InstallerStart(request.PackagePath, Path.ChangeExtension(request.PackagePath, ".log")));
                installer?.WaitForExit();
                installed = installer?.ExitCode is 0 or 3010;
            }
            catch (Win32Exception)
            {
                // The pupil declined the Windows Installer prompt; the old version starts again.
            }
            if (installed)
            {
                try { File.Delete(request.PackagePath); } catch (IOException) { }
                return 0; // The MSI starts NorriRia again itself (NORRIRIA_AUTORESTART=1).
            }
        }
        try
        {
            using var restarted = Process.Start(new ProcessStartInfo(request.ClientPath) { UseShellExecute = false });
        }
        catch (Win32Exception)
        {
            return 1;
        }
        return 1;
    }

    internal static (int ProcessId, int WaitSeconds, string ClientPath, string PackagePath, UpdateRelease Release)? ReadHelperArguments(IReadOnlyList<string> args)
    {
        if (args.Count != 8 || args[0] != HelperFlag ||
            !int.TryParse(args[1], NumberStyles.None, CultureInfo.InvariantCulture, out var processId) ||
            !int.TryParse(args[2], NumberStyles.None, CultureInfo.InvariantCulture, out var waitSeconds) ||
            !long.TryParse(args[6], NumberStyles.None, CultureInfo.InvariantCulture, out var size))
            return null;
        return (processId, waitSeconds, args[3], args[4], new UpdateRelease { VersionText = args[5], Size = size, Sha256 = args[7], FileName = Path.GetFileName(args[4]) });
    }
}
