namespace Jalronor.Sdk.Desktop.OAuth.Waits;

/// <summary>The OAuth surface's waits that outlive the call that began them, tracked by name.</summary>
public sealed class OAuthWaits
{
    readonly Lock _lock = new();
    readonly List<OAuthWait> _waiting = [];

    /// <summary>Gets whether a wait named <paramref name="name"/> is currently running, so the query side keeps
    /// polling while it is and one waiter can pick up a refreshed token from another.</summary>
    /// <param name="name">The wait to look for.</param>
    public bool IsWaiting(string name)
    {
        lock (_lock)
        {
            // Ordinal comparison; several waits may share one name, and any one of them counts.
            return _waiting.Exists(wait => wait.Name == name);
        }
    }

    /// <summary>Raised whenever a wait begins or ends.</summary>
    public event Action? Changed;

    /// <summary>Cancels the live waits registered under <paramref name="name"/>.</summary>
    /// <param name="name">The wait to cancel.</param>
    public void Cancel(string name)
    {
        List<OAuthWait> waits;
        lock (_lock)
        {
            // Snapshot under the lock, then cancel outside it, so callbacks registered on the
            // tokens never run while the lock is held.
            waits = _waiting.FindAll(wait => wait.Name == name);
        }

        foreach (OAuthWait wait in waits)
        {
            wait.Cancel();
        }
    }

    /// <summary>Registers a wait. The returned <see cref="OAuthWait"/> ends exactly once through Dispose
    /// (idempotent); its <see cref="OAuthWait.Token"/> is ended by either the outside token or cancellation.</summary>
    /// <param name="name">The identity to expose through IsWaiting.</param>
    /// <param name="cancellationToken">The outside token to link.</param>
    public OAuthWait Begin(string name, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(name);
        OAuthWait wait = new(name, cancellationToken, End);
        lock (_lock)
        {
            _waiting.Add(wait);
        }

        // Outside the lock: observers may re-enter IsWaiting.
        Changed?.Invoke();
        return wait;
    }

    void End(OAuthWait wait)
    {
        lock (_lock)
        {
            // Remove uses reference equality, so another wait with the same name stays registered.
            _waiting.Remove(wait);
        }

        // Outside the lock, like Begin, so observers can call IsWaiting without deadlocking.
        Changed?.Invoke();
    }
}
