namespace Jalronor.Sdk.Application.Queries;

/// <summary>A query that reads one <typeparamref name="TResult"/> and changes nothing.</summary>
/// <typeparam name="TResult">What the query gives back.</typeparam>
public interface IQuery<TResult>;

/// <summary>A query that follows a value, yielding each <typeparamref name="TResult"/> as it changes.</summary>
/// <typeparam name="TResult">What the query yields.</typeparam>
public interface IStreamQuery<TResult>;
