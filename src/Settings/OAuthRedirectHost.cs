namespace Jalronor.Sdk.Desktop.OAuth.Settings;

/// <summary>
/// The host an authorization-code flow's redirect endpoint binds to.
/// </summary>
public enum OAuthRedirectHost
{
    /// <summary>The loopback IP literal 127.0.0.1.</summary>
    Loopback,

    /// <summary>"localhost".</summary>
    Localhost
}
