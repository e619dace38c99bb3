namespace Jalronor.Sdk.Desktop.OAuth.Waits;

using System.Threading.Channels;
using Jalronor.Sdk.Application.Handlers;
using Jalronor.Sdk.Application.Queries;

/// <summary>Watches whether an OAuth wait registered under <see cref="Name"/> is running, live-updating,
/// so a second waiter is released the moment the first picks up a refreshed token.</summary>
/// <param name="Name">The wait to watch.</param>
public sealed record WatchOAuthWait(string Name) : IStreamQuery<bool>;

/// <inheritdoc cref="WatchOAuthWait"/>
internal sealed class WatchOAuthWaitHandler : IStreamQueryHandler<WatchOAuthWait, bool>
{
    readonly OAuthWaits _waits;

    /// <summary>Initializes a new instance of the <see cref="WatchOAuthWaitHandler"/> class with the waits observed.</summary>
    /// <param name="waits">Observes whether a wait is running.</param>
    public WatchOAuthWaitHandler(OAuthWaits waits) => _waits = waits;

    /// <inheritdoc />
    public IAsyncEnumerable<bool> Handle(WatchOAuthWait query, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(query);
        return WatchAsync(query.Name, cancellationToken);
    }

    async IAsyncEnumerable<bool> WatchAsync(
        string name,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Unbounded, so TryWrite never fails while the watcher is subscribed and no change is
        // dropped.
        Channel<bool> changes = Channel.CreateUnbounded<bool>(new UnboundedChannelOptions { SingleReader = true });
        // Records the state at the time of the event, not a flag; a begin and end in quick
        // succession may both read the same value.
        void Changed() => _ = changes.Writer.TryWrite(_waits.IsWaiting(name));
        _waits.Changed += Changed;
        try
        {
            // Subscribed before the first reading, so no change after it is missed: yield the current value,
            // then follow subsequent changes.
            bool last = _waits.IsWaiting(name);
            yield return last;

            // Cancelling the token throws out of this await rather than ending the stream quietly.
            while (await changes.Reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // Drains everything queued and yields only real transitions, e.g. true, true,
                // false after last = true yields just false.
                while (changes.Reader.TryRead(out bool now))
                {
                    if (now != last)
                    {
                        last = now;
                        yield return now;
                    }
                }
            }
        }
        finally
        {
            // Runs when the consumer stops enumerating or the token is cancelled, so a dropped
            // watcher does not keep receiving events.
            _waits.Changed -= Changed;
        }
    }
}
