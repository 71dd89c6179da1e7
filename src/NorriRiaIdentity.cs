/*
 * Keeps the install identity and the device's secrets on disk. The constructor settles a GUID
 * install id in a machine-wide folder, reusing an older id from the data folder when one exists.
 * The other members read or write small files in the data folder. The device token and the pending
 * claim are encrypted for the current Windows user with ProtectedData, and writes go through a
 * temp file and a move.
 */
using System;
using System.IO;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ScreenReaderTool;

internal sealed class NorriRiaIdentity
{
    private readonly string _directory;
    public string InstallId { get; }
    public string LegacyInstallId { get; }

    public NorriRiaIdentity(string? directory = null, string? machineDirectory = null)
    {
        _directory = directory ?? AppPaths.DataDirectory;
        Directory.CreateDirectory(_directory);
        var legacy = Path.Combine(_directory, "install-id.txt");
        // An unreadable or non-GUID legacy file is ignored, which leaves LegacyInstallId null
        // until the end of the constructor.
        if (File.Exists(legacy) && Guid.TryParse(File.ReadAllText(legacy), out var oldId)) LegacyInstallId = oldId.ToString();
        var machine = machineDirectory ?? (directory != null || NorriRiaBuild.UseMock ? _directory : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NorriRia", "Identity"));
        Directory.CreateDirectory(machine);
        var identity = Path.Combine(machine, "install-id.txt");
        if (File.Exists(identity) && Guid.TryParse(File.ReadAllText(identity), out var value)) { InstallId = value.ToString(); }
        else
        {
            // A new id, or the legacy one so migrated installs keep their id, is written to a
            // uniquely named temp file and moved into place. If another process creates the file
            // first, the move fails and that file is kept. Reading the file back makes both
            // processes settle on the same id.
            var temporary = identity + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temporary, LegacyInstallId ?? Guid.NewGuid().ToString());
                try { File.Move(temporary, identity); }
                catch (IOException) when (File.Exists(identity)) { }
                if (!Guid.TryParse(File.ReadAllText(identity), out var accepted)) throw new InvalidOperationException("Installationsidentiteten er ugyldig.");
                InstallId = accepted.ToString();
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        // Without a legacy file, both ids are the same.
        if (LegacyInstallId == null) LegacyInstallId = InstallId;
    }

    public string? LoadUsername()
    {
        var path = Path.Combine(_directory, "norriria-username.txt");
        return File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8).Trim() : null;
    }

    public void SaveUsername(string username) =>
        AtomicWrite(Path.Combine(_directory, "norriria-username.txt"), Encoding.UTF8.GetBytes(username));

    public static bool IsSchoolEmail(string? value) =>
        value?.Length <= 254 && MailAddress.TryCreate(value, out var address) && address.Address == value && address.Host.Contains('.') &&
        !address.Host.EndsWith('.') && !value.Contains(' ') && !value.Contains('\r') && !value.Contains('\n');

    private static void AtomicWrite(string path, byte[] bytes)
    {
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // The move overwrites the target; if writing or moving fails, the finally removes the temp
        // file.
        try { File.WriteAllBytes(temporary, bytes); File.Move(temporary, path, true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    private void Save(string name, string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        // The plaintext bytes are cleared after encryption whether or not the write succeeds.
        try { AtomicWrite(Path.Combine(_directory, name), ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser)); }
        finally { Array.Clear(bytes); }
    }

    private string? Load(string name)
    {
        var path = Path.Combine(_directory, name);
        if (!File.Exists(path)) return null;
        // A device token that no longer decrypts for this user surfaces as AUTH_FAILED. Any other
        // file that fails to decrypt reads as absent.
        try
        {
            var bytes = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
            try { return Encoding.UTF8.GetString(bytes); } finally { Array.Clear(bytes); }
        }
        catch (CryptographicException) when (name == "norriria-device.bin")
        {
            throw new NorriRiaApiException("AUTH_FAILED");
        }
        catch (CryptographicException) { return null; }
    }

    public string? LoadDeviceToken() => Load("norriria-device.bin");
    public void SaveDeviceToken(string token)
    {
        if (string.IsNullOrWhiteSpace(token)) throw new ArgumentException();
        Save("norriria-device.bin", token);
    }
    public void ClearDeviceToken()
    {
        var path = Path.Combine(_directory, "norriria-device.bin");
        if (File.Exists(path)) File.Delete(path);
    }

    public void SaveActivatedDevice(BootstrapResponse response)
    {
        // Only an activated response with a non-blank token of at most 4096 characters is
        // accepted. The pending claim is cleared only after the token is stored.
        if (response.Status != "activated" || string.IsNullOrWhiteSpace(response.DeviceToken) || response.DeviceToken.Length > 4096)
            throw new NorriRiaApiException("CLIENT_UPDATE_REQUIRED");
        SaveDeviceToken(response.DeviceToken!);
        ClearPendingClaim();
    }

    public static bool IsRejectedDevice(NorriRiaApiException error) =>
        error.HttpStatusCode == 401 && error.Code == "AUTH_FAILED" ||
        error.HttpStatusCode == 403 && error.Code == "DEVICE_REVOKED";

    public void SavePendingClaim(ClaimResponse claim) =>
        Save("norriria-claim.bin", JsonSerializer.Serialize(claim, ContractJson.Options));
    public ClaimResponse? LoadPendingClaim()
    {
        var value = Load("norriria-claim.bin");
        if (value == null) return null;
        // A claim that decrypts but holds invalid JSON reads as no pending claim.
        try { return JsonSerializer.Deserialize<ClaimResponse>(value, ContractJson.Options); }
        catch (JsonException) { return null; }
    }
    public void ClearPendingClaim()
    {
        var path = Path.Combine(_directory, "norriria-claim.bin");
        if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>
    /// Reports the assembly version in three parts, with a fixed fallback when it has none.
    /// </summary>
    public InstallRequest Request => new() { InstallId = InstallId, ClientVersion = typeof(App).Assembly.GetName().Version?.ToString(3) ?? "1.6.0" };
}
