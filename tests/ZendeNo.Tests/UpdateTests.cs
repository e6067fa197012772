// update.check and update.install against the update-server stand-in (stubs/Peers), with the
// installer stand-in (stubs/Installer) served as the release.
using ZendeNo.Peers;

namespace ZendeNo.Tests;

public class UpdateTests
{
    /// <summary>
    /// A new folder for each test, since xUnit builds a new instance per test, so releases from one
    /// test never show up in another.
    /// </summary>
    readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "updates-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// Copies the built Installer.exe under each release name, serves the folder over HTTP, and
    /// points ZENDENO_UPDATES at it.
    /// </summary>
    CloudStandIn Serve(params string[] names)
    {
        foreach (var n in names) File.Copy(Path.Combine(AppContext.BaseDirectory, "Installer.exe"), Path.Combine(_dir, n));
        var s = new CloudStandIn(0, _dir).Start();
        Environment.SetEnvironmentVariable("ZENDENO_UPDATES", s.Url);
        return s;
    }

    [Fact]
    public void CheckFindsANewerRelease()
    {
        using var s = Serve("ZendeNo-Setup-0.9.0.exe", "ZendeNo-Setup-99.0.1.exe");
        var j = Updater.Check().Result;
        // The highest version served wins; current is the running app's version.
        Assert.Equal(("99.0.1", LicenseService.AppVersion, true), ((string?)j["version"], (string?)j["current"], (bool)j["newer"]!));
        File.Delete(Path.Combine(_dir, "ZendeNo-Setup-99.0.1.exe"));
        // With only 0.9.0 left, nothing newer is offered.
        Assert.False((bool)Updater.Check().Result["newer"]!);
    }

    [Fact]
    public void InstallRunsTheVerifiedInstallerThenCloses()
    {
        using var s = Serve("ZendeNo-Setup-99.0.0.exe");
        var log = Path.Combine(_dir, "ran.txt");
        Environment.SetEnvironmentVariable("ZENDENO_INSTALLER_LOG", log);
        var closed = new ManualResetEventSlim();
        // Install returns the version it started and then calls the close callback.
        Assert.Equal("99.0.0", (string?)Updater.Install(closed.Set).Result["version"]);
        Assert.True(closed.Wait(10000));
        // The installer writes its log on its own, so the test polls for up to about ten seconds.
        for (int i = 0; i < 100 && !File.Exists(log); i++) Thread.Sleep(100);
        // The installer is expected to run silently with the relaunch flag.
        Assert.EndsWith("ZendeNo-Setup-99.0.0.exe\t/S /RELAUNCH", File.ReadAllText(log).Trim());
    }

    [Fact]
    public void BadReleasesAreRefused()
    {
        using (Serve("ZendeNo-Setup-99.1.0.exe"))
        {
            // A checksum file whose digest does not match the installer.
            File.WriteAllText(Path.Combine(_dir, "ZendeNo-Setup-99.1.0.exe.sha256"), new string('0', 64));
            // Result wraps the failure in an AggregateException, so the real error is the
            // InnerException.
            var e = Assert.ThrowsAny<Exception>(() => Updater.Install(() => { }).Result).InnerException!;
            Assert.StartsWith("Download damaged", e.Message);
            // The damaged download is expected to be deleted.
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "ZendeNoUpdate", "ZendeNo-Setup-99.1.0.exe")));
            // A four-part version is refused by name.
            File.Move(Path.Combine(_dir, "ZendeNo-Setup-99.1.0.exe"), Path.Combine(_dir, "ZendeNo-Setup-99.2.0.0.exe"));
            Assert.Equal("Bad installer name", Assert.ThrowsAny<Exception>(() => Updater.Install(() => { }).Result).InnerException!.Message);
            File.Move(Path.Combine(_dir, "ZendeNo-Setup-99.2.0.0.exe"), Path.Combine(_dir, "ZendeNo-Setup-v99.5.0.exe"));
            Assert.False((bool)Updater.Check().Result["newer"]!);   // "v99.5.0" does not parse as a version
        }
        // The receiver's /status/503 route stands for an update server that is down.
        using var down = new WebhookReceiver(0, _dir).Start();
        Environment.SetEnvironmentVariable("ZENDENO_UPDATES", down.Url + "/status/503");
        // Check reports the failure as an error field instead of throwing.
        Assert.Equal("http 503", (string?)Updater.Check().Result["error"]);
    }
}
