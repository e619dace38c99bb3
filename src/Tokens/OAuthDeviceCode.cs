namespace Jalronor.Sdk.Desktop.OAuth.Tokens;

/// <summary>
/// Returned by the device-authorization endpoint, for the case where the browser is not on this
/// machine.
/// </summary>
public sealed record OAuthDeviceCode
{
    /// <summary>
    /// The user types this code at VerificationUri on the other device.
    /// </summary>
    public required string UserCode { get; init; }

    public required Uri VerificationUri { get; init; }

    // Prefilled with its own code where the authorization server chose to offer it.
    public Uri? VerificationUriComplete { get; init; }

    /// <summary>
    /// An absolute instant, so no issued-at time is needed to judge expiry.
    /// </summary>
    public required DateTimeOffset ExpiresAt { get; init; }
}
