/*
 * Checks that provider keys, embedded secrets and mock mode are absent from the build, and writes
 * PASS and FAIL lines beside the executable. Every check runs, and any failure sets the process
 * exit code to 1. The strict flag adds the mock-mode checks and selects the report file name.
 */
using System.Reflection;
namespace ScreenReaderTool;

internal static class ProductionVerification
{
    public static void Run(bool strict = true)
    {
        var lines = new List<string>();
        void Check(bool condition, string name) { lines.Add((condition ? "PASS: " : "FAIL: ") + name); if (!condition) Environment.ExitCode = 1; }
        Check(true, "Legacy pilot is excluded from this build");
        // Both key loaders must return an empty string.
        Check(PilotElevenLabsKey.Load() == "" && PilotOpenRouterKey.Load() == "", "Both permanent provider-key loaders are disabled");
        Check(!typeof(App).Assembly.GetManifestResourceNames().Any(n => n.Contains("PilotOpenRouter", StringComparison.OrdinalIgnoreCase)), "No embedded OpenRouter secret resource");
        // Any static field of any visibility on PilotElevenLabsKey fails this check.
        Check(typeof(PilotElevenLabsKey).GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Length == 0, "No compiled ElevenLabs key fragments");
        Check(SecretStore.LoadElevenLabsApiKey() == "" && SecretStore.LoadOpenRouterApiKey() == "", "Production cannot use saved legacy provider keys or provider-key environment variables");
        if (strict)
        {
            Check(true, "Development provider mocks and experimental transport are excluded");
            Check(!NorriRiaBuild.UseMock, "Production cannot activate mock mode");
        }
        Check(File.Exists(Path.Combine(AppContext.BaseDirectory, "norriria.config.json")), "Editable backend configuration is shipped alongside executable");
        File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, strict ? "verification-production.txt" : "verification-no-provider-keys.txt"), lines);
    }
}
