using System.Collections.Concurrent;
using System.Text.Json;
using Jalronor.Sdk.Desktop.Storage;
using Jalronor.Sdk.Desktop.OAuth.Settings;
using Jalronor.Sdk.Desktop.OAuth.Waits;

namespace Jalronor.Sdk.Desktop.OAuth.Tokens;

/// <summary>
/// Holds one token per slot name, read from memory first and then from the secret store; all
/// renewals and discards for a name run under one gate.
/// </summary>
public sealed class OAuthTokenKeeper
{

    /// <summary>
    /// A token due to expire within this margin is renewed instead of handed out, so it does not
    /// lapse while a request is in flight.
    /// </summary>
    public static readonly TimeSpan RenewalMargin = TimeSpan.FromSeconds( 30 );


    private readonly IOAuthTokens _tokens;


    private readonly ISecretStore _store;


    private readonly OAuthWaits _waits;

    private readonly TimeProvider _clock;

    /// <summary>
    /// A null entry is kept on purpose: it records that the slot was read and holds no token, so
    /// the store is not read again.
    /// </summary>
    private readonly ConcurrentDictionary<string, OAuthToken?> _held = new( StringComparer.Ordinal );

    /// <summary>
    /// At most one gate per name, each allowing a single holder; ForgetAsync removes it only while
    /// holding it.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _gates = new( StringComparer.Ordinal );

    public OAuthTokenKeeper( IOAuthTokens tokens, ISecretStore store, OAuthWaits waits, TimeProvider clock )
    {
        ArgumentNullException.ThrowIfNull( tokens );
        ArgumentNullException.ThrowIfNull( store );
        ArgumentNullException.ThrowIfNull( waits );
        ArgumentNullException.ThrowIfNull( clock );
        _tokens = tokens;
        _store = store;
        _waits = waits;
        _clock = clock;
    }


    /// <summary>
    /// Raised with the slot name after every keep or discard, after the store write or delete has
    /// finished.
    /// </summary>
    public event Action<string>? Changed;


    internal int GatedSlots => _gates.Count;


    internal int HeldSlots => _held.Count;


    /// <summary>
    /// Gives back whatever is kept, loading it from the store once; it never renews and never signs
    /// in.
    /// </summary>
    public async Task<OAuthToken?> KeptAsync( OAuthTokenSlot slot, CancellationToken cancellationToken )
    {
        ArgumentNullException.ThrowIfNull( slot );

        // skip the gate when a token is already kept so a long request does not hold up reading it
        if( _held.TryGetValue( slot.Name, out var held ) )
            return held;

        var gate = await EnterGateAsync( slot, cancellationToken ).ConfigureAwait( false );
        try
        {
            return await KeptWithinTheGateAsync( slot, cancellationToken ).ConfigureAwait( false );
        }
        finally
        {
            gate.Release();
        }
    }


    /// <summary>
    /// Returns null when no token is kept, when it expired with no refresh token, or when the
    /// server refused the renewal. Other failures come back as the refused outcome and leave the
    /// kept token in place.
    /// </summary>
    public async Task<OAuthOutcome?> TokenForAsync(
        OAuthTokenSlot slot,
        OAuthClientSettings settings,
        OAuthSecrets secrets,
        CancellationToken cancellationToken )
    {
        ArgumentNullException.ThrowIfNull( slot );
        ArgumentNullException.ThrowIfNull( settings );
        ArgumentNullException.ThrowIfNull( secrets );

        // one request at a time keeps it from renewing twice or racing a sign-in
        var gate = await EnterGateAsync( slot, cancellationToken ).ConfigureAwait( false );
        try
        {
            var held = await KeptWithinTheGateAsync( slot, cancellationToken ).ConfigureAwait( false );
            if( held is null )
                return null;

            if( held.IsGoodAt( _clock.GetUtcNow(), RenewalMargin ) )
                return OAuthOutcome.Obtained( held );

            // the access token is spent and there is nothing to renew it with; a sign-in is due again
            if( held.RefreshToken is null )
                return null;

            var renewed = await _tokens.RefreshAsync( settings, secrets, held, cancellationToken ).ConfigureAwait( false );
            if( renewed.Token is not null )
            {
                // the lifespan runs on, so the kept token is replaced instead of deleted
                await KeepAsync( slot, renewed.Token, cancellationToken ).ConfigureAwait( false );
                return renewed;
            }

            // the grant is gone, so the stored halves gain nothing and are removed
            if( renewed.Failure?.Refusal is OAuthRefusal.ServerRefused )
            {
                await DiscardAsync( slot, cancellationToken ).ConfigureAwait( false );
                return null;
            }

            return renewed;
        }
        finally
        {
            gate.Release();
        }
    }


    /// <summary>
    /// The device-code sign-in runs outside the gate, so a renewal for the same slot can still run
    /// beside it. Its result is kept under the gate, after whatever the renewal kept or discarded.
    /// </summary>
    public async Task<OAuthOutcome> ObtainAsync(
        OAuthTokenSlot slot,
        OAuthClientSettings settings,
        OAuthSecrets secrets,
        IProgress<OAuthDeviceCode>? deviceCode,
        CancellationToken cancellationToken )
    {
        ArgumentNullException.ThrowIfNull( slot );
        ArgumentNullException.ThrowIfNull( settings );
        ArgumentNullException.ThrowIfNull( secrets );

        // the frontend follows the wait by name, so it can tell the connection to cancel
        OAuthOutcome outcome;
        using( var wait = _waits.Begin( slot.Name, cancellationToken ) )
        {
            // The wait's own token is used so that cancelling the wait by name stops the sign-in;
            // the outer token still applies to saving the result.
            outcome = await _tokens.ObtainAsync( settings, secrets, deviceCode, wait.Token ).ConfigureAwait( false );
        }

        if( outcome.Token is not null )
        {
            // kept under the gate, so a renewal still in flight keeps or discards before it and not after
            var gate = await EnterGateAsync( slot, cancellationToken ).ConfigureAwait( false );
            try
            {
                await KeepAsync( slot, outcome.Token, cancellationToken ).ConfigureAwait( false );
            }
            finally
            {
                gate.Release();
            }
        }

        return outcome;
    }


    public async Task KeepAsync( OAuthTokenSlot slot, OAuthToken token, CancellationToken cancellationToken )
    {
        ArgumentNullException.ThrowIfNull( slot );
        ArgumentNullException.ThrowIfNull( token );

        // the copy in memory goes in first so the page already holds it
        _held[ slot.Name ] = token;

        // A slot without a secret key is kept in memory only and is lost when the process ends.
        if( slot.SecretKey is { } key )
            await _store.WriteAsync( key, Written( token ), cancellationToken ).ConfigureAwait( false );

        Changed?.Invoke( slot.Name );
    }


    public async Task DiscardAsync( OAuthTokenSlot slot, CancellationToken cancellationToken )
    {
        ArgumentNullException.ThrowIfNull( slot );

        // Sets null rather than removing the entry, so later reads do not go back to the store for
        // a deleted secret.
        _held[ slot.Name ] = null;

        if( slot.SecretKey is { } key )
            await _store.DeleteAsync( key, cancellationToken ).ConfigureAwait( false );

        Changed?.Invoke( slot.Name );
    }


    /// <summary>
    /// Drops both the entry and the gate for the slot, so a removed project leaves no state behind.
    /// </summary>
    internal async Task ForgetAsync( OAuthTokenSlot slot, CancellationToken cancellationToken )
    {
        ArgumentNullException.ThrowIfNull( slot );

        // the gate is held ours, so removing it cannot have a waiter to strand
        var gate = await EnterGateAsync( slot, cancellationToken ).ConfigureAwait( false );
        try
        {
            await DiscardAsync( slot, cancellationToken ).ConfigureAwait( false );
            _held.TryRemove( slot.Name, out _ );
            // Removes the pair only if it still maps to this gate, so a gate added since then by
            // another caller is left in place.
            _gates.TryRemove( new KeyValuePair<string, SemaphoreSlim>( slot.Name, gate ) );
        }
        finally
        {
            gate.Release();
        }
    }


    private async Task<SemaphoreSlim> EnterGateAsync( OAuthTokenSlot slot, CancellationToken cancellationToken )
    {
        while( true )
        {
            // Every slot starts with a count of 1, so the gate admits one holder at a time.
            var gate = _gates.GetOrAdd( slot.Name, static _ => new SemaphoreSlim( initialCount: 1, maxCount: 1 ) );
            await gate.WaitAsync( cancellationToken ).ConfigureAwait( false );

            // a caller that read the slot while it was gone holds a gate that has since been removed; re-entering
            // it would run a second exchange beside one already moving the server-side grant
            if( _gates.TryGetValue( slot.Name, out var current ) && ReferenceEquals( current, gate ) )
                return gate;

            // The stale gate is released and the loop takes the current one instead.
            gate.Release();
        }
    }


    private async Task<OAuthToken?> KeptWithinTheGateAsync( OAuthTokenSlot slot, CancellationToken cancellationToken )
    {
        // the kept copy wins over an update still running in the application
        if( _held.TryGetValue( slot.Name, out var held ) )
            return held;

        var token = slot.SecretKey is { } key ? Read( await _store.ReadAsync( key, cancellationToken ).ConfigureAwait( false ) ) : null;
        // GetOrAdd lets an entry kept during the store read win over the value that was just read.
        return _held.GetOrAdd( slot.Name, token );
    }


    private static OAuthToken? Read( string? text )
    {
        if( string.IsNullOrEmpty( text ) )
            return null;

        try
        {
            var kept = JsonSerializer.Deserialize( text, KeptTokenJsonContext.Default.KeptToken );
            if( kept?.AccessToken is not { Length: > 0 } accessToken )
                return null;

            return new OAuthToken
            {
                AccessToken = accessToken,
                RefreshToken = string.IsNullOrEmpty( kept.RefreshToken ) ? null : kept.RefreshToken,
                TokenType = string.IsNullOrEmpty( kept.TokenType ) ? "Bearer" : kept.TokenType,
                ExpiresAt = kept.ExpiresAt is { } at && at == DateTimeOffset.MaxValue ? null : kept.ExpiresAt,
                Scope = kept.Scope,
                IdentityToken = kept.IdentityToken,
                Claims = kept.Claims ?? new List<OAuthClaim>(),
            };
        }
        catch( JsonException )
        {
            // Unreadable JSON counts as no token, so the user is asked to sign in again rather
            // than hitting an error.
            return null;
        }
    }


    private static string Written( OAuthToken token )
        => JsonSerializer.Serialize(
            new KeptToken
            {
                AccessToken = token.AccessToken,
                RefreshToken = token.RefreshToken,
                TokenType = token.TokenType,
                ExpiresAt = token.ExpiresAt,
                Scope = token.Scope,
                IdentityToken = token.IdentityToken,
                Claims = token.Claims.Count is 0 ? null : token.Claims.ToList(),
            },
            KeptTokenJsonContext.Default.KeptToken );
}
