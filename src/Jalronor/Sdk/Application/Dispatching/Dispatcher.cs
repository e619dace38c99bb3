using System.Reflection;
using Jalronor.Sdk.Application.Commands;
using Jalronor.Sdk.Application.Handlers;
using Jalronor.Sdk.Application.Queries;
using Microsoft.Extensions.DependencyInjection;

namespace Jalronor.Sdk.Application.Dispatching;

/// <summary>
/// Resolves from its scope the handler registered for a request's own type and calls it, so
/// callers reach handlers that are internal to their assemblies.
/// </summary>
public sealed class Dispatcher(IServiceProvider services) : IDispatcher
{
    public Task<TResult> QueryAsync<TResult>(IQuery<TResult> query, CancellationToken cancellationToken = default)
        => (Task<TResult>)Handle(typeof(IQueryHandler<,>), query, typeof(TResult), cancellationToken);

    public Task<TResult> SendAsync<TResult>(ICommand<TResult> command, CancellationToken cancellationToken = default)
        => (Task<TResult>)Handle(typeof(ICommandHandler<,>), command, typeof(TResult), cancellationToken);

    public Task SendAsync(ICommand command, CancellationToken cancellationToken = default)
        => (Task)Handle(typeof(ICommandHandler<>), command, null, cancellationToken);

    public IAsyncEnumerable<TResult> StreamAsync<TResult>(IStreamQuery<TResult> query, CancellationToken cancellationToken = default)
        => (IAsyncEnumerable<TResult>)Handle(typeof(IStreamQueryHandler<,>), query, typeof(TResult), cancellationToken);

    private object Handle(Type handler, object request, Type? result, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        var contract = result is null
            ? handler.MakeGenericType(request.GetType())
            : handler.MakeGenericType(request.GetType(), result);

        // Each handler contract declares exactly one method, HandleAsync or Handle.
        return contract.GetMethods()[0].Invoke(
            services.GetRequiredService(contract),
            BindingFlags.DoNotWrapExceptions,
            null,
            [request, cancellationToken],
            null)!;
    }
}
