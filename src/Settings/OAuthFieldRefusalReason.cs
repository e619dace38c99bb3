namespace Jalronor.Sdk.Desktop.OAuth.Settings;

/// <summary>
/// Why a field of the OAuth client's settings was refused.
/// </summary>
public enum OAuthFieldRefusalReason
{
    /// <summary>
    /// Each reason is reported with the OAuthField it concerns.
    /// </summary>
    Required,
    NotAnAddress,
    NotSecure,
    PortOutOfRange
}
