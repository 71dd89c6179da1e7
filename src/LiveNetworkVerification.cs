namespace ScreenReaderTool;

using System.IO;

/// <summary>Writes a notice that the retired IP/network activation path is no longer used.</summary>
internal static class LiveNetworkVerification
{
    /// <summary>
    /// Makes no network call; each run overwrites the report with the same two notices.
    /// </summary>
    public static Task RunAsync()
    {
        File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, "verification-live-network.txt"), new[]
        {
            "INFO: IP/network activation is retired. Open NorriRia and activate with your school email.",
            "INFO: Use --verify-activation-ui for offline activation checks or --verify-live-license for an existing school licence."
        });
        return Task.CompletedTask;
    }
}
