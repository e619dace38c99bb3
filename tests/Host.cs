using System.Net;
using System.Net.Sockets;
using Jalronor.Sdk.Application.Dispatching;
using Jalronor.Sdk.Desktop.OAuth.DependencyInjection;
using Jalronor.Sdk.Desktop.OAuth.Tokens;
using Jalronor.Sdk.Desktop.Storage;
using Microsoft.Extensions.DependencyInjection;
using Stubs;

namespace Jalronor.Sdk.Desktop.OAuth.Tests;

/// <summary>Joins the library as a desktop host does: a clock, a secret store, the sign-in.</summary>
internal static class Host
{
    public static ServiceProvider Build(ISecretStore? store = null, Action<IServiceCollection>? before = null)
    {
        var services = new ServiceCollection();
        services.AddSingleton(TimeProvider.System);
        // With no store given, a fresh in-memory store is used, so nothing is kept across
        // providers unless the caller passes the same store to each.
        services.AddSingleton(store ?? new InMemorySecretStore());
        // Runs before AddDesktopOAuth so a token source added here is the one RegistrationTests
        // shows Unavailable leaves in place.
        before?.Invoke(services);
        services.AddDesktopOAuth().Unavailable();
        return services.BuildServiceProvider();
    }

    /// <summary>A host that signs in over HTTP, on <paramref name="clock"/>.</summary>
    public static ServiceProvider SigningIn(TimeProvider clock, ISecretStore? store = null, HttpMessageHandler? handler = null)
        => Build(store, services =>
        {
            // Registered after TimeProvider.System, so this clock is the one resolved, because the
            // container resolves the last registration of a type.
            services.AddSingleton(clock);
            // The handler is the only way in for tests that record or hold requests, and with none
            // given a plain HttpClientHandler is used.
            services.AddSingleton<IOAuthTokens>(new HttpOAuthTokens(new HttpClient(handler ?? new HttpClientHandler()), clock));
        });

    public static StandInIssuer StartIssuer()
        => new(new Uri($"http://127.0.0.1:{FreePort()}"), "client", "secret", "alice", "wonderland");

    public static int FreePort()
    {
        // Binding port 0 makes the operating system choose an unused loopback port; the listener
        // is stopped before returning so the caller can bind that port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static IDispatcher Dispatcher(this ServiceProvider provider)
        => provider.CreateScope().ServiceProvider.GetRequiredService<IDispatcher>();
}
