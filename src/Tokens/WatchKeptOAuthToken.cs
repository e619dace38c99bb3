/*
 * Stream query over the token kept for one slot, whose items may be null.
 */
using Jalronor.Sdk.Application.Queries;

namespace Jalronor.Sdk.Desktop.OAuth.Tokens;


public sealed record WatchKeptOAuthToken( OAuthTokenSlot Slot ) : IStreamQuery<OAuthToken?>;
