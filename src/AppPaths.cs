namespace ScreenReaderTool;

/// <summary>
/// Where NorriRia keeps its per-user data: the settings, the identity and the usage outbox.
/// </summary>
internal static class AppPaths
{
    public static string DataDirectory
    {
        get
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "NorriRia");
            Directory.CreateDirectory(path);
            return path;
        }
    }

    public static string SettingsFile => Path.Combine(DataDirectory, "settings.txt");
}
