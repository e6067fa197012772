// The licence and account jobs against the cloud stand-in (stubs/Peers), which refuses every
// licence and account call: nothing here can make a key.
using ZendeNo.Peers;

namespace ZendeNo.Tests;

public class LicenseTests
{
    /// <summary>
    /// Port 0 lets the server take any free port; the single static instance and its request log
    /// are shared by every test in the class.
    /// </summary>
    static readonly CloudStandIn Cloud = new CloudStandIn(0, Path.GetTempPath()).Start();
    static LicenseService Lic => (LicenseService)Booth.Get("_lic")!;

    /// <summary>
    /// xUnit builds a new instance for each test, so this resets ZENDENO_API before every test,
    /// since other tests point it elsewhere.
    /// </summary>
    public LicenseTests() => Environment.SetEnvironmentVariable("ZENDENO_API", Cloud.Url);

    /// <summary>
    /// Reads the booth's licence service, then runs the async call through Booth.Run and returns
    /// its result.
    /// </summary>
    static T Run<T>(Func<LicenseService, Task<T>> call)
    {
        var lic = Lic;
        return Booth.Run(() => call(lic));
    }

    [Fact]
    public void StartupRefreshWithNoKeyIsUnlicensed()
    {
        var n = Cloud.Requests.Count;
        Assert.Equal("unlicensed", (string?)Run(l => l.Refresh())["state"]);
        var s = Booth.Call("State")!;
        Assert.False((bool)s["license"]!["valid"]!);
        Assert.True((bool)s["watermark"]!);
        // With no key stored, refreshing must not contact the server at all.
        Assert.Equal(n, Cloud.Requests.Count);   // no key, no call
    }

    [Fact]
    public void ActivateIsRefusedWithTheServersText()
    {
        // ThrowsAny also accepts subclasses of InvalidOperationException.
        var e = Assert.ThrowsAny<InvalidOperationException>(() => Run(l => l.Activate("ZD-1234-5678")));
        Assert.Equal(CloudStandIn.Refusal, e.Message);
        // The refusal leaves no key behind, and the watermark stays on.
        Assert.Null(Lic.Key);
        Assert.True(Lic.Watermark());
        var q = Cloud.Requests.Last();
        Assert.Equal("/api/v1/license/activate", q.Path);
        // Activation sends this PC's fingerprint in the JSON body.
        Assert.Equal(Lic.Fingerprint, (string?)JsonNode.Parse(q.Body)!["fingerprint"]);
    }

    [Fact]
    public void LoginIsRefused()
    {
        var e = Assert.ThrowsAny<InvalidOperationException>(() => Run(l => l.Login("owner@example.com", "pw")));
        Assert.Equal(CloudStandIn.Refusal, e.Message);
        Assert.Null(Lic.Status()["account"]);
    }

    [Fact]
    public void UnreachableServiceGivesTheOfflineState()
    {
        // A port nobody listens on, so every call fails to connect.
        Environment.SetEnvironmentVariable("ZENDENO_API", "http://127.0.0.1:" + Loopback.FreePort());
        try
        {
            // StartTrial is expected to report an offline state instead of throwing.
            var s = Run(l => l.StartTrial());
            Assert.True((bool)s["offline"]!);
            Assert.False((bool)s["valid"]!);
            Assert.Null(Lic.Key);
        }
        finally { Environment.SetEnvironmentVariable("ZENDENO_API", Cloud.Url); }
    }

    [Fact]
    public void CloudWithoutSignInIsRefused()
    {
        var n = Cloud.Requests.Count;
        // Rejected before any request is sent, which the count check below confirms.
        var e = Assert.Throws<InvalidOperationException>(() => Run(l => l.Cloud("GET", "/api/v1/account/me", null)));
        Assert.Contains("Not signed in", e.Message);
        Assert.Equal(n, Cloud.Requests.Count);
    }
}
