/*
 * Holds voice and reading preferences and reads or writes them as key=value lines in the settings
 * file. A missing file, unknown keys and malformed lines all leave the defaults in place.
 */
namespace ScreenReaderTool;

internal sealed class ProgramSettings
{
    public static ProgramSettings Load() => FromLines(File.Exists(AppPaths.SettingsFile) ? File.ReadAllLines(AppPaths.SettingsFile) : []);
    internal static ProgramSettings FromLines(IEnumerable<string> lines)
    {
        var settings = new ProgramSettings();
        foreach (var line in lines)
        {
            // Lines with no '=' or an empty key are skipped. Splitting at the first '=' keeps any
            // later '=' in the value, and a repeated key keeps its last value.
            var index = line.IndexOf('='); if (index <= 0) continue;
            var key = line[..index]; var value = line[(index + 1)..];
            if (key.Equals("ElevenLabsVoiceId", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(value)) settings.ElevenLabsVoiceId = value;
            else if (key.Equals("ElevenLabsVoiceName", StringComparison.OrdinalIgnoreCase)) settings.ElevenLabsVoiceName = value;
            else if (key.Equals("ReadAfterSpellingCorrection", StringComparison.OrdinalIgnoreCase) && bool.TryParse(value, out var readingEnabled)) settings.ReadAfterSpellingCorrection = readingEnabled;
            else if (key.Equals("ElevenLabsPacingMode", StringComparison.OrdinalIgnoreCase)) settings.ElevenLabsPacingMode = value is "slow" or "fast" ? value : "normal";
        }
        return settings;
    }
    /// <summary>
    /// Booleans are written as True or False, which bool.TryParse reads back.
    /// </summary>
    public void Save() => File.WriteAllLines(AppPaths.SettingsFile, ["ElevenLabsVoiceId=" + ElevenLabsVoiceId, "ElevenLabsVoiceName=" + ElevenLabsVoiceName, "ElevenLabsPacingMode=" + ElevenLabsPacingMode, "ReadAfterSpellingCorrection=" + ReadAfterSpellingCorrection]);
    public string ElevenLabsVoiceId { get; set; } = "EU14UTtflRFtOAuWCuVe";
    public string ElevenLabsVoiceName { get; set; } = "Personlig dansk stemme";
    public string ElevenLabsPacingMode { get; set; } = "normal";
    public bool ReadAfterSpellingCorrection { get; set; } = true;
}
