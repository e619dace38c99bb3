namespace Jalronor.Sdk.Desktop.OAuth.Settings;

/// <summary>
/// One of the things the settings dialog refused to write, and why.
/// </summary>
public sealed record OAuthFieldRefusal
{
    public required OAuthField Field { get; init; }

    /// <summary>
    /// Always set together with the field, so a refusal never lacks a reason.
    /// </summary>
    public required OAuthFieldRefusalReason Reason { get; init; }
}
