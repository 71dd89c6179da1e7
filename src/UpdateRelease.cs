namespace ScreenReaderTool;

/// <summary>
/// One release of NorriRia as the update manifest describes it (snake_case JSON, see <see cref="UpdateClient"/>).
/// </summary>
internal sealed class UpdateRelease
{
    public string VersionText { get; set; } = "";
    public string MinimumVersionText { get; set; } = "";
    public string FileName { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
    public string DownloadUrl { get; set; } = "";
    public bool Mandatory { get; set; }
}
