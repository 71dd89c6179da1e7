using System.Security.Cryptography;
using System.Text.Json;

namespace ScreenReaderTool;

/// <summary>
/// Looks for a newer NorriRia release in the manifest named by update_url in norriria.config.json, downloads its
/// MSI and checks it against the manifest's size and SHA-256.
/// </summary>
internal static class UpdateClient
{
    public static Uri ManifestUri()
    {
        using var config = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "norriria.config.json")));
        var text = config.RootElement.GetProperty("update_url").GetString();
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || (uri.Scheme != "https" && (uri.Scheme != "http" || !uri.IsLoopback)))
            throw new InvalidOperationException("update_url skal være en HTTPS-adresse.");
        return uri;
    }

    /// <summary>The release in the manifest when it is newer than <paramref name="current"/> and
    /// <paramref name="current"/> meets its minimum version; otherwise null.</summary>
    public static async Task<UpdateRelease?> CheckAsync(HttpClient http, Uri manifest, Version current, CancellationToken cancellation)
    {
        var release = JsonSerializer.Deserialize<UpdateRelease>(await http.GetStringAsync(manifest, cancellation), ContractJson.Options);
        return release is not null && ParseVersion(release.VersionText) is { } version && version > current &&
            (ParseVersion(release.MinimumVersionText) ?? new Version(0, 0, 0)) <= current ? release : null;
    }

    /// <summary>Downloads the release's MSI into <paramref name="directory"/>; returns its path, or null (and keeps
    /// nothing) when the file does not match the release's size and SHA-256.</summary>
    public static async Task<string?> DownloadAsync(HttpClient http, UpdateRelease release, string directory, CancellationToken cancellation)
    {
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, Path.GetFileName(release.FileName));
        if (VerifyInstaller(release, path)) return path;
        var part = path + ".part";
        try
        {
            using (var response = await http.GetAsync(release.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellation))
            {
                response.EnsureSuccessStatusCode();
                await using var source = await response.Content.ReadAsStreamAsync(cancellation);
                await using var target = File.Create(part);
                var buffer = new byte[81920];
                long total = 0;
                int count;
                while ((count = await source.ReadAsync(buffer, cancellation)) > 0)
                {
                    if ((total += count) > release.Size) return null;
                    await target.WriteAsync(buffer.AsMemory(0, count), cancellation);
                }
            }
            if (!VerifyInstaller(release, part)) return null;
            File.Move(part, path, true);
            return path;
        }
        finally
        {
            if (File.Exists(part)) File.Delete(part);
        }
    }

    public static bool VerifyInstaller(UpdateRelease release, string packagePath)
    {
        var file = new FileInfo(packagePath);
        if (!file.Exists || file.Length != release.Size) return false;
        using var stream = file.OpenRead();
        return Convert.ToHexString(SHA256.HashData(stream)).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    private static Version? ParseVersion(string? text) => Version.TryParse(text, out var version) ? version : null;
}
