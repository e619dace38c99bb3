namespace Jalronor.Sdk.Desktop.OAuth.Settings;

/// <summary>
/// The OAuth 2.0 flow a client obtains a token by.
/// </summary>
public enum OAuthFlow
{
    /// <summary>The authorization code grant, via an issuer's authorization endpoint and browser.</summary>
    AuthorizationCode,

    /// <summary>The client credentials grant, against the client's own credentials alone.</summary>
    ClientCredentials,

    /// <summary>The device authorization grant, for a client that cannot show a browser.</summary>
    DeviceCode,

    /// <summary>The resource owner password credentials grant — deprecated by OAuth 2.0 Security Best Current Practice.</summary>
    Password,

    /// <summary>The implicit grant — deprecated by OAuth 2.0 Security Best Current Practice.</summary>
    Implicit
}
