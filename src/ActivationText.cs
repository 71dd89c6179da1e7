using System.Resources;

namespace ScreenReaderTool;

/// <summary>
/// Localized text for the activation flow.
/// </summary>
internal static class ActivationText
{
    private static readonly ResourceManager Resources = new(
        "ScreenReaderTool.ActivationStrings",
        typeof(ActivationText).Assembly);

    /// <summary>
    /// A missing resource returns the key itself, never null.
    /// </summary>
    public static string Get(string key) => Resources.GetString(key) ?? key;
}
