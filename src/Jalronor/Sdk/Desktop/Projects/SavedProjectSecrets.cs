using Jalronor.Sdk.Desktop.Storage;
using Jalronor.Sdk.Domain.Identifiers;

namespace Jalronor.Sdk.Desktop.Projects;

/// <summary>The secrets of saved projects, each project's under keys of its own in one secret store.</summary>
public sealed class SavedProjectSecrets(ISecretStore store)
{
    /// <summary>The store key of the secret <paramref name="name"/> of <paramref name="project"/>.</summary>
    public string KeyOf(SavedProjectId project, string name)
        => $"projects/{Identifier.ToCanonicalString(project)}/{name}";

    /// <summary>The secret <paramref name="name"/> of <paramref name="project"/>, or null when none is stored.</summary>
    public Task<string?> ReadAsync(SavedProjectId project, string name, CancellationToken cancellationToken)
        => store.ReadAsync(KeyOf(project, name), cancellationToken);
}
