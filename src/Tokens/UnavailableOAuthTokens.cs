/*
 * An IOAuthTokens that never contacts a server. Each operation checks its arguments and
 * cancellation, then completes at once with a refusal of kind Unavailable.
 */
using Jalronor.Sdk.Desktop.OAuth.Settings;

namespace Jalronor.Sdk.Desktop.OAuth.Tokens;


public sealed class UnavailableOAuthTokens : IOAuthTokens
{
    public Task<OAuthOutcome> ObtainAsync(
        OAuthClientSettings settings,
        OAuthSecrets secrets,
        IProgress<OAuthDeviceCode>? deviceCode,
        CancellationToken cancellationToken )
    {
        ArgumentNullException.ThrowIfNull( settings );
        ArgumentNullException.ThrowIfNull( secrets );
        cancellationToken.ThrowIfCancellationRequested();
        // Holding no token, this outcome gives OAuthTokenKeeper.ObtainAsync nothing to keep.
        return Task.FromResult( OAuthOutcome.Refused( OAuthRefusal.Unavailable ) );
    }


    public Task<OAuthOutcome> RefreshAsync(
        OAuthClientSettings settings,
        OAuthSecrets secrets,
        OAuthToken token,
        CancellationToken cancellationToken )
    {
        ArgumentNullException.ThrowIfNull( settings );
        ArgumentNullException.ThrowIfNull( secrets );
        ArgumentNullException.ThrowIfNull( token );
        cancellationToken.ThrowIfCancellationRequested();
        // Only a ServerRefused refusal makes the keeper discard the stored token, so this
        // Unavailable refusal is passed back and the stored token stays.
        return Task.FromResult( OAuthOutcome.Refused( OAuthRefusal.Unavailable ) );
    }


    public Task<OAuthDiscovery> DiscoverAsync( Uri issuer, CancellationToken cancellationToken )
    {
        ArgumentNullException.ThrowIfNull( issuer );
        cancellationToken.ThrowIfCancellationRequested();
        // Discovery reports the refusal through its Failure field, not by throwing.
        return Task.FromResult( new OAuthDiscovery { Failure = new OAuthFailure { Refusal = OAuthRefusal.Unavailable } } );
    }
}
