/*
 * Checks that reading a project's OAuth secrets finds only the secrets stored for that project and
 * that their text form hides the values. Also checks that a token slot is named after the project
 * id and keyed under the project's token secret, separate from its other secrets.
 */
using Jalronor.Sdk.Desktop.OAuth.Settings;
using Jalronor.Sdk.Desktop.OAuth.Tokens;
using Jalronor.Sdk.Desktop.Projects;
using Stubs;
using Xunit;

namespace Jalronor.Sdk.Desktop.OAuth.Tests;

public class SecretsTests
{
    /// <summary>
    /// A fixed id lets the expected slot name be written out in full.
    /// </summary>
    private static readonly SavedProjectId Project = new(Guid.Parse("6F9619FF-8B86-D011-B42D-00C04FC964FF"));

    [Fact]
    public async Task ReadsAProjectsSecretsAndShowsNeither()
    {
        var store = new InMemorySecretStore();
        var secrets = new SavedProjectSecrets(store);
        await store.WriteAsync(secrets.KeyOf(Project, OAuthSecretNames.ClientSecret), "s3cret", default);
        await store.WriteAsync(secrets.KeyOf(new SavedProjectId(Guid.NewGuid()), OAuthSecretNames.Password), "other", default);

        var read = await OAuthSecrets.ReadAsync(secrets, Project, default);

        Assert.Equal(new OAuthSecrets { ClientSecret = "s3cret" }, read);
        // A present secret prints as *** and an absent one as none, so the value never appears in
        // the text.
        Assert.Equal("OAuthSecrets { ClientSecret = ***, Password = none }", read.ToString());
    }

    [Fact]
    public void TheSlotIsNamedByTheProjectAndKeyedByItsTokenSecret()
    {
        var secrets = new SavedProjectSecrets(new InMemorySecretStore());

        var slot = OAuthTokenSlot.Of(secrets, Project);

        // The name is the id's lowercase form with hyphens.
        Assert.Equal("6f9619ff-8b86-d011-b42d-00c04fc964ff", slot.Name);
        // A separate id with the same value gives the same name, so the name depends on the value
        // only.
        Assert.Equal(OAuthTokenSlot.NameOf(new SavedProjectId(Project.Value)), slot.Name);
        Assert.Equal(secrets.KeyOf(Project, OAuthSecretNames.Token), slot.SecretKey);
        Assert.NotEqual(secrets.KeyOf(Project, OAuthSecretNames.ClientSecret), slot.SecretKey);
    }
}
