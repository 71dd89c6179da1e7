/*
 * Decides how the client starts, either from a stored device token or by activating the stored
 * school username with the server.
 */
namespace ScreenReaderTool;

internal static class VerificationAccess {
    public static async Task<BootstrapResponse> ResolveAsync(INorriRiaApiClient api, NorriRiaIdentity identity, CancellationToken token) {
        // A saved device token short-circuits everything, so no username check or network call
        // happens.
        if (identity.LoadDeviceToken() is not null)
            return new BootstrapResponse { Mode = "active", Controls = new ClientControls() };
        var username = identity.LoadUsername();
        if (!NorriRiaIdentity.IsSchoolEmail(username))
            throw new NorriRiaApiException("INVALID_USERNAME", default, false, default, null);
        var activation = await api.ActivateAsync(new ActivationRequest { Username = username, InstallId = identity.InstallId, DeviceName = Environment.MachineName }, token);
        // Only an activated status stores the token; pending throws, and any other status falls
        // through to the access context without saving one.
        if (activation.Status == "activated")
            identity.SaveDeviceToken(activation.DeviceToken);
        if (activation.Status == "pending")
            throw new NorriRiaApiException("AUTH_FAILED", default, false, default, null);
        return activation.AccessContext();
    }
}
