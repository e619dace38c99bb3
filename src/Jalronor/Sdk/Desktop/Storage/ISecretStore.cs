namespace Jalronor.Sdk.Desktop.Storage;

/// <summary>The desktop's store of secrets, each a string under a key.</summary>
public interface ISecretStore
{
    /// <summary>The secret stored under <paramref name="key"/>, or null when nothing is stored.</summary>
    Task<string?> ReadAsync(string key, CancellationToken cancellationToken);

    Task WriteAsync(string key, string value, CancellationToken cancellationToken);

    Task DeleteAsync(string key, CancellationToken cancellationToken);
}
