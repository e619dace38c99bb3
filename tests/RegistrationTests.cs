/*
 * Checks that the services the library registers can be resolved, that Unavailable does not
 * replace a token source registered earlier, and that with no real token source, sign-in and
 * discovery each return an Unavailable refusal while nothing is kept.
 */
using Jalronor.Sdk.Application.Dispatching;
using Jalronor.Sdk.Desktop.OAuth.Settings;
using Jalronor.Sdk.Desktop.OAuth.Tokens;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Jalronor.Sdk.Desktop.OAuth.Tests;

public class RegistrationTests
{
    [Fact]
    public void TheDispatcherAndEveryHandlerResolve()
    {
        var services = new ServiceCollection();
        // The callback swaps in the collection Build fills, and since later registrations are
        // added to that same object, the loop below sees every descriptor, including the
        // library's.
        using var provider = Host.Build(before: added => services = (ServiceCollection)added);
        using var scope = provider.CreateScope();

        Assert.IsType<Dispatcher>(scope.ServiceProvider.GetRequiredService<IDispatcher>());
        // Resolving from a scope lets services registered per scope resolve as well as singletons.
        foreach (var descriptor in services)
        {
            Assert.NotNull(scope.ServiceProvider.GetRequiredService(descriptor.ServiceType));
        }
    }

    [Fact]
    public void UnavailableLeavesATokenSourceRegisteredBeforeIt()
    {
        var tokens = new UnavailableOAuthTokens();
        using var provider = Host.Build(before: services => services.AddSingleton<IOAuthTokens>(tokens));

        Assert.Same(tokens, provider.GetRequiredService<IOAuthTokens>());
    }

    [Fact]
    public async Task WithNoTokenSourceSignInAndDiscoveryAreUnavailable()
    {
        using var provider = Host.Build();
        var dispatcher = provider.Dispatcher();
        // A slot made with only a name and no secret key, so nothing can have been kept under it.
        var slot = new OAuthTokenSlot { Name = "project" };
        var settings = new OAuthClientSettings { Flow = OAuthFlow.ClientCredentials, ClientId = "client" };

        // OAuthSecrets.None and a null progress: no secrets and no device-code reporting are
        // supplied.
        var outcome = await dispatcher.SendAsync(new ObtainOAuthToken(slot, settings, OAuthSecrets.None, null));
        var discovery = await dispatcher.QueryAsync(new DiscoverOAuthEndpoints(new Uri("https://issuer.test")));

        Assert.Equal(OAuthRefusal.Unavailable, outcome.Failure?.Refusal);
        Assert.Null(outcome.Token);
        Assert.Equal(OAuthRefusal.Unavailable, discovery.Failure?.Refusal);
        Assert.Null(await dispatcher.QueryAsync(new GetKeptOAuthToken(slot)));
    }
}
