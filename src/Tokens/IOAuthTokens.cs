using Jalronor.Sdk.Desktop.OAuth.Settings;

namespace Jalronor.Sdk.Desktop.OAuth.Tokens;

/// <summary>
/// Obtains and refreshes tokens for a client's settings, and discovers an issuer's endpoints.
/// </summary>
public interface IOAuthTokens
{
    /// <summary>
    /// Obtains an <see cref="OAuthToken"/> for <paramref name="settings"/> by the client's flow.
    /// </summary>
    /// <param name="deviceCode">
    /// Progress reports the device code an issuer grants, while a device authorization flow waits on
    /// the owner acting on it.
    /// </param>
    /// <returns>The obtained token, or the refusal.</returns>
    Task<OAuthOutcome> ObtainAsync(
        OAuthClientSettings settings,
        OAuthSecrets secrets,
        IProgress<OAuthDeviceCode> deviceCode,
        CancellationToken cancellationToken);

    /// <summary>
    /// Exchanges <paramref name="token"/> for a fresh one, by the token endpoint's refresh grant.
    /// </summary>
    /// <param name="token">The token the issuer's refresh grant starts from.</param>
    /// <returns>The refreshed token, or the refusal.</returns>
    Task<OAuthOutcome> RefreshAsync(
        OAuthClientSettings settings,
        OAuthSecrets secrets,
        OAuthToken token,
        CancellationToken cancellationToken);

    /// <summary>
    /// Discovers <paramref name="issuer"/>'s endpoints from its metadata document.
    /// </summary>
    /// <returns>The discovered endpoints, or why discovery was refused.</returns>
    Task<OAuthDiscovery> DiscoverAsync(Uri issuer, CancellationToken cancellationToken);
}
