using Jalronor.Sdk.Desktop.Projects;

namespace Jalronor.Sdk.Desktop.OAuth.Settings;

/// <summary>
/// The two things someone was asked for that are not addresses: the client secret a
/// provider hands out to an application, and the password behind the user name of the
/// password grant. Neither is shown by <see cref="ToString"/>.
/// </summary>
public sealed record OAuthSecrets
{
    public static OAuthSecrets None { get; } = new OAuthSecrets();

    public string? ClientSecret { get; init; }

    public string? Password { get; init; }

    /// <summary>
    /// Whatever is on file for a project, in one read.
    /// </summary>
    public static async Task<OAuthSecrets> ReadAsync(
        SavedProjectSecrets secrets,
        SavedProjectId project,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(secrets);

        return new OAuthSecrets
        {
            ClientSecret = await secrets.ReadAsync(project, OAuthSecretNames.ClientSecret, cancellationToken)
                .ConfigureAwait(false),
            Password = await secrets.ReadAsync(project, OAuthSecretNames.Password, cancellationToken)
                .ConfigureAwait(false),
        };
    }

    /// <summary>
    /// Prints only whether each secret is present, so logging the record never writes a secret out.
    /// </summary>
    public override string ToString()
    {
        return $"{nameof(OAuthSecrets)} {{ {nameof(ClientSecret)} = {(ClientSecret is null ? "none" : "***")}, "
            + $"{nameof(Password)} = {(Password is null ? "none" : "***")} }}";
    }
}
