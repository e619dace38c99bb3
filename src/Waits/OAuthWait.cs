namespace Jalronor.Sdk.Desktop.OAuth.Waits;

/// <summary>One long wait in progress, started by <see cref="OAuthWaits.Begin"/>.</summary>
public sealed class OAuthWait : IDisposable
{
    readonly CancellationTokenSource _cancel;
    readonly Action<OAuthWait> _end;
    int _ended;

    /// <summary>Initializes a new instance of the <see cref="OAuthWait"/> class.</summary>
    /// <param name="name">The <see cref="OAuthWaits.IsWaiting"/> name of the loop.</param>
    /// <param name="cancellationToken">The outside token the loop is linked with.</param>
    /// <param name="end">Returns the wait to its container.</param>
    internal OAuthWait(string name, CancellationToken cancellationToken, Action<OAuthWait> end)
    {
        Name = name;
        // Linked, so the wait's token ends when the outside token does or when Cancel runs,
        // whichever comes first.
        _cancel = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _end = end;
    }

    /// <summary>Gets the <see cref="OAuthWaits.IsWaiting"/> name of this wait.</summary>
    public string Name { get; }

    /// <summary>Gets the token cancelled by the outside token or <see cref="Cancel"/>.</summary>
    public CancellationToken Token => _cancel.Token;

    /// <inheritdoc />
    public void Dispose()
    {
        // Exactly once, even if the caller disposes again.
        if (Interlocked.Exchange(ref _ended, 1) == 0)
        {
            // Removes this wait from its container and raises Changed before the source is
            // disposed.
            _end(this);
            _cancel.Dispose();
        }
    }

    /// <summary>Cancels the wait through <see cref="OAuthWaits.Cancel"/>. The loop ends on its own.</summary>
    internal void Cancel()
    {
        // Dispose may race a concurrent Cancel from the container's snapshot; cancelling a
        // disposed source throws, and that case is ignored because the wait has already ended.
        try
        {
            _cancel.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }
}
