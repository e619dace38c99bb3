namespace Jalronor.Sdk.Desktop.Projects;

/// <summary>The id of a saved project.</summary>
public readonly record struct SavedProjectId(Guid Value);
