/*
 * Identifies where a token lives: Name keys the keeper's in-memory copy and its gate, and
 * SecretKey, when set, is where the token is persisted.
 */
using Jalronor.Sdk.Desktop.OAuth.Settings;
using Jalronor.Sdk.Desktop.Projects;
using Jalronor.Sdk.Domain.Identifiers;

namespace Jalronor.Sdk.Desktop.OAuth.Tokens;

public sealed record OAuthTokenSlot
{

    public required string Name { get; init; }

    public string? SecretKey { get; init; }


    public static OAuthTokenSlot Of( SavedProjectSecrets secrets, SavedProjectId project, string secretName = OAuthSecretNames.Token )
    {
        ArgumentNullException.ThrowIfNull( secrets );
        // Name depends only on the project, so slots built with different secretName values share
        // one in-memory token and gate.
        return new OAuthTokenSlot { Name = NameOf( project ), SecretKey = secrets.KeyOf( project, secretName ) };
    }


    public static string NameOf( SavedProjectId project ) => Identifier.ToCanonicalString( project );
}
