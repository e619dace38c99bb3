namespace Jalronor.Sdk.Desktop.OAuth.Settings;

/// <summary>
/// The secret names an OAuth client involves — <see cref="Token"/> the issuer hands back, and
/// <see cref="ClientSecret"/>/<see cref="Password"/> the client reads from a secrets store rather
/// than carry on the settings record.
/// </summary>
public static class OAuthSecretNames
{
    /// <summary>The secret the client presents as its own credential.</summary>
    public const string ClientSecret = "oauth-client-secret";

    /// <summary>The secret named for a client that signs in with its owner's password.</summary>
    public const string Password = "oauth-password";

    /// <summary>The bearer token an issuer returns.</summary>
    public const string Token = "oauth-token";
}
