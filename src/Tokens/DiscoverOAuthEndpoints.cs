namespace Jalronor.Sdk.Desktop.OAuth.Tokens;

using Jalronor.Sdk.Application.Handlers;
using Jalronor.Sdk.Application.Queries;

/// <summary>Discovers an issuer's endpoints through its discovery document.</summary>
/// <param name="Issuer">The issuer URL.</param>
public sealed record DiscoverOAuthEndpoints(Uri Issuer) : IQuery<OAuthDiscovery>;

/// <inheritdoc cref="DiscoverOAuthEndpoints"/>
internal sealed class DiscoverOAuthEndpointsHandler : IQueryHandler<DiscoverOAuthEndpoints, OAuthDiscovery>
{
    readonly IOAuthTokens _tokens;

    /// <summary>Initializes a new instance of the <see cref="DiscoverOAuthEndpointsHandler"/> class with the tokens it serves.</summary>
    /// <param name="tokens">The OAuth token keeper.</param>
    public DiscoverOAuthEndpointsHandler(IOAuthTokens tokens) => _tokens = tokens;

    /// <inheritdoc />
    public Task<OAuthDiscovery> HandleAsync(DiscoverOAuthEndpoints query, CancellationToken cancellationToken)
    {
        // Only the query is checked here; a null Issuer is passed through as is.
        ArgumentNullException.ThrowIfNull(query);
        // Discovery is delegated entirely to the token keeper; this handler adds only the null
        // check.
        return _tokens.DiscoverAsync(query.Issuer, cancellationToken);
    }
}
