// Integrations as the admin page saves, reads, exports and imports them.
namespace ZendeNo.Tests;

public class IntegrationsTests
{
    [Fact]
    public void SaveHidesSecretsAndAnEmptyOneKeepsTheOld()
    {
        // "password" is marked as the secret field, so it is hidden from the UI.
        Integrations.Save("backup", Booth.Args("""{"on":true,"url":"http://127.0.0.1:1/dav","user":"booth","password":"pa55"}"""), new[] { "password" });
        var ui = Integrations.ForUi()["backup"]!;
        Assert.DoesNotContain("pa55", ui.ToJsonString());
        // The UI sees only a flag saying that a secret is set.
        Assert.True((bool)ui["secrets"]!["password"]!);
        Assert.DoesNotContain("pa55", Store.Get("integrations")!.ToJsonString());   // protected at rest
        Assert.True(Integrations.On("backup"));
        Assert.Equal("pa55", Integrations.Str("backup", "password"));

        // The empty password keeps the stored one, while the url and on fields are replaced.
        Integrations.Save("backup", Booth.Args("""{"on":false,"url":"http://127.0.0.1:2/dav","user":"booth","password":""}"""), new[] { "password" });
        Assert.Equal("pa55", Integrations.Str("backup", "password"));
        Assert.Equal("http://127.0.0.1:2/dav", Integrations.Str("backup", "url"));
        Assert.False(Integrations.On("backup"));
    }

    [Fact]
    public void ExportImportRoundTrip()
    {
        Integrations.Save("webhook", Booth.Args("""{"on":true,"url":"http://127.0.0.1:1/h","secret":"k3y"}"""), new[] { "secret" });
        var ex = Integrations.Export();
        // An empty object with no secrets is expected to clear the webhook entry.
        Integrations.Import(new JsonObject(), new string[0]);   // replaces what is there
        Assert.Null(Integrations.Str("webhook", "url"));
        // DeepClone is needed because a System.Text.Json node that already has a parent, here ex,
        // cannot be attached anywhere else.
        Integrations.Import((JsonObject)ex["data"]!.DeepClone(), ex["secrets"]!.AsArray().Select(x => (string)x!));
        Assert.Equal("k3y", Integrations.Str("webhook", "secret"));
        Assert.True(Integrations.On("webhook"));
        // A second export must match the first byte for byte.
        Assert.Equal(ex.ToJsonString(), Integrations.Export().ToJsonString());
    }
}
