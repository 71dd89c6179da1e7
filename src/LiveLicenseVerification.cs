/*
 * Runs a live licence check for an already enrolled device. It reads the API base URL from the
 * config file beside the executable, loads the stored device token and sends one heartbeat. It
 * writes the PASS, FAIL, PENDING and INFO lines to verification-live-license.txt in the finally
 * block. Exit code 1 marks a failed check or exception, and 2 marks that no device is enrolled.
 */
namespace ScreenReaderTool;

using System.IO;
using System.Text.Json;

internal static class LiveLicenseVerification
{
    public static async Task RunAsync()
    {
        var lines = new List<string> { "UTC: " + DateTimeOffset.UtcNow.ToString("O") };
        // The heartbeat runs under this 45-second token. A timeout ends in the generic catch as a
        // FAIL.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(45));
        try
        {
            using var config = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "norriria.config.json")));
            var raw = config.RootElement.GetProperty("api_base_url").GetString();
            using var api = new NorriRiaApiClient(raw);
            var identity = new NorriRiaIdentity();
            var credential = identity.LoadDeviceToken();
            if (credential is not null)
            {
                var heartbeat = await api.HeartbeatAsync(identity.Request, credential, timeout.Token);
                // Passes only when the school name is non-blank and the status is exactly "active"
                // or "trial". The label records no returned values.
                Mark(!string.IsNullOrWhiteSpace(heartbeat.SchoolName) && heartbeat.SchoolStatus is "active" or "trial", "Authenticated live heartbeat returns linked school name and status; values omitted", ref lines);
                // Re-reads the token after the heartbeat, so a lookup that replaced or cleared the
                // stored token is reported as FAIL.
                Mark(identity.LoadDeviceToken() == credential, "License lookup leaves stored device token unchanged", ref lines);
            }
            else
            {
                lines.Add("PENDING: No enrolled device available to check school metadata");
                Environment.ExitCode = 2;
            }
            if (credential is null) lines.Add("INFO: Start the app and enter a school email to check trial activation; no anonymous installation is created by this diagnostic.");
        }
        catch (NorriRiaApiException ex) { lines.Add("FAIL: License metadata code=" + ex.Code); Environment.ExitCode = 1; }
        catch { lines.Add("FAIL: License verification; raw responses and credentials omitted"); Environment.ExitCode = 1; }
        finally { File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, "verification-live-license.txt"), lines); }
    }

    /// <summary>
    /// Only ever raises the exit code to 1. A later passing check does not reset it.
    /// </summary>
    static void Mark(bool ok, string label, ref List<string> lines)
    {
        lines.Add((ok ? "PASS: " : "FAIL: ") + label);
        if (!ok) Environment.ExitCode = 1;
    }
}
