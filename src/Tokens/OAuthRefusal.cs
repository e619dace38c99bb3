namespace Jalronor.Sdk.Desktop.OAuth.Tokens;

/// <summary>
/// Why an <see cref="IOAuthTokens"/> call refused to produce a token or an endpoint.
/// </summary>
public enum OAuthRefusal
{
    /// <summary>The sign-in was abandoned.</summary>
    Abandoned,

    /// <summary>The port a redirect named is already in use.</summary>
    PortInUse,

    /// <summary>The issuer refused the request.</summary>
    ServerRefused,

    /// <summary>The issuer could not be reached.</summary>
    Unreachable,

    /// <summary>The issuer's metadata could not be discovered.</summary>
    DiscoveryRefused,

    /// <summary>Nothing is available to obtain a token from.</summary>
    Unavailable
}
