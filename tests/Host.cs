using Jalronor.Sdk.Application.Dispatching;
using Jalronor.Sdk.Desktop.OAuth.DependencyInjection;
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
        services.AddSingleton(store ?? new InMemorySecretStore());
        before?.Invoke(services);
        services.AddDesktopOAuth().Unavailable();
        return services.BuildServiceProvider();
    }

    public static IDispatcher Dispatcher(this ServiceProvider provider)
        => provider.CreateScope().ServiceProvider.GetRequiredService<IDispatcher>();
}
