namespace Jalronor.Sdk.Desktop.OAuth.Settings;

/// <summary>
/// How a client presents its secret at a token endpoint.
/// </summary>
public enum OAuthSecretPlacement
{
    /// <summary>The body's <c>client_secret</c> parameter — <c>client_secret_post</c>.</summary>
    Body,

    /// <summary>The <c>Authorization</c> header's Basic scheme — <c>client_secret_basic</c>.</summary>
    BasicHeader
}
