namespace Jalronor.Sdk.Application.Commands;

/// <summary>A command that changes something and gives no result.</summary>
public interface ICommand;

/// <summary>A command that changes something and gives a <typeparamref name="TResult"/>.</summary>
/// <typeparam name="TResult">What the command gives back.</typeparam>
public interface ICommand<TResult>;
