// Stand-in for an OAuth 2.0 authorization server, the sign-in service these machines lack. It
// serves on 127.0.0.1 at the address it is given and knows one client and one user. It serves the
// metadata document, an authorization endpoint that approves at once as a user who consents, a
// token endpoint, a device authorization endpoint and a verification page that approves a user
// code as the user on another device would. Tokens are fresh random values
// with a short expires_in; an unsigned id token is added when the scope asks for openid.
//   dotnet run --project stubs -- ADDRESS CLIENT_ID CLIENT_SECRET USERNAME PASSWORD
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Web;

namespace Stubs;

public sealed class StandInIssuer : IDisposable
{
    private const int ExpiresIn = 60;

    private readonly HttpListener _listener = new();
    private readonly string _clientId;
    private readonly string _clientSecret;
    private readonly string _username;
    private readonly string _password;
    private readonly ConcurrentDictionary<string, DeviceGrant> _devices = new();
    private readonly ConcurrentDictionary<string, Grant> _refreshTokens = new();
    private readonly ConcurrentDictionary<string, CodeGrant> _codes = new();

    public StandInIssuer(Uri address, string clientId, string clientSecret, string username, string password)
    {
        Address = address.AbsoluteUri.TrimEnd('/');
        (_clientId, _clientSecret, _username, _password) = (clientId, clientSecret, username, password);
        _listener.Prefixes.Add($"http://127.0.0.1:{address.Port}/");
        _listener.Start();
        _ = ServeAsync();
    }

    public string Address { get; }

    public static async Task Main(string[] args)
    {
        using var issuer = new StandInIssuer(new Uri(args[0]), args[1], args[2], args[3], args[4]);
        Console.WriteLine($"Stand-in issuer at {issuer.Address}");
        await Task.Delay(Timeout.Infinite);
    }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException)
            {
                return;
            }

            _ = Task.Run(() => Answer(context));
        }
    }

    private void Answer(HttpListenerContext context)
    {
        var request = context.Request;
        var form = request.HttpMethod == "POST"
            ? HttpUtility.ParseQueryString(new StreamReader(request.InputStream).ReadToEnd())
            : request.QueryString;
        var (status, body) = request.Url!.AbsolutePath switch
        {
            "/.well-known/openid-configuration" => (200, Json(new()
            {
                ["issuer"] = Address,
                ["authorization_endpoint"] = $"{Address}/authorize",
                ["token_endpoint"] = $"{Address}/token",
                ["device_authorization_endpoint"] = $"{Address}/device",
            })),
            "/token" when request.HttpMethod == "POST" => Token(request, form),
            "/device" when request.HttpMethod == "POST" => Device(request, form),
            "/authorize" => Authorize(form),
            "/verify" => Verify(form["user_code"]),
            _ => (404, "<p>Not found.</p>"),
        };

        if (status == 302)
        {
            // A redirect's body is where it sends the browser.
            context.Response.RedirectLocation = body;
        }

        var bytes = Encoding.UTF8.GetBytes(body);
        context.Response.StatusCode = status;
        context.Response.ContentType = body.StartsWith('{') ? "application/json" : "text/html";
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }

    private (int, string) Token(HttpListenerRequest request, NameValueCollection form)
    {
        if (!IsClient(request, form))
        {
            return Error(401, "invalid_client");
        }

        switch (form["grant_type"])
        {
            case "client_credentials":
                return (200, Json(Tokens(new Grant(_clientId, form["scope"]), refreshable: false)));
            case "password" when form["username"] == _username && form["password"] == _password:
                return (200, Json(Tokens(new Grant(_username, form["scope"]), refreshable: true)));
            case "refresh_token" when _refreshTokens.TryGetValue(form["refresh_token"] ?? "", out var refreshed):
                // The refresh token stays valid and is not sent again.
                return (200, Json(Tokens(refreshed, refreshable: false)));
            // Polls are answered authorization_pending however often they come, and never
            // slow_down, which RFC 8628 lets an issuer send to a client that polls too fast.
            case "urn:ietf:params:oauth:grant-type:device_code" when _devices.TryGetValue(form["device_code"] ?? "", out var device):
                if (DateTimeOffset.UtcNow > device.ExpiresAt)
                {
                    return Error(400, "expired_token");
                }

                if (!device.Approved)
                {
                    return Error(400, "authorization_pending");
                }

                _devices.TryRemove(form["device_code"]!, out _);
                return (200, Json(Tokens(new Grant(_username, device.Scope), refreshable: true)));
            case "authorization_code" when _codes.TryRemove(form["code"] ?? "", out var code)
                && code.RedirectUri == form["redirect_uri"]
                && code.Challenge == Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"] ?? ""))):
                return (200, Json(Tokens(new Grant(_username, code.Scope), refreshable: true)));
            case "authorization_code" or "client_credentials" or "password" or "refresh_token" or "urn:ietf:params:oauth:grant-type:device_code":
                return Error(400, "invalid_grant");
            default:
                return Error(400, "unsupported_grant_type");
        }
    }

    /// <summary>Approves at once, redirecting with a code or, for the implicit grant, the tokens in the fragment.</summary>
    private (int, string) Authorize(NameValueCollection query)
    {
        var redirectUri = query["redirect_uri"];
        // State comes back as an empty value when the request had none, whereas RFC 6749 returns
        // state only when the client sent it.
        var state = new Dictionary<string, object> { ["state"] = query["state"] ?? "" };
        if (query["client_id"] != _clientId)
        {
            // An unknown client_id is still redirected to the given address with an error, whereas
            // RFC 6749 has the server tell the user instead and not redirect.
            return (302, $"{redirectUri}?{Query(new(state) { ["error"] = "unauthorized_client" })}");
        }

        var grant = new Grant(_username, query["scope"]);
        switch (query["response_type"])
        {
            // Only a code request with an S256 challenge gets a code; one without PKCE, or with
            // the plain method that RFC 7636 also defines, is answered unsupported_response_type.
            case "code" when query["code_challenge_method"] == "S256":
                var code = Random();
                _codes[code] = new CodeGrant(redirectUri, query["code_challenge"], grant.Scope);
                return (302, $"{redirectUri}?{Query(new(state) { ["code"] = code })}");
            case "token":
                return (302, $"{redirectUri}#{Query(new(Tokens(grant, refreshable: false).Concat(state)))}");
            default:
                return (302, $"{redirectUri}?{Query(new(state) { ["error"] = "unsupported_response_type" })}");
        }
    }

    private (int, string) Device(HttpListenerRequest request, NameValueCollection form)
    {
        if (!IsClient(request, form))
        {
            return Error(401, "invalid_client");
        }

        var userCode = Convert.ToHexString(RandomNumberGenerator.GetBytes(4));
        var deviceCode = Random();
        _devices[deviceCode] = new DeviceGrant(userCode, form["scope"], DateTimeOffset.UtcNow.AddMinutes(5));
        return (200, Json(new()
        {
            ["device_code"] = deviceCode,
            ["user_code"] = userCode,
            ["verification_uri"] = $"{Address}/verify",
            ["verification_uri_complete"] = $"{Address}/verify?user_code={userCode}",
            ["expires_in"] = 300,
            ["interval"] = 1,
        }));
    }

    private (int, string) Verify(string? userCode)
    {
        var device = _devices.Values.FirstOrDefault(device => device.UserCode == userCode);
        if (device is null)
        {
            return (404, "<p>No sign-in waits for that code.</p>");
        }

        device.Approved = true;
        return (200, $"<p>{_username} approved the sign-in. You can go back to your device.</p>");
    }

    /// <summary>The client is known when its id and secret match, sent by either placement.</summary>
    private bool IsClient(HttpListenerRequest request, NameValueCollection form)
    {
        var (id, secret) = (form["client_id"], form["client_secret"]);
        if (request.Headers["Authorization"] is { } header && header.StartsWith("Basic ", StringComparison.Ordinal))
        {
            var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header[6..])).Split(':', 2);
            (id, secret) = (HttpUtility.UrlDecode(pair[0]), HttpUtility.UrlDecode(pair[^1]));
        }

        return id == _clientId && secret == _clientSecret;
    }

    private Dictionary<string, object> Tokens(Grant grant, bool refreshable)
    {
        var tokens = new Dictionary<string, object>
        {
            ["access_token"] = Random(),
            ["token_type"] = "Bearer",
            ["expires_in"] = ExpiresIn,
        };
        if (refreshable)
        {
            var refreshToken = Random();
            _refreshTokens[refreshToken] = grant;
            tokens["refresh_token"] = refreshToken;
        }

        if (grant.Scope is { } scope)
        {
            tokens["scope"] = scope;
            if (scope.Split(' ').Contains("openid"))
            {
                var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                tokens["id_token"] = $"{Base64Url.EncodeToString("""{"alg":"none"}"""u8)}."
                    + Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
                    {
                        ["iss"] = Address,
                        ["sub"] = grant.Subject,
                        ["aud"] = new[] { _clientId },
                        ["iat"] = now,
                        ["exp"] = now + ExpiresIn,
                    }))
                    + ".";
            }
        }

        return tokens;
    }

    private static (int, string) Error(int status, string error)
        => (status, Json(new() { ["error"] = error, ["error_description"] = $"The stand-in issuer answers {error}." }));

    private static string Query(Dictionary<string, object> fields)
        => string.Join('&', fields.Select(field => $"{field.Key}={Uri.EscapeDataString($"{field.Value}")}"));

    private static string Json(Dictionary<string, object> fields) => JsonSerializer.Serialize(fields);

    private static string Random() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));

    private sealed record Grant(string Subject, string? Scope);

    private sealed record CodeGrant(string? RedirectUri, string? Challenge, string? Scope);

    private sealed record DeviceGrant(string UserCode, string? Scope, DateTimeOffset ExpiresAt)
    {
        public volatile bool Approved;
    }
}
