/*
 * Checks a round trip through CredentialStore under a server address made unique by a fresh GUID,
 * so no login saved earlier can match.
 */
namespace BrameRia.Tests;

public class CredentialStoreTests
{
    [Fact]
    public void ALoginIsSavedReadBackAndDeleted()
    {
        Assert.True(CredentialStore.IsSupported, CredentialStore.UnsupportedReason);
        var server = "https://" + Guid.NewGuid().ToString("N") + ".example";
        Assert.Null(CredentialStore.Read(server));
        CredentialStore.Save(server, "ann", "pässwörd €");
        // Reading with the address upper-cased still finds the login, so lookup ignores case.
        Assert.Equal(("ann", "pässwörd €"), CredentialStore.Read(server.ToUpperInvariant()));
        CredentialStore.Save(server, "bob", "");
        Assert.Equal(("bob", ""), CredentialStore.Read(server));
        CredentialStore.Delete(server);
        Assert.Null(CredentialStore.Read(server));
        // A second delete of an entry that is already gone must not throw.
        CredentialStore.Delete(server);
        Assert.Throws<ArgumentException>(() => CredentialStore.Save(server, "ann", new string('x', 1281)));
        Assert.Throws<ArgumentException>(() => CredentialStore.Save(" ", "ann", "secret"));
    }
}
