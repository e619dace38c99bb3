using Jalronor.Sdk.Desktop.Projects;

namespace Jalronor.Sdk.Domain.Identifiers;

/// <summary>Turns ids into text.</summary>
public static class Identifier
{
    /// <summary>One string for ids that are equal: the id's value in its lower-case, hyphenated form.</summary>
    public static string ToCanonicalString(SavedProjectId id) => id.Value.ToString("D");
}
