/*
 * Checks which settings fields each OAuth flow shows, with and without discovery, and how
 * TryCreate validates and tidies written settings. TryCreate reports refusals in the order of
 * Fields, trims text, turns blank optional text into null or a default, and drops values for
 * fields the flow does not show. It also checks which addresses OAuthAddresses.IsSecure accepts.
 */
using Jalronor.Sdk.Desktop.OAuth.Settings;
using Xunit;
using static Jalronor.Sdk.Desktop.OAuth.Settings.OAuthField;

namespace Jalronor.Sdk.Desktop.OAuth.Tests;

public class SettingsTests
{
    /// <summary>
    /// With discovery, the endpoint fields collapse into Issuer; the other fields keep their place,
    /// with ClientId after the addresses and Username or RedirectPort last.
    /// </summary>
    [Theory]
    [InlineData(OAuthFlow.AuthorizationCode, false, new[] { AuthorizationEndpoint, TokenEndpoint, ClientId, RedirectPort })]
    [InlineData(OAuthFlow.Implicit, false, new[] { AuthorizationEndpoint, ClientId, RedirectPort })]
    [InlineData(OAuthFlow.ClientCredentials, false, new[] { TokenEndpoint, ClientId })]
    [InlineData(OAuthFlow.DeviceCode, false, new[] { TokenEndpoint, DeviceAuthorizationEndpoint, ClientId })]
    [InlineData(OAuthFlow.Password, false, new[] { TokenEndpoint, ClientId, Username })]
    [InlineData(OAuthFlow.AuthorizationCode, true, new[] { Issuer, ClientId, RedirectPort })]
    [InlineData(OAuthFlow.DeviceCode, true, new[] { Issuer, ClientId })]
    [InlineData(OAuthFlow.Password, true, new[] { Issuer, ClientId, Username })]
    public void FieldsFollowTheFlowAndDiscovery(OAuthFlow flow, bool discovery, OAuthField[] shown)
    {
        var settings = new OAuthClientSettings { Flow = flow, UsesDiscovery = discovery, ClientId = "client" };

        Assert.Equal(shown, settings.Fields);
    }

    [Fact]
    public void TryCreateRefusesInFieldOrder()
    {
        // One fault in each shown field, written in another order: the http authorize address is
        // not loopback, the token address has no scheme, the client id is blank, and 70000 exceeds
        // the highest TCP port, 65535.
        var written = new OAuthClientSettings
        {
            Flow = OAuthFlow.AuthorizationCode,
            ClientId = " ",
            RedirectPort = 70000,
            TokenEndpoint = "issuer.test/token",
            AuthorizationEndpoint = "http://issuer.test/authorize",
        };

        Assert.False(OAuthClientSettings.TryCreate(written, out var settings, out var refused));
        Assert.Null(settings);
        // Refusals follow the order of Fields for this flow, not the order the values were
        // written.
        Assert.Equal(
            [
                new OAuthFieldRefusal { Field = AuthorizationEndpoint, Reason = OAuthFieldRefusalReason.NotSecure },
                new OAuthFieldRefusal { Field = TokenEndpoint, Reason = OAuthFieldRefusalReason.NotAnAddress },
                new OAuthFieldRefusal { Field = ClientId, Reason = OAuthFieldRefusalReason.Required },
                new OAuthFieldRefusal { Field = RedirectPort, Reason = OAuthFieldRefusalReason.PortOutOfRange },
            ],
            refused);

        // With discovery and no issuer, Issuer is refused as Required, and so is the missing
        // Username.
        Assert.False(OAuthClientSettings.TryCreate(
            new OAuthClientSettings { Flow = OAuthFlow.Password, UsesDiscovery = true, ClientId = "client" }, out _, out refused));
        Assert.Equal(
            [
                new OAuthFieldRefusal { Field = Issuer, Reason = OAuthFieldRefusalReason.Required },
                new OAuthFieldRefusal { Field = Username, Reason = OAuthFieldRefusalReason.Required },
            ],
            refused);
    }

    [Fact]
    public void TryCreateTrimsAndDropsWhatTheGrantDoesNotShow()
    {
        // The password flow without discovery shows TokenEndpoint, ClientId and Username, so
        // Issuer, AuthorizationEndpoint and RedirectPort are set here only to see them dropped.
        var written = new OAuthClientSettings
        {
            Flow = OAuthFlow.Password,
            Issuer = "https://issuer.test",
            AuthorizationEndpoint = "https://issuer.test/authorize",
            TokenEndpoint = " https://issuer.test/token ",
            ClientId = " client ",
            Username = " alice ",
            Scope = "  ",
            Audience = " api ",
            RedirectPort = 8080,
            RedirectPath = " ",
        };

        Assert.True(OAuthClientSettings.TryCreate(written, out var settings, out var refused));
        Assert.Empty(refused);
        // Shown fields are trimmed; a blank Scope becomes null, Audience is trimmed and kept, and
        // a blank RedirectPath falls back to DefaultRedirectPath.
        Assert.Equal(
            written with
            {
                Issuer = null,
                AuthorizationEndpoint = null,
                TokenEndpoint = "https://issuer.test/token",
                ClientId = "client",
                Username = "alice",
                Scope = null,
                Audience = "api",
                RedirectPort = null,
                RedirectPath = OAuthClientSettings.DefaultRedirectPath,
            },
            settings);
    }

    [Theory]
    [InlineData("https://issuer.test/token", true)]
    [InlineData("http://127.0.0.1:8080/token", true)]
    [InlineData("http://localhost/token", true)]
    [InlineData("http://issuer.test/token", false)]
    [InlineData("ftp://issuer.test/token", false)]
    [InlineData("/token", false)]
    public void OnlyHttpsAndLoopbackAddressesAreSecure(string address, bool secure)
    {
        Assert.Equal(secure, OAuthAddresses.IsSecure(new Uri(address, UriKind.RelativeOrAbsolute)));
    }
}
