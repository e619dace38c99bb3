namespace Jalronor.Sdk.Desktop.OAuth.Tokens;

/// <summary>
/// How a tokens operation ends: a token, or a refusal.
/// </summary>
/// <remarks>
/// Refusals are data, not exceptions, so a caller branches on the refusal rather than parsing a
/// message. Construct through the static factories.
/// </remarks>
public sealed record OAuthOutcome
{
    /// <summary>
    /// Private so every instance comes from a factory and carries exactly one of Token or Failure.
    /// </summary>
    private OAuthOutcome()
    {
    }

    public OAuthToken? Token { get; private init; }

    public OAuthFailure? Failure { get; private init; }

    public static OAuthOutcome Obtained(OAuthToken token)
    {
        // Rejected here so a null token can never produce an outcome with neither side set.
        ArgumentNullException.ThrowIfNull(token);
        return new OAuthOutcome { Token = token };
    }

    public static OAuthOutcome Refused(OAuthFailure failure)
    {
        ArgumentNullException.ThrowIfNull(failure);
        return new OAuthOutcome { Failure = failure };
    }

    /// <summary>
    /// Convenience overload; error and description default to null, leaving only the refusal to
    /// branch on.
    /// </summary>
    public static OAuthOutcome Refused(OAuthRefusal refusal, string? error = null, string? description = null)
        => Refused(new OAuthFailure { Refusal = refusal, Error = error, Description = description });
}
