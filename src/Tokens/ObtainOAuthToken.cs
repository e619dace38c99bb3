/*
 * Command asking for a sign-in into one slot, answered with an OAuthOutcome.
 */
using Jalronor.Sdk.Application.Commands;
using Jalronor.Sdk.Desktop.OAuth.Settings;

namespace Jalronor.Sdk.Desktop.OAuth.Tokens;


public sealed record ObtainOAuthToken(
    OAuthTokenSlot Slot,
    OAuthClientSettings Settings,
    OAuthSecrets Secrets,
    IProgress<OAuthDeviceCode>? DeviceCode )
    : ICommand<OAuthOutcome>;
