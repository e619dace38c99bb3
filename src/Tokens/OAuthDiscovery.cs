namespace Jalronor.Sdk.Desktop.OAuth.Tokens;

/// <summary>
/// A resolved provider document: every endpoint the caller asked for, or a refusal.
/// </summary>
public sealed record OAuthDiscovery
{
    /// <summary>
    /// Meant to hold either Endpoints or Failure; nothing here enforces that only one is set.
    /// </summary>
    public OAuthEndpoints? Endpoints { get; init; }

    public OAuthFailure? Failure { get; init; }
}

/// <summary>
/// The endpoints the provider actually serves, resolved from discovery.
/// Null means the provider does not offer that grant — absent, not an error.
/// </summary>
public sealed record OAuthEndpoints
{
    public Uri? AuthorizationEndpoint { get; init; }

    /// <summary>
    /// Each endpoint is null independently, so check the one a grant needs before using it.
    /// </summary>
    public Uri? TokenEndpoint { get; init; }

    public Uri? DeviceAuthorizationEndpoint { get; init; }
}
