using Jalronor.Sdk.Application.Handlers;
using System.Runtime.CompilerServices;
using System.Threading.Channels;

namespace Jalronor.Sdk.Desktop.OAuth.Tokens;

/// <summary>
/// Implements the <see cref="WatchKeptOAuthToken"/> query.
/// </summary>
/// <remarks>
/// <para>Yields the slot's current token when iteration begins and again after every <see cref="OAuthTokenKeeper.Changed"/>
/// notification for that slot. The change handler only signals an unbounded channel, so it never blocks the notifying
/// thread; the token is resolved on the consumer's side. The handler subscribes once iteration begins and unsubscribes
/// when the iteration ends, so the keeper holds no reference to an abandoned stream.</para>
/// </remarks>
internal sealed class WatchKeptOAuthTokenHandler(OAuthTokenKeeper keeper)
	: IStreamQueryHandler<WatchKeptOAuthToken, OAuthToken>
{
	/// <summary>
	/// Yields the slot's token at the start of iteration and after each change thereafter.
	/// </summary>
	/// <param name="query">The query to handle.</param>
	/// <param name="cancellationToken">Cancellation that ends the iteration; linked with the enumerator's token when both are given.</param>
	/// <returns>A stream of the slot's tokens that runs until cancelled.</returns>
	public IAsyncEnumerable<OAuthToken> Handle(WatchKeptOAuthToken query, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(query);
		return this.WatchAsync(query.Slot, cancellationToken);
	}

	private async IAsyncEnumerable<OAuthToken> WatchAsync(
		OAuthTokenSlot slot, [EnumeratorCancellation] CancellationToken cancellationToken)
	{
		Channel<bool> changes = Channel.CreateUnbounded<bool>(new UnboundedChannelOptions
		{
			SingleReader = true,
		});
		void onChanged(string name)
		{
			if (name == slot.Name)
			{
				// The notifying thread must not block; writing to an unbounded channel never does.
				changes.Writer.TryWrite(true);
			}
		}

		// Subscribing before the first read means a change that lands while the initial token is
		// being fetched still queues a signal, so no update is lost between the read and the loop.
		keeper.Changed += onChanged;
		try
		{
			yield return await keeper.KeptAsync(slot, cancellationToken).ConfigureAwait(false);

			// The writer is never completed, so this loop ends only by cancellation, which throws
			// out of the wait.
			while (await changes.Reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false))
			{
				// Signals are only wake-ups; draining one per pass is enough because each pass
				// re-reads the current token, so a burst of changes may yield repeated tokens.
				_ = changes.Reader.TryRead(out _);

				yield return await keeper.KeptAsync(slot, cancellationToken).ConfigureAwait(false);
			}
		}
		finally
		{
			// Runs when the consumer disposes the enumerator or cancellation ends it, dropping the
			// keeper's reference to this closure.
			keeper.Changed -= onChanged;
		}
	}
}
