using Jalronor.Sdk.Application.Handlers;
using Jalronor.Sdk.Application.Queries;

namespace Jalronor.Sdk.Desktop.OAuth.Tokens;

/// <summary>The kept token in a slot. <see cref="ObtainOAuthToken"/> is the one that logs in and says what we came away with.</summary>
public sealed record GetKeptOAuthToken(OAuthTokenSlot Slot) : IQuery<OAuthToken>;

/// <summary>Handles the <see cref="GetKeptOAuthToken"/>, <see cref="ObtainOAuthToken"/> and <see cref="ForgetOAuthToken"/> seams: each delegates to the <see cref="OAuthTokenKeeper"/>.</summary>
internal sealed class KeptOAuthTokenHandler(OAuthTokenKeeper keeper)
        : IQueryHandler<GetKeptOAuthToken, OAuthToken>, ICommandHandler<ObtainOAuthToken, OAuthOutcome>, ICommandHandler<ForgetOAuthToken> {
    /// <summary>
    /// Passes the slot straight to the keeper; whatever the keeper does when the slot holds no
    /// token comes back to the caller unchanged.
    /// </summary>
    public Task<OAuthToken> HandleAsync(GetKeptOAuthToken query, CancellationToken cancellationToken) {
        ArgumentNullException.ThrowIfNull(query);
        return keeper.KeptAsync(query.Slot, cancellationToken);
    }

    public Task<OAuthOutcome> HandleAsync(ObtainOAuthToken command, CancellationToken cancellationToken) {
        ArgumentNullException.ThrowIfNull(command);
        // Only the slot, settings, secrets and device code reach the keeper, so any other member
        // added to the command is dropped here.
        return keeper.ObtainAsync(command.Slot, command.Settings, command.Secrets, command.DeviceCode, cancellationToken);
    }

    /// <summary>Handles the <see cref="ForgetOAuthToken"/> seam: delegates to the <see cref="OAuthTokenKeeper"/>.</summary>
    public Task HandleAsync(ForgetOAuthToken command, CancellationToken cancellationToken) {
        // A null command throws before the keeper is called, so nothing is forgotten.
        ArgumentNullException.ThrowIfNull(command);
        return keeper.ForgetAsync(command.Slot, cancellationToken);
    }
}

/// <summary>One kept token, as a record.</summary>
internal sealed record KeptToken
{
    public string AccessToken { get; init; }
    public string RefreshToken { get; init; }
    public string TokenType { get; init; }
    /// <summary>
    /// Null leaves the expiry unknown.
    /// </summary>
    public DateTimeOffset? ExpiresAt { get; init; }
    public string Scope { get; init; }
    public string IdentityToken { get; init; }
    /// <summary>
    /// The same list instance is shared when a copy is made with a with-expression, so a change to
    /// it shows in both records.
    /// </summary>
    public List<OAuthClaim> Claims { get; init; }
}
