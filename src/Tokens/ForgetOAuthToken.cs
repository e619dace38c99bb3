namespace Jalronor.Sdk.Desktop.OAuth.Tokens;

using Jalronor.Sdk.Application.Commands;

/// <summary>Forgets the token occupying a slot.</summary>
/// <param name="Slot">The slot to forget.</param>
public sealed record ForgetOAuthToken(OAuthTokenSlot Slot) : ICommand;
