using Microsoft.Extensions.DependencyInjection;

namespace Jalronor.Sdk.Application.DependencyInjection;

/// <summary>An assembly's handler registrations, as written by the registration generator.</summary>
public abstract class ApplicationHandlersAttribute : Attribute
{
    /// <summary>Registers the assembly's handlers in <paramref name="services"/>.</summary>
    public abstract void Register(IServiceCollection services);
}
