using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

using Jalronor.Sdk.Desktop.OAuth.Tokens;

namespace Jalronor.Sdk.Desktop.OAuth.DependencyInjection;

/// <summary>What DI can do with OAuth 2.0.</summary>
public sealed class DesktopOAuthBuilder
{
    public required IServiceCollection Services { get; init; }

    /// <summary>
    /// Registers the token source that holds no tokens, unless one is registered already.
    /// </summary>
    public DesktopOAuthBuilder Unavailable()
    {
        // TryAdd keeps a real token source registered earlier, so calling this after one is set up
        // changes nothing.
        Services.TryAddSingleton<IOAuthTokens, UnavailableOAuthTokens>();

        return this;
    }
}
