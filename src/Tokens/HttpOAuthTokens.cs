/*
 * Obtains and refreshes OAuth tokens over HTTP. ObtainAsync first finds the endpoints, from the
 * issuer's metadata document or straight from the settings, then picks a grant by flow: client
 * credentials and password go to TokenAsync, the device code grant polls, and any other flow sends
 * the system browser to a loopback listener. Every request to the issuer goes through PostAsync or
 * SendAsync, which flatten the JSON answer into string fields and turn transport, status and parse
 * failures into OAuthFailure values. Outcome then turns those fields into a token or a refusal.
 * Nothing is shared between calls but the HttpClient and the clock.
 */
using System.Buffers.Text;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Web;
using Jalronor.Sdk.Desktop.OAuth.Settings;

namespace Jalronor.Sdk.Desktop.OAuth.Tokens;

/// <summary>
/// Signs in against an issuer over HTTP: discovery, the grants of <see cref="OAuthFlow"/> and the
/// refresh grant. Every answer that is not a token comes back as a refusal.
/// </summary>
public sealed class HttpOAuthTokens(HttpClient http, TimeProvider clock) : IOAuthTokens
{
    /// <summary>
    /// The grant type RFC 8628 defines for polling with a device code.
    /// </summary>
    private const string DeviceCodeGrant = "urn:ietf:params:oauth:grant-type:device_code";

    public async Task<OAuthOutcome> ObtainAsync(
        OAuthClientSettings settings,
        OAuthSecrets secrets,
        IProgress<OAuthDeviceCode>? deviceCode,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(secrets);

        // Cancellation becomes an Abandoned refusal only inside this try; RefreshAsync has no such
        // catch, so there the OperationCanceledException reaches the caller.
        try
        {
            var discovery = await EndpointsAsync(settings, cancellationToken).ConfigureAwait(false);
            if (discovery.Failure is { } failure)
            {
                return OAuthOutcome.Refused(failure);
            }

            // Both discovery paths set either Failure or Endpoints, so Endpoints is present once
            // Failure is null.
            var endpoints = discovery.Endpoints!;
            return settings.Flow switch
            {
                OAuthFlow.ClientCredentials => await TokenAsync(
                    endpoints.TokenEndpoint,
                    settings,
                    secrets,
                    Starting(settings, new() { ["grant_type"] = "client_credentials" }),
                    null,
                    cancellationToken).ConfigureAwait(false),
                OAuthFlow.Password => await TokenAsync(
                    endpoints.TokenEndpoint,
                    settings,
                    secrets,
                    Starting(settings, new() { ["grant_type"] = "password", ["username"] = settings.Username!, ["password"] = secrets.Password! }),
                    null,
                    cancellationToken).ConfigureAwait(false),
                OAuthFlow.DeviceCode => await DeviceCodeAsync(endpoints, settings, secrets, deviceCode, cancellationToken).ConfigureAwait(false),
                _ => await BrowserAsync(endpoints, settings, secrets, cancellationToken).ConfigureAwait(false),
            };
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Cancelled by the caller or by CancelOAuthWait while the sign-in waited.
            return OAuthOutcome.Refused(OAuthRefusal.Abandoned);
        }
    }

    public async Task<OAuthOutcome> RefreshAsync(
        OAuthClientSettings settings,
        OAuthSecrets secrets,
        OAuthToken token,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(secrets);
        ArgumentNullException.ThrowIfNull(token);

        var discovery = await EndpointsAsync(settings, cancellationToken).ConfigureAwait(false);
        if (discovery.Failure is { } failure)
        {
            return OAuthOutcome.Refused(failure);
        }

        // The refresh form skips Starting, so scope, audience and extra parameters are not sent
        // again; the old refresh token is passed on so an answer without a new one keeps it.
        return await TokenAsync(
            discovery.Endpoints!.TokenEndpoint,
            settings,
            secrets,
            new() { ["grant_type"] = "refresh_token", ["refresh_token"] = token.RefreshToken! },
            token.RefreshToken,
            cancellationToken).ConfigureAwait(false);
    }

    public async Task<OAuthDiscovery> DiscoverAsync(Uri issuer, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(issuer);

        // SendAsync disposes the request.
        var request = new HttpRequestMessage(
            HttpMethod.Get, issuer.AbsoluteUri.TrimEnd('/') + "/.well-known/openid-configuration");
        // An issuer given with a trailing slash has it trimmed first, so the well-known path is
        // joined with exactly one slash.
        var (document, failure) = await SendAsync(request, cancellationToken).ConfigureAwait(false);
        // Unreachable is passed through so the caller can tell network trouble apart; any other
        // failure, even one carrying the issuer's error field, becomes a bare DiscoveryRefused.
        if (failure is not null)
        {
            return new OAuthDiscovery
            {
                Failure = failure.Refusal is OAuthRefusal.Unreachable
                    ? failure
                    : new OAuthFailure { Refusal = OAuthRefusal.DiscoveryRefused },
            };
        }

        // A field missing from the document gives a null endpoint; each flow later refuses with
        // DiscoveryRefused when the endpoint it needs is null.
        return new OAuthDiscovery
        {
            Endpoints = new OAuthEndpoints
            {
                AuthorizationEndpoint = Address(document!.GetValueOrDefault("authorization_endpoint")),
                TokenEndpoint = Address(document!.GetValueOrDefault("token_endpoint")),
                DeviceAuthorizationEndpoint = Address(document!.GetValueOrDefault("device_authorization_endpoint")),
            },
        };
    }

    /// <summary>The endpoints from the issuer's document where the settings use discovery, else from the settings.</summary>
    private async Task<OAuthDiscovery> EndpointsAsync(OAuthClientSettings settings, CancellationToken cancellationToken)
        => settings.UsesDiscovery
            ? await DiscoverAsync(new Uri(settings.Issuer!), cancellationToken).ConfigureAwait(false)
            : new OAuthDiscovery
            {
                Endpoints = new OAuthEndpoints
                {
                    AuthorizationEndpoint = Address(settings.AuthorizationEndpoint),
                    TokenEndpoint = Address(settings.TokenEndpoint),
                    DeviceAuthorizationEndpoint = Address(settings.DeviceAuthorizationEndpoint),
                },
            };

    private async Task<OAuthOutcome> DeviceCodeAsync(
        OAuthEndpoints endpoints,
        OAuthClientSettings settings,
        OAuthSecrets secrets,
        IProgress<OAuthDeviceCode>? deviceCode,
        CancellationToken cancellationToken)
    {
        if (endpoints.DeviceAuthorizationEndpoint is not { } device || endpoints.TokenEndpoint is not { } token)
        {
            return OAuthOutcome.Refused(OAuthRefusal.DiscoveryRefused);
        }

        // Starting adds scope, audience and extras; PostAsync then adds the client id and secret.
        var (answer, failure) = await PostAsync(device, settings, secrets, Starting(settings, []), cancellationToken)
            .ConfigureAwait(false);
        if (failure is not null)
        {
            return OAuthOutcome.Refused(failure);
        }

        var granted = answer!;
        // The code is reported before the first poll so the host can show it while the loop waits;
        // with no progress sink nothing is shown. An expires_in of 300 gives ExpiresAt now plus
        // 300 seconds.
        deviceCode?.Report(new OAuthDeviceCode
        {
            UserCode = granted["user_code"],
            VerificationUri = new Uri(granted["verification_uri"]),
            VerificationUriComplete = Address(granted.GetValueOrDefault("verification_uri_complete")),
            ExpiresAt = clock.GetUtcNow().AddSeconds(long.Parse(granted["expires_in"])),
        });

        // RFC 8628: five seconds unless the issuer names its own interval, five more on each slow_down.
        var interval = TimeSpan.FromSeconds(granted.TryGetValue("interval", out var seconds) ? long.Parse(seconds) : 5);
        // Example: an issuer interval of 1 and two slow_down answers make the third and later
        // waits 11 seconds. The delay runs on the injected clock, so a test clock can advance it.
        while (true)
        {
            await Task.Delay(interval, clock, cancellationToken).ConfigureAwait(false);
            var (polled, refused) = await PostAsync(
                token, settings, secrets, new() { ["grant_type"] = DeviceCodeGrant, ["device_code"] = granted["device_code"] }, cancellationToken)
                .ConfigureAwait(false);
            // Only slow_down and authorization_pending keep polling. ExpiresAt is only reported,
            // so the loop ends when the issuer gives any other answer, or on cancellation.
            if (refused?.Error == "slow_down")
            {
                interval += TimeSpan.FromSeconds(5);
            }
            else if (refused?.Error != "authorization_pending")
            {
                // A poll with no refusal always carries an answer, which Outcome turns into the
                // token.
                return refused is null ? Outcome(polled!, null) : OAuthOutcome.Refused(refused);
            }
        }
    }

    /// <summary>
    /// The authorization code grant with PKCE, or the implicit grant: the system browser is sent to
    /// the authorization endpoint, and comes back to a listener at the redirect address.
    /// </summary>
    private async Task<OAuthOutcome> BrowserAsync(
        OAuthEndpoints endpoints,
        OAuthClientSettings settings,
        OAuthSecrets secrets,
        CancellationToken cancellationToken)
    {
        if (endpoints.AuthorizationEndpoint is not { } authorization)
        {
            return OAuthOutcome.Refused(OAuthRefusal.DiscoveryRefused);
        }

        // A port of 0 lets the system pick a free one; the port actually bound is read back when
        // the redirect address is built.
        var listener = new TcpListener(IPAddress.Loopback, settings.RedirectPort ?? 0);
        try
        {
            listener.Start();
        }
        catch (SocketException exception) when (exception.SocketErrorCode is SocketError.AddressAlreadyInUse)
        {
            // Only a port already in use becomes PortInUse; any other socket error reaches the
            // caller.
            return OAuthOutcome.Refused(new OAuthFailure { Refusal = OAuthRefusal.PortInUse, Port = settings.RedirectPort });
        }

        try
        {
            // The listener is bound to IPv4 loopback either way; only the host text in the
            // redirect address, which the issuer compares, differs.
            var host = settings.RedirectHost is OAuthRedirectHost.Localhost ? "localhost" : "127.0.0.1";
            var redirect = $"http://{host}:{((IPEndPoint)listener.LocalEndpoint).Port}{settings.RedirectPath}";
            var byCode = settings.Flow is OAuthFlow.AuthorizationCode;
            // 16 random bytes give a 22-character state; 32 bytes give a 43-character verifier,
            // the shortest RFC 7636 allows.
            var state = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(16));
            var verifier = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
            // The authorization request is a browser navigation, not a PostAsync call, so
            // client_id is put in the query here.
            var query = Starting(settings, new()
            {
                ["response_type"] = byCode ? "code" : "token",
                ["client_id"] = settings.ClientId,
                ["redirect_uri"] = redirect,
                ["state"] = state,
            });
            if (byCode)
            {
                // The S256 challenge is Base64Url(SHA-256(ASCII verifier)); the token endpoint
                // checks the code_verifier sent later against it.
                query["code_challenge"] = Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
                query["code_challenge_method"] = "S256";
            }

            // An authorization endpoint that already has a query keeps it, and the new parameters
            // are appended with &.
            var separator = authorization.Query.Length > 0 ? "&" : "?";
            // FormUrlEncodedContent is used here only to form-encode the parameters into a query
            // string.
            var encoded = await new FormUrlEncodedContent(query).ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // Shell execution opens the address in the default browser; the process handle is
            // released at once and never waited on.
            Process.Start(new ProcessStartInfo($"{authorization.AbsoluteUri}{separator}{encoded}") { UseShellExecute = true })
                ?.Dispose();

            var answer = await RedirectAsync(listener, settings.RedirectPath!, cancellationToken).ConfigureAwait(false);
            // State is checked before anything else, so an answer with a missing or different
            // state is refused without its error being read.
            if (answer.GetValueOrDefault("state") != state)
            {
                return OAuthOutcome.Refused(OAuthRefusal.ServerRefused);
            }

            // A code answer with no error is exchanged at the token endpoint with the same
            // redirect address; an implicit answer, or any error answer, goes to Outcome, which
            // reads the refusal or the access token from the redirect parameters.
            return byCode && Refusal(answer) is null
                ? await TokenAsync(
                    endpoints.TokenEndpoint,
                    settings,
                    secrets,
                    new()
                    {
                        ["grant_type"] = "authorization_code",
                        ["code"] = answer.GetValueOrDefault("code")!,
                        ["redirect_uri"] = redirect,
                        ["code_verifier"] = verifier,
                    },
                    null,
                    cancellationToken).ConfigureAwait(false)
                : Outcome(answer, null);
        }
        finally
        {
            // Stopping in finally frees the port on every path, including cancellation and
            // refusals.
            listener.Stop();
        }
    }

    /// <summary>
    /// Answers the browser until it comes back to <paramref name="path"/> with parameters, and gives
    /// those. The implicit grant's token comes in the fragment, which a browser doesn't send: the
    /// page answering the bare redirect sends the fragment back as the query.
    /// </summary>
    private static async Task<Dictionary<string, string>> RedirectAsync(
        TcpListener listener,
        string path,
        CancellationToken cancellationToken)
    {
        while (true)
        {
            // Each connection is read once, answered once with Connection: close and disposed. A
            // cancelled accept throws, and ObtainAsync turns that into Abandoned.
            using var client = await listener.AcceptTcpClientAsync(cancellationToken).ConfigureAwait(false);
            using var stream = client.GetStream();
            using var reader = new StreamReader(stream, leaveOpen: true);
            // A request line "GET /cb?code=x&state=y HTTP/1.1" gives the target
            // "/cb?code=x&state=y"; an empty or one-word line gives "/".
            var target = (await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false))?.Split(' ') is [_, var asked, ..]
                ? asked
                : "/";
            // The headers are read up to the blank line so the answer is written only after the
            // whole request head; the request body is not read.
            while (!string.IsNullOrEmpty(await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false)))
            {
            }

            // The base address only lets a relative target be parsed; its host is never used.
            var address = new Uri(new Uri("http://redirect"), target);
            var parameters = HttpUtility.ParseQueryString(address.Query);
            // A request with no parameters gets a script that reloads the page with its fragment
            // as the query. The implicit grant therefore arrives twice, first bare and then with
            // its tokens as parameters.
            var page = parameters.Count == 0
                ? "<script>location.replace(location.pathname + '?' + location.hash.slice(1))</script>"
                : "<p>Signed in. You can close this window.</p>";
            var body = Encoding.UTF8.GetBytes(page);
            await stream.WriteAsync(
                Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"),
                cancellationToken).ConfigureAwait(false);
            await stream.WriteAsync(body, cancellationToken).ConfigureAwait(false);

            // A request to another path, or to the redirect path without parameters, is answered
            // and then the loop waits for the next connection.
            if (address.AbsolutePath == path && parameters.Count > 0)
            {
                // A name repeated in the query gives its values joined by commas, and a parameter
                // without a name is dropped by OfType.
                return parameters.AllKeys.OfType<string>().ToDictionary(name => name, name => parameters[name]!, StringComparer.Ordinal);
            }
        }
    }

    /// <summary>Asks <paramref name="endpoint"/> for a token; an answer without a refresh token keeps <paramref name="refreshToken"/>.</summary>
    private async Task<OAuthOutcome> TokenAsync(
        Uri? endpoint,
        OAuthClientSettings settings,
        OAuthSecrets secrets,
        Dictionary<string, string> form,
        string? refreshToken,
        CancellationToken cancellationToken)
    {
        // A null token endpoint, whether from discovery or the settings, is refused before any
        // request is sent.
        if (endpoint is null)
        {
            return OAuthOutcome.Refused(OAuthRefusal.DiscoveryRefused);
        }

        var (answer, failure) = await PostAsync(endpoint, settings, secrets, form, cancellationToken).ConfigureAwait(false);
        return failure is null ? Outcome(answer!, refreshToken) : OAuthOutcome.Refused(failure);
    }

    /// <summary>The token in an issuer's answer, or its refusal.</summary>
    private OAuthOutcome Outcome(Dictionary<string, string> answer, string? refreshToken)
    {
        // An error field wins even when the answer also holds a token.
        if (Refusal(answer) is { } failure)
        {
            return OAuthOutcome.Refused(failure);
        }

        // An answer with neither an error nor an access token is refused without details.
        if (!answer.TryGetValue("access_token", out var accessToken))
        {
            return OAuthOutcome.Refused(OAuthRefusal.ServerRefused);
        }

        var identityToken = answer.GetValueOrDefault("id_token");
        // An expires_in of "3600", or the number 3600 which Text leaves as raw text, gives now
        // plus 3600 seconds; a missing or non-integer value leaves ExpiresAt null.
        var token = new OAuthToken
        {
            AccessToken = accessToken,
            RefreshToken = answer.GetValueOrDefault("refresh_token") ?? refreshToken,
            ExpiresAt = long.TryParse(answer.GetValueOrDefault("expires_in"), out var expiresIn)
                ? clock.GetUtcNow().AddSeconds(expiresIn)
                : null,
            Scope = answer.GetValueOrDefault("scope"),
            IdentityToken = identityToken,
            Claims = Claims(identityToken),
        };

        // TokenType is set only when the issuer names one.
        return OAuthOutcome.Obtained(
            answer.TryGetValue("token_type", out var tokenType) ? token with { TokenType = tokenType } : token);
    }

    /// <summary>Posts <paramref name="form"/> with the client's id and, where it has one, its secret placed as the settings say.</summary>
    private Task<(Dictionary<string, string>? Answer, OAuthFailure? Failure)> PostAsync(
        Uri endpoint,
        OAuthClientSettings settings,
        OAuthSecrets secrets,
        Dictionary<string, string> form,
        CancellationToken cancellationToken)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
        // The form is changed in place; client_id goes in the body even when the secret goes in
        // the header.
        form["client_id"] = settings.ClientId;
        // The secret goes in a Basic header only for the BasicHeader placement; any other
        // placement puts it in the body, and with no secret neither is sent. An id "a b" is
        // escaped to "a%20b" before joining.
        if (secrets.ClientSecret is { } secret && settings.SecretPlacement is OAuthSecretPlacement.BasicHeader)
        {
            // RFC 6749 2.3.1: both halves are form-encoded before they are joined.
            request.Headers.Authorization = new AuthenticationHeaderValue(
                "Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes($"{Uri.EscapeDataString(settings.ClientId)}:{Uri.EscapeDataString(secret)}")));
        }
        else if (secrets.ClientSecret is { } bodySecret)
        {
            form["client_secret"] = bodySecret;
        }

        request.Content = new FormUrlEncodedContent(form);
        return SendAsync(request, cancellationToken);
    }

    /// <summary>The fields of the issuer's JSON answer, or why there is none to use.</summary>
    private async Task<(Dictionary<string, string>? Answer, OAuthFailure? Failure)> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        try
        {
            // The body is read whatever the status, so an error answer's fields still come back.
            using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // An empty body fails to parse and is answered ServerRefused.
            using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            var answer = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var field in json.RootElement.EnumerateObject())
            {
                // A repeated field name keeps its last value.
                answer[field.Name] = Text(field.Value);
            }

            // The error field comes first; otherwise a non-success status gives a bare
            // ServerRefused and a success gives no failure.
            return (answer, Refusal(answer)
                ?? (response.IsSuccessStatusCode ? null : new OAuthFailure { Refusal = OAuthRefusal.ServerRefused }));
        }
        catch (Exception exception) when (exception is HttpRequestException
            || (exception is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            return (null, new OAuthFailure { Refusal = OAuthRefusal.Unreachable });
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException)
        {
            // Not JSON, or JSON that is not an object.
            return (null, new OAuthFailure { Refusal = OAuthRefusal.ServerRefused });
        }
        finally
        {
            // The request is disposed here on every path, which is why DiscoverAsync and PostAsync
            // hand it over without disposing it.
            request.Dispose();
        }
    }

    /// <summary>Adds what the settings ask of the request that starts a grant.</summary>
    private static Dictionary<string, string> Starting(OAuthClientSettings settings, Dictionary<string, string> form)
    {
        if (settings.Scope is { } scope)
        {
            form["scope"] = scope;
        }

        if (settings.Audience is { } audience)
        {
            form["audience"] = audience;
        }

        foreach (var (name, value) in settings.ExtraParameters)
        {
            form[name] = value;
        }

        return form;
    }

    /// <summary>
    /// Any error field gives ServerRefused carrying that error and its description, whatever the
    /// HTTP status.
    /// </summary>
    private static OAuthFailure? Refusal(Dictionary<string, string> answer)
        => answer.TryGetValue("error", out var error)
            ? new OAuthFailure
            {
                Refusal = OAuthRefusal.ServerRefused,
                Error = error,
                Description = answer.GetValueOrDefault("error_description"),
            }
            : null;

    /// <summary>The claims of the id token's payload, in input order, one for each element of an array.</summary>
    private static List<OAuthClaim> Claims(string? identityToken)
    {
        // Only the payload, the second dot-separated part, is read. A payload
        // {"aud":["x","y"],"iat":1} gives aud=x, aud=y and iat=1.
        var claims = new List<OAuthClaim>();
        // A missing token, or one without a second part, gives an empty list.
        if (identityToken?.Split('.') is not [_, var payload, ..])
        {
            return claims;
        }

        try
        {
            using var json = JsonDocument.Parse(Base64Url.DecodeFromChars(payload));
            foreach (var claim in json.RootElement.EnumerateObject())
            {
                IEnumerable<JsonElement> values = claim.Value.ValueKind is JsonValueKind.Array
                    ? claim.Value.EnumerateArray()
                    : [claim.Value];
                claims.AddRange(values.Select(value => new OAuthClaim { Name = claim.Name, Value = Text(value) }));
            }

            return claims;
        }
        catch (Exception exception) when (exception is FormatException or JsonException or InvalidOperationException)
        {
            return [];
        }
    }

    /// <summary>
    /// Strings lose their quotes; numbers, booleans, objects and arrays keep their JSON text.
    /// </summary>
    private static string Text(JsonElement value)
        => value.ValueKind is JsonValueKind.String ? value.GetString()! : value.GetRawText();

    /// <summary>
    /// A null address stays null; any other value must be an absolute URI.
    /// </summary>
    private static Uri? Address(string? address) => address is null ? null : new Uri(address);
}
