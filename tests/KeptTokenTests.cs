/*
 * Checks that a token kept in a slot is read back from the keeper while the host lives and from
 * the secret store after a restart, that forgetting clears both, and that watching a slot reports
 * its current token and then each change. Every test keeps into a slot made from a fresh project
 * id over one in-memory store per test instance, and the first test hands that store to two
 * providers in turn.
 */
using Jalronor.Sdk.Desktop.OAuth.Tokens;
using Jalronor.Sdk.Desktop.Projects;
using Microsoft.Extensions.DependencyInjection;
using Stubs;
using Xunit;

namespace Jalronor.Sdk.Desktop.OAuth.Tests;

public class KeptTokenTests
{
    private readonly InMemorySecretStore _store = new();
    private readonly OAuthTokenSlot _slot;

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own project id and slot.
    /// </summary>
    public KeptTokenTests() => _slot = OAuthTokenSlot.Of(new SavedProjectSecrets(_store), new SavedProjectId(Guid.NewGuid()));

    /// <summary>
    /// The claims hold a repeated amr entry so the round trip shows duplicates and their order
    /// survive storage.
    /// </summary>
    private static readonly OAuthToken Token = new()
    {
        AccessToken = "access",
        RefreshToken = "refresh",
        TokenType = "DPoP",
        ExpiresAt = new DateTimeOffset(2026, 12, 13, 20, 0, 0, TimeSpan.FromHours(1)),
        Scope = "openid profile",
        IdentityToken = "header.payload.",
        Claims = [new OAuthClaim { Name = "sub", Value = "alice" }, new OAuthClaim { Name = "amr", Value = "pwd" }, new OAuthClaim { Name = "amr", Value = "pwd" }],
    };

    [Fact]
    public async Task AKeptTokenIsGivenBackAndReadAgainFromTheStore()
    {
        using (var provider = Host.Build(_store))
        {
            await provider.GetRequiredService<OAuthTokenKeeper>().KeepAsync(_slot, Token, default);
            // The same instance comes back, so the keeper serves the token from memory before any
            // store read.
            Assert.Same(Token, await provider.Dispatcher().QueryAsync(new GetKeptOAuthToken(_slot)));
        }

        // This provider shares only the store with the first, so the token must be read and
        // rebuilt from stored data, which is why the checks below compare by value rather than by
        // reference.
        using var restarted = Host.Build(_store);
        var read = await restarted.Dispatcher().QueryAsync(new GetKeptOAuthToken(_slot));

        Assert.Equal(Token with { Claims = read.Claims }, read);
        Assert.Equal(Token.Claims, read.Claims);
    }

    [Fact]
    public async Task ForgettingEmptiesTheSlotAndDeletesTheStoredKey()
    {
        using var provider = Host.Build(_store);
        await provider.GetRequiredService<OAuthTokenKeeper>().KeepAsync(_slot, Token, default);

        await provider.Dispatcher().SendAsync(new ForgetOAuthToken(_slot));

        Assert.Null(await provider.Dispatcher().QueryAsync(new GetKeptOAuthToken(_slot)));
        // Shows forgetting deletes the stored entry under the slot's key, not only the value held
        // in memory.
        Assert.Null(await _store.ReadAsync(_slot.SecretKey!, default));
    }

    [Fact]
    public async Task WatchingYieldsTheTokenNowAndAfterEachKeepAndDiscard()
    {
        using var provider = Host.Build(_store);
        var keeper = provider.GetRequiredService<OAuthTokenKeeper>();
        // The timeout cancels the stream, so a yield that never comes fails the test instead of
        // hanging it.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        await using var watch = provider.Dispatcher().StreamAsync(new WatchKeptOAuthToken(_slot), timeout.Token).GetAsyncEnumerator();

        // The first item is the slot's current value, null here because nothing was kept yet.
        Assert.True(await watch.MoveNextAsync());
        Assert.Null(watch.Current);

        await keeper.KeepAsync(_slot, Token, default);
        Assert.True(await watch.MoveNextAsync());
        Assert.Same(Token, watch.Current);

        // A keep into a slot with another name must not reach this watch; if it did, the next item
        // would not be null.
        await keeper.KeepAsync(_slot with { Name = "another" }, Token with { AccessToken = "other" }, default);
        await keeper.DiscardAsync(_slot, default);
        Assert.True(await watch.MoveNextAsync());
        Assert.Null(watch.Current);
    }
}
