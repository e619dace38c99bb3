namespace Jalronor.Sdk.Desktop.OAuth.Settings;

/// <summary>
/// A field of the OAuth client's settings, for naming which one was refused.
/// </summary>
public enum OAuthField
{
    /// <summary>
    /// Names the field a refusal points at, paired with an OAuthFieldRefusalReason.
    /// </summary>
    Issuer,
    AuthorizationEndpoint,
    TokenEndpoint,
    DeviceAuthorizationEndpoint,
    ClientId,
    Username,
    RedirectPort
}
