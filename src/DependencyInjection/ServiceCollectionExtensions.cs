using Jalronor.Sdk.Application.Dispatching;
using Jalronor.Sdk.Desktop.OAuth.Tokens;
using Jalronor.Sdk.Desktop.OAuth.Waits;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Jalronor.Sdk.Desktop.OAuth.DependencyInjection;

/// <summary>
/// Adds the OAuth 2.0 desktop sign-in to an <see cref="IServiceCollection"/>.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers the OAuth 2.0 desktop sign-in: its waits, its token keeper, the dispatcher, and
    /// the handlers of its queries and commands.
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <returns>
    /// A <see cref="DesktopOAuthBuilder"/> over <paramref name="services"/>.
    /// </returns>
    public static DesktopOAuthBuilder AddDesktopOAuth(this IServiceCollection services)
    {
        // A null collection throws here, before anything is registered.
        ArgumentNullException.ThrowIfNull(services);

        // TryAdd keeps any registration the caller made first, so a host can supply its own waits
        // or keeper by registering before this call.
        services.TryAddSingleton<OAuthWaits>();
        services.TryAddSingleton<OAuthTokenKeeper>();

        // Scoped, so each scope gets one dispatcher; an existing IDispatcher registration is left
        // as it is.
        services.TryAddScoped<IDispatcher, Dispatcher>();
        services.TryAddTransient<Application.Handlers.IQueryHandler<DiscoverOAuthEndpoints, OAuthDiscovery>, DiscoverOAuthEndpointsHandler>();
        // KeptOAuthTokenHandler serves three contracts, each registered separately, so replacing
        // one contract leaves the other two on this handler.
        services.TryAddTransient<Application.Handlers.IQueryHandler<GetKeptOAuthToken, OAuthToken>, KeptOAuthTokenHandler>();
        services.TryAddTransient<Application.Handlers.ICommandHandler<ObtainOAuthToken, OAuthOutcome>, KeptOAuthTokenHandler>();
        services.TryAddTransient<Application.Handlers.ICommandHandler<ForgetOAuthToken>, KeptOAuthTokenHandler>();
        services.TryAddTransient<Application.Handlers.IStreamQueryHandler<WatchKeptOAuthToken, OAuthToken>, WatchKeptOAuthTokenHandler>();
        services.TryAddTransient<Application.Handlers.IStreamQueryHandler<WatchOAuthWait, bool>, WatchOAuthWaitHandler>();
        services.TryAddTransient<Application.Handlers.ICommandHandler<CancelOAuthWait>, CancelOAuthWaitHandler>();

        return new DesktopOAuthBuilder { Services = services };
    }
}
