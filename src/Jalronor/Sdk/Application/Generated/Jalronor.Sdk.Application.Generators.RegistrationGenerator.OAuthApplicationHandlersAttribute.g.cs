namespace Jalronor.Sdk.Application.Generated;

using Microsoft.Extensions.DependencyInjection;

/// <summary>Source-generated handler registrations.</summary>
[global::System.CodeDom.Compiler.GeneratedCode("Jalronor.Sdk.Application.Generators", "1.0")]
internal sealed class OAuthApplicationHandlersAttribute : global::Jalronor.Sdk.Application.DependencyInjection.ApplicationHandlersAttribute
{
    /// <inheritdoc />
    public override void Register(IServiceCollection services)
    {
        services.AddTransient(typeof(global::Jalronor.Sdk.Application.Handlers.IQueryHandler<global::Jalronor.Sdk.Desktop.OAuth.Tokens.DiscoverOAuthEndpoints, global::Jalronor.Sdk.Desktop.OAuth.Tokens.OAuthDiscovery>), typeof(global::Jalronor.Sdk.Desktop.OAuth.Tokens.DiscoverOAuthEndpointsHandler));
        services.AddTransient(typeof(global::Jalronor.Sdk.Application.Handlers.IQueryHandler<global::Jalronor.Sdk.Desktop.OAuth.Tokens.GetKeptOAuthToken, global::Jalronor.Sdk.Desktop.OAuth.Tokens.OAuthToken>), typeof(global::Jalronor.Sdk.Desktop.OAuth.Tokens.KeptOAuthTokenHandler));
        services.AddTransient(typeof(global::Jalronor.Sdk.Application.Handlers.ICommandHandler<global::Jalronor.Sdk.Desktop.OAuth.Tokens.ObtainOAuthToken, global::Jalronor.Sdk.Desktop.OAuth.Tokens.OAuthOutcome>), typeof(global::Jalronor.Sdk.Desktop.OAuth.Tokens.KeptOAuthTokenHandler));
        services.AddTransient(typeof(global::Jalronor.Sdk.Application.Handlers.ICommandHandler<global::Jalronor.Sdk.Desktop.OAuth.Tokens.ForgetOAuthToken>), typeof(global::Jalronor.Sdk.Desktop.OAuth.Tokens.KeptOAuthTokenHandler));
        services.AddTransient(typeof(global::Jalronor.Sdk.Application.Handlers.IStreamQueryHandler<global::Jalronor.Sdk.Desktop.OAuth.Tokens.WatchKeptOAuthToken, global::Jalronor.Sdk.Desktop.OAuth.Tokens.OAuthToken>), typeof(global::Jalronor.Sdk.Desktop.OAuth.Tokens.WatchKeptOAuthTokenHandler));
        services.AddTransient(typeof(global::Jalronor.Sdk.Application.Handlers.ICommandHandler<global::Jalronor.Sdk.Desktop.OAuth.Waits.CancelOAuthWait>), typeof(global::Jalronor.Sdk.Desktop.OAuth.Waits.CancelOAuthWaitHandler));
        services.AddTransient(typeof(global::Jalronor.Sdk.Application.Handlers.IStreamQueryHandler<global::Jalronor.Sdk.Desktop.OAuth.Waits.WatchOAuthWait, bool>), typeof(global::Jalronor.Sdk.Desktop.OAuth.Waits.WatchOAuthWaitHandler));
    }
}
