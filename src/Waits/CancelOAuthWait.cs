namespace Jalronor.Sdk.Desktop.OAuth.Waits;

using Jalronor.Sdk.Application.Commands;
using Jalronor.Sdk.Application.Handlers;

/// <summary>Cancels the OAuth wait registered under the supplied <see cref="Name"/>.</summary>
/// <remarks>Cancels every live wait registered under that name; the cancelled loops end on their own and the
/// holders observe cancellation of their tokens. Completion before cancellation wins: a loop that has already
/// ended is untouched.</remarks>
/// <param name="Name">The wait to cancel.</param>
public sealed record CancelOAuthWait(string Name) : ICommand;

/// <inheritdoc cref="CancelOAuthWait"/>
internal sealed class CancelOAuthWaitHandler : ICommandHandler<CancelOAuthWait>
{
    readonly OAuthWaits _waits;

    /// <summary>Initializes a new instance of the <see cref="CancelOAuthWaitHandler"/> class with the waits it cancels.</summary>
    /// <param name="waits">Cancels live waits.</param>
    public CancelOAuthWaitHandler(OAuthWaits waits) => _waits = waits;

    /// <inheritdoc />
    public Task HandleAsync(CancelOAuthWait command, CancellationToken cancellationToken)
    {
        // Null command throws before anything is cancelled; an already-cancelled token also throws
        // first.
        ArgumentNullException.ThrowIfNull(command);
        cancellationToken.ThrowIfCancellationRequested();
        // A name with no live wait is a no-op; waits begun after the snapshot below are not
        // cancelled.
        _waits.Cancel(command.Name);
        return Task.CompletedTask;
    }
}
