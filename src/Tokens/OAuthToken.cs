namespace Jalronor.Sdk.Desktop.OAuth.Tokens;

/// <summary>
/// One obtained set of tokens: the value a component is configured with.
/// </summary>
/// <remarks>
/// <see cref="AccessToken" /> and <see cref="RefreshToken" /> are the caller's credentials once
/// obtained. They are held here in clear — obtaining the secrets is the SDK's job; protecting
/// them thereafter is the caller's. <see cref="ToString" /> leaves them out.
/// </remarks>
public sealed record OAuthToken
{
    public required string AccessToken { get; init; }

    public string? RefreshToken { get; init; }

    /// <summary>
    /// Defaults to "Bearer" when the provider's response gives no type.
    /// </summary>
    public string TokenType { get; init; } = "Bearer";

    /// <summary>
    /// When <see cref="AccessToken" /> stops being valid. <c>null</c> means the provider said
    /// nothing, not that it never expires.
    /// </summary>
    public DateTimeOffset? ExpiresAt { get; init; }

    public string? Scope { get; init; }

    /// <summary>
    /// The raw compact-serialized id token, retained verbatim. It is not signature-validated or
    /// trusted.
    /// </summary>
    public string? IdentityToken { get; init; }

    /// <summary>
    /// Claims decoded from the id token, in input order with duplicates preserved. Display-only;
    /// empty when there is no id token.
    /// </summary>
    public IReadOnlyList<OAuthClaim> Claims { get; init; } = Array.Empty<OAuthClaim>();

    /// <summary>
    /// Whether <see cref="AccessToken" /> is known to still be valid at <paramref name="now" /> with
    /// at least <paramref name="margin" /> to spare. Absent <see cref="ExpiresAt" />, the provider
    /// said nothing — so the token is taken as good rather than swapped on a guess.
    /// </summary>
    public bool IsGoodAt(DateTimeOffset now, TimeSpan margin)
        => ExpiresAt is not { } expiresAt
           || expiresAt - margin > now;

    /// <summary>
    /// Leaves out AccessToken, RefreshToken, IdentityToken and Claims so logging a token never
    /// prints secrets; a null ExpiresAt prints as empty.
    /// </summary>
    public override string ToString()
        => $"{nameof(OAuthToken)} {{ {nameof(TokenType)} = {TokenType}, {nameof(ExpiresAt)} = {ExpiresAt:O}, {nameof(Scope)} = {Scope} }}";
}
