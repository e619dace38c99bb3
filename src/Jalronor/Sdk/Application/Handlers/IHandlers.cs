namespace Jalronor.Sdk.Application.Handlers;

/// <summary>Answers one kind of query.</summary>
public interface IQueryHandler<in TQuery, TResult>
{
    Task<TResult> HandleAsync(TQuery query, CancellationToken cancellationToken);
}

/// <summary>Carries out one kind of command that gives a result.</summary>
public interface ICommandHandler<in TCommand, TResult>
{
    Task<TResult> HandleAsync(TCommand command, CancellationToken cancellationToken);
}

/// <summary>Carries out one kind of command that gives no result.</summary>
public interface ICommandHandler<in TCommand>
{
    Task HandleAsync(TCommand command, CancellationToken cancellationToken);
}

/// <summary>Answers one kind of stream query.</summary>
public interface IStreamQueryHandler<in TQuery, TResult>
{
    IAsyncEnumerable<TResult> Handle(TQuery query, CancellationToken cancellationToken);
}
