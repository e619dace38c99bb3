namespace Jalronor.Sdk.Desktop.OAuth.Settings;

/// <summary>
/// Validation helpers for the service addresses the OAuth services reach.
/// </summary>
public static class OAuthAddresses
{
	/// <summary>
	/// Determines whether an address is safe for the credential-bearing services to reach.
	/// </summary>
	/// <remarks>
	/// <para>
	/// Only an absolute HTTPS address is accepted, or an HTTP address whose host is the loopback
	/// interface or "localhost", which is how a local identity provider is developed and tested.
	/// </para>
	/// </remarks>
	/// <param name="address">The service address.</param>
	/// <returns>True when the address may be reached; otherwise, false.</returns>
	public static bool IsSecure(Uri address)
	{
		ArgumentNullException.ThrowIfNull(address);

		// Relative addresses are rejected first, since Scheme and Host are not available on them.
		return address.IsAbsoluteUri
			&& (address.Scheme == Uri.UriSchemeHttps
				|| (address.Scheme == Uri.UriSchemeHttp && (address.IsLoopback || address.Host == "localhost")));
	}
}
