using System.Diagnostics.CodeAnalysis;

namespace Jalronor.Sdk.Desktop.OAuth.Settings;

/// <summary>
/// Everything someone picked before pressing the connect button: the grant, where to
/// ask, and the secrets the provider demanded. Nothing here talks to the provider, and
/// none of it means a thing until <see cref="TryCreate"/> has looked at it.
/// </summary>
/// <remarks>
/// Which fields are asked for follows from the grant (<see cref="Flow"/>) and from
/// whether the <b>Issuer</b> hands back its own set of addresses
/// (<see cref="UsesDiscovery"/>).
/// </remarks>
public sealed record OAuthClientSettings
{
    /// <summary>
    /// Where the sign-in browser is sent back to when the program has not said a path
    /// to go to.
    /// </summary>
    public const string DefaultRedirectPath = "/callback";

    public OAuthFlow Flow { get; init; }

    /// <summary>When true the provider discloses every address OAuth needs from its own discovery document.</summary>
    public bool UsesDiscovery { get; init; }

    public string? Issuer { get; init; }

    public string? AuthorizationEndpoint { get; init; }

    public string? TokenEndpoint { get; init; }

    /// <summary>Only <see cref="OAuthFlow.DeviceCode"/> has one.</summary>
    public string? DeviceAuthorizationEndpoint { get; init; }

    public required string ClientId { get; init; }

    public string? Scope { get; init; }

    public string? Audience { get; init; }

    public OAuthSecretPlacement SecretPlacement { get; init; }

    /// <summary>Only the <c>password</c> grant takes one; null everywhere else.</summary>
    public string? Username { get; init; }

    public int? RedirectPort { get; init; }

    public OAuthRedirectHost RedirectHost { get; init; }

    public string? RedirectPath { get; init; } = DefaultRedirectPath;

    public IReadOnlyDictionary<string, string> ExtraParameters { get; init; } =
        new Dictionary<string, string>();

    /// <summary>
    /// Whether the flow has a browser. Only <see cref="OAuthFlow.AuthorizationCode"/>
    /// and <see cref="OAuthFlow.Implicit"/> open one, and only they are asked for a port.
    /// </summary>
    public bool OpensBrowser
    {
        get
        {
            return Flow == OAuthFlow.AuthorizationCode || Flow == OAuthFlow.Implicit;
        }
    }

    /// <summary>
    /// The fields this provider will show, in the order <see cref="OAuthField"/> declares them.
    /// </summary>
    public IReadOnlyList<OAuthField> Fields
    {
        get
        {
            // Filters every declared field, so a new enum member stays hidden until it gets its
            // own case.
            return Enum.GetValues<OAuthField>()
                .Where(shown => shown switch
                {
                    OAuthField.Issuer => UsesDiscovery,
                    OAuthField.AuthorizationEndpoint => !UsesDiscovery && OpensBrowser,
                    OAuthField.TokenEndpoint => !UsesDiscovery && Flow != OAuthFlow.Implicit,
                    OAuthField.DeviceAuthorizationEndpoint => !UsesDiscovery && Flow == OAuthFlow.DeviceCode,
                    OAuthField.ClientId => true,
                    OAuthField.Username => Flow == OAuthFlow.Password,
                    OAuthField.RedirectPort => OpensBrowser,
                    _ => false,
                })
                .ToList();
        }
    }

    /// <summary>
    /// Trims what it is handed, and refuses shown fields that are missing, are not
    /// addresses, are not secure, or hold a port out of range.
    /// </summary>
    public static bool TryCreate(
        OAuthClientSettings written,
        [NotNullWhen(true)] out OAuthClientSettings? settings,
        out IReadOnlyList<OAuthFieldRefusal> refused)
    {
        ArgumentNullException.ThrowIfNull(written);

        // An undefined flow or placement is a caller's mistake, not a user's, so it throws instead
        // of becoming a refusal.
        if (!Enum.IsDefined(written.Flow))
        {
            throw new ArgumentOutOfRangeException(nameof(written), written.Flow, "The flow is not one OAuth knows.");
        }

        if (!Enum.IsDefined(written.SecretPlacement))
        {
            throw new ArgumentOutOfRangeException(
                nameof(written), written.SecretPlacement, "The secret goes nowhere OAuth knows.");
        }

        var fields = written.Fields;
        var errors = new List<OAuthFieldRefusal>();

        // Returns null for a field the grant does not show, so an address typed earlier for
        // another grant or discovery mode is dropped rather than kept.
        string? Address(OAuthField field, string? value)
        {
            if (!fields.Contains(field))
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(value))
            {
                errors.Add(new OAuthFieldRefusal { Field = field, Reason = OAuthFieldRefusalReason.Required });

                return null;
            }

            var trimmed = value.Trim();

            if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var address)
                || address.Scheme is not ("https" or "http"))
            {
                errors.Add(new OAuthFieldRefusal { Field = field, Reason = OAuthFieldRefusalReason.NotAnAddress });
            }
            else if (!OAuthAddresses.IsSecure(address))
            {
                errors.Add(new OAuthFieldRefusal { Field = field, Reason = OAuthFieldRefusalReason.NotSecure });
            }

            // The trimmed text is returned even when refused, but it is only used when no refusal
            // was recorded at all.
            return trimmed;
        }

        var issuer = Address(OAuthField.Issuer, written.Issuer);
        var authorization = Address(OAuthField.AuthorizationEndpoint, written.AuthorizationEndpoint);
        var token = Address(OAuthField.TokenEndpoint, written.TokenEndpoint);
        var device = Address(OAuthField.DeviceAuthorizationEndpoint, written.DeviceAuthorizationEndpoint);

        // The client id is checked whatever the grant, because every flow shows it.
        if (string.IsNullOrWhiteSpace(written.ClientId))
        {
            errors.Add(new OAuthFieldRefusal { Field = OAuthField.ClientId, Reason = OAuthFieldRefusalReason.Required });
        }

        if (fields.Contains(OAuthField.Username) && string.IsNullOrWhiteSpace(written.Username))
        {
            errors.Add(new OAuthFieldRefusal { Field = OAuthField.Username, Reason = OAuthFieldRefusalReason.Required });
        }

        // A null port passes this check, since neither comparison matches null; only a value such
        // as 0 or 70000 is refused.
        if (fields.Contains(OAuthField.RedirectPort) && written.RedirectPort is < 1 or > 65535)
        {
            errors.Add(
                new OAuthFieldRefusal
                {
                    Field = OAuthField.RedirectPort,
                    Reason = OAuthFieldRefusalReason.PortOutOfRange,
                });
        }

        // Each refusal is sorted by the field's declared order, so a dialog showing them lists
        // problems top to bottom as the fields appear, whatever order the checks ran in.
        refused = [.. errors.OrderBy(error => error.Field)];

        // Fields a grant does not show come out null, and an empty redirect path falls back to the
        // default, so the result carries only what the chosen grant uses.
        settings = errors.Count > 0 ? null : written with
        {
            Issuer = issuer,
            AuthorizationEndpoint = authorization,
            TokenEndpoint = token,
            DeviceAuthorizationEndpoint = device,
            ClientId = written.ClientId.Trim(),
            Scope = Blank(written.Scope),
            Audience = Blank(written.Audience),
            Username = fields.Contains(OAuthField.Username) ? written.Username!.Trim() : null,
            RedirectPort = written.OpensBrowser ? written.RedirectPort : null,
            RedirectPath = string.IsNullOrWhiteSpace(written.RedirectPath)
                ? DefaultRedirectPath
                : written.RedirectPath.Trim(),
        };

        return settings is not null;
    }

    /// <summary>
    /// Whitespace-only optional text becomes null, so "  " and a missing value are treated alike.
    /// </summary>
    private static string? Blank(string? text)
    {
        return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
    }
}
