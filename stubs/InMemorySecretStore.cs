// Stand-in for the desktop's OS secret store, which these machines lack: it keeps each secret in
// memory under its key, for as long as the process runs.
using System.Collections.Concurrent;
using Jalronor.Sdk.Desktop.Storage;

namespace Stubs;

public sealed class InMemorySecretStore : ISecretStore
{
    private readonly ConcurrentDictionary<string, string> _secrets = new(StringComparer.Ordinal);

    public Task<string?> ReadAsync(string key, CancellationToken cancellationToken)
        => Task.FromResult(_secrets.TryGetValue(key, out var value) ? value : null);

    public Task WriteAsync(string key, string value, CancellationToken cancellationToken)
    {
        _secrets[key] = value;
        return Task.CompletedTask;
    }

    public Task DeleteAsync(string key, CancellationToken cancellationToken)
    {
        _secrets.TryRemove(key, out _);
        return Task.CompletedTask;
    }
}
