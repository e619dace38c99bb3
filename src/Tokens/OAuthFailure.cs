namespace Jalronor.Sdk.Desktop.OAuth.Tokens;

/// <summary>
/// A provider refusal. <c>error</c> is machine-readable and switchable; <c>description</c> is
/// display-only, never equated or localized, and may be absent - so match on <c>error</c>.
/// </summary>
public sealed record OAuthFailure
{
    public required OAuthRefusal Refusal { get; init; }

    public string? Error { get; init; }

    public string? Description { get; init; }

    /// <summary>
    /// Nullable because only some refusals concern a local port; callers should not assume it is
    /// set.
    /// </summary>
    public int? Port { get; init; }
}
