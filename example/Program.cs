// Signs in as a desktop host would, against the issuer named on the command line:
//   dotnet run --project example -- FLOW ISSUER CLIENT_ID CLIENT_SECRET [USERNAME PASSWORD]
using Jalronor.Sdk.Application.Dispatching;
using Jalronor.Sdk.Desktop.OAuth.DependencyInjection;
using Jalronor.Sdk.Desktop.OAuth.Settings;
using Jalronor.Sdk.Desktop.OAuth.Tokens;
using Jalronor.Sdk.Desktop.Projects;
using Jalronor.Sdk.Desktop.Storage;
using Microsoft.Extensions.DependencyInjection;
using Stubs;

// The same in-memory store is registered for the container and wrapped by SavedProjectSecrets
// below, so values written through either land in one key space.
var store = new InMemorySecretStore();
var services = new ServiceCollection();
services.AddSingleton(TimeProvider.System);
services.AddSingleton<ISecretStore>(store);
services.AddSingleton<IOAuthTokens>(new HttpOAuthTokens(new HttpClient(), TimeProvider.System));
services.AddDesktopOAuth().Unavailable();
using var provider = services.BuildServiceProvider();
using var scope = provider.CreateScope();
var dispatcher = scope.ServiceProvider.GetRequiredService<IDispatcher>();

var project = new SavedProjectId(Guid.NewGuid());
var projectSecrets = new SavedProjectSecrets(store);
// args[3] is CLIENT_SECRET; KeyOf builds the same projects/{id}/{name} key that
// SavedProjectSecrets.ReadAsync reads, so OAuthSecrets.ReadAsync can find it.
await store.WriteAsync(projectSecrets.KeyOf(project, OAuthSecretNames.ClientSecret), args[3], default);
// The password is stored only when both USERNAME and PASSWORD are given; otherwise its key stays
// empty and reads back as null.
if (args.Length > 5)
{
    await store.WriteAsync(projectSecrets.KeyOf(project, OAuthSecretNames.Password), args[5], default);
}

var secrets = await OAuthSecrets.ReadAsync(projectSecrets, project, default);
Console.WriteLine($"Read {secrets}");

var written = new OAuthClientSettings
{
    Flow = Enum.Parse<OAuthFlow>(args[0], ignoreCase: true),
    UsesDiscovery = true,
    Issuer = args[1],
    ClientId = args[2],
    Username = args.ElementAtOrDefault(4),
    Scope = "openid profile",
};
if (!OAuthClientSettings.TryCreate(written, out var settings, out var refused))
{
    foreach (var refusal in refused)
    {
        Console.WriteLine($"Refused {refusal.Field}: {refusal.Reason}");
    }

    return 1;
}

var slot = OAuthTokenSlot.Of(projectSecrets, project);
// HttpOAuthTokens reports to this only in the device code flow, once, before it starts polling.
var deviceCode = new Progress<OAuthDeviceCode>(code => Console.WriteLine(
    $"Enter {code.UserCode} at {code.VerificationUri} (or open {code.VerificationUriComplete}) before {code.ExpiresAt:T}"));
var outcome = await dispatcher.SendAsync(new ObtainOAuthToken(slot, settings, secrets, deviceCode));
Console.WriteLine(outcome.Failure is { } failure
    ? $"Refused: {failure.Refusal} {failure.Error} {failure.Description}"
    : "Signed in.");

// Reads back what the slot keeps after the attempt; a null result prints as nothing.
var kept = await dispatcher.QueryAsync(new GetKeptOAuthToken(slot));
Console.WriteLine($"Kept: {kept?.ToString() ?? "nothing"}");
foreach (var claim in kept?.Claims ?? [])
{
    Console.WriteLine($"  {claim.Name} = {claim.Value}");
}

// The slot is cleared whether or not sign-in succeeded; the exit code still follows the outcome.
await dispatcher.SendAsync(new ForgetOAuthToken(slot));
Console.WriteLine("Forgotten.");
return outcome.Token is null ? 1 : 0;
