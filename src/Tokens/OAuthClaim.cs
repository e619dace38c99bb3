namespace Jalronor.Sdk.Desktop.OAuth.Tokens;

/// <summary>
/// A claim decoded from an ID token, in input order, duplicates preserved. Display-only — the
/// SDK puts no semantics on them.
/// </summary>
public sealed record OAuthClaim
{
    /// <summary>
    /// Record equality compares Name and Value, so two identical claims are equal yet both stay in
    /// the list.
    /// </summary>
    public required string Name { get; init; }

    public required string Value { get; init; }
}
