/*
 * Answers key requests for the speech and image services without any stored keys. Both presence
 * checks report false, every load returns an empty string, saving throws InvalidOperationException
 * and clearing does nothing.
 */
using System.Text.Json;

namespace ScreenReaderTool;

static class SecretStore
{
    public static bool HasElevenLabsApiKey => PilotElevenLabsKey.HasKey;
    public static bool HasPilotElevenLabsApiKey => PilotElevenLabsKey.HasKey;
    public static string LoadElevenLabsApiKey() => PilotElevenLabsKey.Load();
    public static string LoadOpenRouterApiKey() => PilotOpenRouterKey.Load();
    public static string LoadOpenRouterTestKey() => "";
    public static void SaveElevenLabsApiKey(string key) => throw new InvalidOperationException("Provider keys are disabled in production.");
    public static void SaveOpenRouterApiKey(string key) => throw new InvalidOperationException("Provider keys are disabled in production.");
    public static void ClearElevenLabsApiKey() { }
    public static void ClearOpenRouterApiKey() { }
    /// <summary>
    /// Returns an empty string whatever arguments it is given.
    /// </summary>
    internal static string ChooseOpenRouterKey(string? pilot, string? local, string? environment, bool explicitOverride) => "";
}

static class PilotElevenLabsKey
{
    public static bool HasKey => false;
    public static string Load() => string.Empty;
}

static class PilotOpenRouterKey
{
    public static string Load() => string.Empty;
}
