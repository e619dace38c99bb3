using System.Net;
using System.Net.Sockets;
using Jalronor.Sdk.Desktop.OAuth.Settings;
using Jalronor.Sdk.Desktop.OAuth.Tokens;
using Jalronor.Sdk.Desktop.OAuth.Waits;
using Jalronor.Sdk.Desktop.Projects;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Time.Testing;
using Stubs;
using Xunit;

namespace Jalronor.Sdk.Desktop.OAuth.Tests;

public sealed class SignInTests : IDisposable
{
    /// <summary>
    /// A new issuer on its own free port for each test, disposed in Dispose.
    /// </summary>
    private readonly StandInIssuer _issuer = Host.StartIssuer();
    private readonly InMemorySecretStore _store = new();
    private readonly OAuthTokenSlot _slot;
    private readonly OAuthSecrets _secrets = new() { ClientSecret = "secret", Password = "wonderland" };

    public SignInTests() => _slot = OAuthTokenSlot.Of(new SavedProjectSecrets(_store), new SavedProjectId(Guid.NewGuid()));

    public void Dispose() => _issuer.Dispose();

    private OAuthClientSettings Settings(OAuthFlow flow) => new()
    {
        Flow = flow,
        UsesDiscovery = true,
        Issuer = _issuer.Address,
        ClientId = "client",
        Username = "alice",
        Scope = "openid profile",
    };

    [Fact]
    public async Task DiscoveryFindsTheEndpointsOrSaysWhyNot()
    {
        using var provider = Host.SigningIn(TimeProvider.System);
        var dispatcher = provider.Dispatcher();

        var found = await dispatcher.QueryAsync(new DiscoverOAuthEndpoints(new Uri(_issuer.Address)));
        // Host.FreePort releases the port before returning, so a connection to it is expected to
        // fail and give Unreachable.
        var unreachable = await dispatcher.QueryAsync(new DiscoverOAuthEndpoints(new Uri($"http://127.0.0.1:{Host.FreePort()}")));
        var notADocument = await dispatcher.QueryAsync(new DiscoverOAuthEndpoints(new Uri($"{_issuer.Address}/elsewhere")));

        Assert.Null(found.Failure);
        // The discovered endpoints are the issuer address with /token and /device appended.
        Assert.Equal(new Uri($"{_issuer.Address}/token"), found.Endpoints!.TokenEndpoint);
        Assert.Equal(new Uri($"{_issuer.Address}/device"), found.Endpoints.DeviceAuthorizationEndpoint);
        Assert.Equal(OAuthRefusal.Unreachable, unreachable.Failure?.Refusal);
        Assert.Equal(OAuthRefusal.DiscoveryRefused, notADocument.Failure?.Refusal);
    }

    [Theory]
    [InlineData(OAuthFlow.ClientCredentials, OAuthSecretPlacement.Body, "client")]
    [InlineData(OAuthFlow.ClientCredentials, OAuthSecretPlacement.BasicHeader, "client")]
    [InlineData(OAuthFlow.Password, OAuthSecretPlacement.Body, "alice")]
    public async Task SignsInAndKeepsTheTokenWithItsClaims(OAuthFlow flow, OAuthSecretPlacement placement, string subject)
    {
        var sent = new SentAuthorizations();
        // The recording handler is passed as the HTTP handler, so every request the sign-in sends
        // is noted.
        using var provider = Host.SigningIn(TimeProvider.System, _store, sent);
        var dispatcher = provider.Dispatcher();

        var outcome = await dispatcher.SendAsync(
            new ObtainOAuthToken(_slot, Settings(flow) with { SecretPlacement = placement }, _secrets, null));

        var token = Assert.IsType<OAuthToken>(outcome.Token);
        Assert.Equal("openid profile", token.Scope);
        Assert.True(token.ExpiresAt > DateTimeOffset.UtcNow);
        // The subject is the client id for client credentials and the user name for the password
        // flow, as the inline data gives.
        Assert.Contains(new OAuthClaim { Name = "sub", Value = subject }, token.Claims);
        Assert.Contains(new OAuthClaim { Name = "aud", Value = "client" }, token.Claims);
        // The result is both returned and kept in the slot as the same instance.
        Assert.Same(token, await dispatcher.QueryAsync(new GetKeptOAuthToken(_slot)));
        Assert.NotNull(await _store.ReadAsync(_slot.SecretKey!, default));
        // The last recorded request carries a Basic header only when the secret goes in the
        // header; in the body there is no Authorization header, so the scheme is null.
        Assert.Equal(placement is OAuthSecretPlacement.BasicHeader ? "Basic" : null, sent.Schemes.Last());
    }

    [Fact]
    public async Task AWrongSecretIsRefusedWithTheIssuersError()
    {
        using var provider = Host.SigningIn(TimeProvider.System);

        var outcome = await provider.Dispatcher().SendAsync(new ObtainOAuthToken(
            _slot, Settings(OAuthFlow.ClientCredentials), _secrets with { ClientSecret = "wrong" }, null));

        // A wrong secret gives ServerRefused, carrying the issuer's error code and description.
        Assert.Equal(OAuthRefusal.ServerRefused, outcome.Failure?.Refusal);
        Assert.Equal("invalid_client", outcome.Failure?.Error);
        Assert.NotNull(outcome.Failure?.Description);
    }

    [Fact]
    public async Task SignsInByADeviceCodeApprovedAtItsVerificationAddress()
    {
        using var provider = Host.SigningIn(TimeProvider.System);
        var reported = new TaskCompletionSource<OAuthDeviceCode>();

        var signingIn = provider.Dispatcher().SendAsync(new ObtainOAuthToken(
            _slot, Settings(OAuthFlow.DeviceCode), _secrets, new Progress<OAuthDeviceCode>(code => reported.TrySetResult(code))));
        var code = await reported.Task.WaitAsync(TimeSpan.FromSeconds(10));
        using var approval = await new HttpClient().GetAsync(code.VerificationUriComplete);
        var outcome = await signingIn.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.True(approval.IsSuccessStatusCode);
        Assert.Contains(new OAuthClaim { Name = "sub", Value = "alice" }, outcome.Token!.Claims);
    }

    [Fact]
    public async Task CancellingTheWaitAbandonsADeviceCodeSignIn()
    {
        using var provider = Host.SigningIn(TimeProvider.System);
        var dispatcher = provider.Dispatcher();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // The watch yields whether a wait is open under the slot's name, starting with its current
        // state.
        await using var waiting = dispatcher.StreamAsync(new WatchOAuthWait(_slot.Name), timeout.Token).GetAsyncEnumerator();
        Assert.True(await waiting.MoveNextAsync());
        Assert.False(waiting.Current);

        var signingIn = dispatcher.SendAsync(new ObtainOAuthToken(_slot, Settings(OAuthFlow.DeviceCode), _secrets, null));
        Assert.True(await waiting.MoveNextAsync());
        // The device-code sign-in opens a wait, reported as true while it is pending.
        Assert.True(waiting.Current);
        // Cancelling by slot name ends the sign-in with Abandoned and closes the wait, which the
        // watch then reports as false.
        await dispatcher.SendAsync(new CancelOAuthWait(_slot.Name));

        Assert.Equal(OAuthRefusal.Abandoned, (await signingIn.WaitAsync(timeout.Token)).Failure?.Refusal);
        Assert.True(await waiting.MoveNextAsync());
        Assert.False(waiting.Current);
    }

    [Theory]
    [InlineData(OAuthFlow.AuthorizationCode, true, OAuthRedirectHost.Loopback)]
    [InlineData(OAuthFlow.AuthorizationCode, false, OAuthRedirectHost.Localhost)]
    [InlineData(OAuthFlow.Implicit, false, OAuthRedirectHost.Loopback)]
    public async Task SignsInThroughTheBrowser(OAuthFlow flow, bool portGiven, OAuthRedirectHost host)
    {
        using var provider = Host.SigningIn(TimeProvider.System);
        // Without a given port the redirect port is left unset; the cases cover a given port with
        // the loopback host, and no port with localhost and with loopback.
        var settings = Settings(flow) with { RedirectPort = portGiven ? Host.FreePort() : null, RedirectHost = host };

        var outcome = await provider.Dispatcher().SendAsync(new ObtainOAuthToken(_slot, settings, _secrets, null))
            .WaitAsync(TimeSpan.FromSeconds(20));

        Assert.Null(outcome.Failure);
        Assert.Equal("openid profile", outcome.Token!.Scope);
        Assert.Contains(new OAuthClaim { Name = "sub", Value = "alice" }, outcome.Token.Claims);
    }

    [Fact]
    public async Task TheBrowserGrantsReportTheIssuersErrorAndATakenPort()
    {
        using var provider = Host.SigningIn(TimeProvider.System);
        // This listener holds a port for the whole test so the implicit sign-in's redirect cannot
        // bind it; it is stopped only after both attempts.
        var taken = new TcpListener(IPAddress.Loopback, 0);
        taken.Start();
        var port = ((IPEndPoint)taken.LocalEndpoint).Port;

        var stranger = await provider.Dispatcher().SendAsync(new ObtainOAuthToken(
            _slot, Settings(OAuthFlow.AuthorizationCode) with { ClientId = "stranger" }, _secrets, null))
            .WaitAsync(TimeSpan.FromSeconds(20));
        var inUse = await provider.Dispatcher().SendAsync(new ObtainOAuthToken(
            _slot, Settings(OAuthFlow.Implicit) with { RedirectPort = port }, _secrets, null));
        taken.Stop();

        Assert.Equal(OAuthRefusal.ServerRefused, stranger.Failure?.Refusal);
        Assert.Equal("unauthorized_client", stranger.Failure?.Error);
        // The failure carries the occupied port number along with PortInUse.
        Assert.Equal(new OAuthFailure { Refusal = OAuthRefusal.PortInUse, Port = port }, inUse.Failure);
    }

    [Fact]
    public async Task AnExpiredTokenIsRenewedAndDiscardedWhenTheRefreshIsRefused()
    {
        // A fake clock starting at the real time lets expiry be reached without waiting.
        var clock = new FakeTimeProvider(DateTimeOffset.UtcNow);
        using var provider = Host.SigningIn(clock, _store);
        var keeper = provider.GetRequiredService<OAuthTokenKeeper>();
        var settings = Settings(OAuthFlow.Password);
        var obtained = (await provider.Dispatcher().SendAsync(new ObtainOAuthToken(_slot, settings, _secrets, null))).Token!;

        // Before expiry the kept token is handed back as the same instance, with no request.
        Assert.Same(obtained, (await keeper.TokenForAsync(_slot, settings, _secrets, default))?.Token);
        // Advances exactly to ExpiresAt, and the renewal that follows shows that reaching that
        // instant already counts as expired.
        clock.Advance(obtained.ExpiresAt!.Value - clock.GetUtcNow());
        var renewed = (await keeper.TokenForAsync(_slot, settings, _secrets, default))?.Token;

        Assert.NotNull(renewed);
        Assert.NotEqual(obtained.AccessToken, renewed.AccessToken);
        Assert.Equal(obtained.RefreshToken, renewed.RefreshToken);
        // The renewed token expires 60 seconds after the clock reading at renewal.
        Assert.Equal(clock.GetUtcNow().AddSeconds(60), renewed.ExpiresAt);
        Assert.Same(renewed, await provider.Dispatcher().QueryAsync(new GetKeptOAuthToken(_slot)));

        await keeper.KeepAsync(_slot, renewed with { RefreshToken = "revoked", ExpiresAt = clock.GetUtcNow() }, default);
        Assert.Null(await keeper.TokenForAsync(_slot, settings, _secrets, default));
        Assert.Null(await _store.ReadAsync(_slot.SecretKey!, default));
    }

    [Fact]
    public async Task ASignInThatEndsDuringARenewalIsKeptAfterIt()
    {
        var clock = new FakeTimeProvider(DateTimeOffset.UtcNow);
        var held = new HeldRefreshes();
        using var provider = Host.SigningIn(clock, _store, held);
        var settings = Settings(OAuthFlow.Password);
        var obtained = (await provider.Dispatcher().SendAsync(new ObtainOAuthToken(_slot, settings, _secrets, null))).Token!;
        clock.Advance(obtained.ExpiresAt!.Value - clock.GetUtcNow());

        // Starts a renewal that blocks in HeldRefreshes at its refresh request.
        var renewal = provider.GetRequiredService<OAuthTokenKeeper>().TokenForAsync(_slot, settings, _secrets, default);
        await held.Started.Task.WaitAsync(TimeSpan.FromSeconds(20));
        var signIn = provider.Dispatcher().SendAsync(new ObtainOAuthToken(_slot, settings, _secrets, null));
        // Gives the sign-in up to a second to finish while the renewal is still held.
        await Task.WhenAny(signIn, Task.Delay(TimeSpan.FromSeconds(1)));
        // Releasing lets the renewal complete after the sign-in, so the checks below show the
        // sign-in's token is what stays kept in memory and in the store.
        held.Release.SetResult();
        await renewal;
        var fresh = (await signIn).Token!;

        Assert.Same(fresh, await provider.Dispatcher().QueryAsync(new GetKeptOAuthToken(_slot)));
        Assert.Contains(fresh.AccessToken, await _store.ReadAsync(_slot.SecretKey!, default));
    }

    /// <summary>Holds each refresh request until released.</summary>
    private sealed class HeldRefreshes() : DelegatingHandler(new HttpClientHandler())
    {
        /// <summary>
        /// Continuations run asynchronously, so completing Started does not run the waiting test
        /// code inline inside the held request.
        /// </summary>
        public TaskCompletionSource Started { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// The same option lets the test's SetResult return before the held request resumes.
        /// </summary>
        public TaskCompletionSource Release { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The refresh grant is recognised by its form body, and only such requests are held.
            if (request.Content is not null && (await request.Content.ReadAsStringAsync(cancellationToken)).Contains("grant_type=refresh_token"))
            {
                Started.TrySetResult();
                await Release.Task;
            }
            return await base.SendAsync(request, cancellationToken);
        }
    }

    /// <summary>Notes the scheme of each request's Authorization header, to see where the secret went.</summary>
    private sealed class SentAuthorizations() : DelegatingHandler(new HttpClientHandler())
    {
        /// <summary>
        /// Holds one entry per request, with null where a request had no Authorization header.
        /// </summary>
        public List<string?> Schemes { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Schemes.Add(request.Headers.Authorization?.Scheme);
            return base.SendAsync(request, cancellationToken);
        }
    }
}
