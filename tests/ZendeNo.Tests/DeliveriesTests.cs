// Deliveries through the outbox against real peers on loopback: the webhook and SMTP receivers
// (stubs/Peers, in-process), nginx's WebDAV started by run.sh, and the cloud stand-in that
// refuses every licence call.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using ZendeNo.Peers;

namespace ZendeNo.Tests;

public class DeliveriesTests
{
    /// <summary>
    /// Shared scratch folder under the system temp directory; CreateDirectory returns the existing
    /// folder when it is already there, so every run reuses the same one.
    /// </summary>
    static readonly string Tmp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "deliveries")).FullName;
    /// <summary>
    /// Port 0 lets the receiver take any free port, which is why Webhook builds its URL from
    /// Hook.Url. The receiver is static, so every test in the class shares it and its request list.
    /// </summary>
    static readonly WebhookReceiver Hook = new WebhookReceiver(0, Path.Combine(Tmp, "hook")).Start();
    // run.sh makes the certificate and has this machine trust it.
    static readonly SmtpReceiver Smtp = new SmtpReceiver(0, Path.Combine(Tmp, "mail"),
        new X509Certificate2(Environment.GetEnvironmentVariable("ZENDENO_SMTP_CERT") ?? "/tmp/zendeno-run/smtp.pfx", "")).Start();
    /// <summary>
    /// The folder the WebDAV server writes into; the backup test reads uploads straight from disk
    /// here instead of over HTTP.
    /// </summary>
    static readonly string DavRoot = Environment.GetEnvironmentVariable("ZENDENO_WEBDAV_ROOT") ?? "/tmp/zendeno-run/webdav";
    /// <summary>
    /// Looked up through the booth on each access, so tests always use the booth's own outbox.
    /// </summary>
    static Outbox Box => (Outbox)Booth.Get("_outbox")!;

    /// <summary>
    /// The path picks how the receiver answers, as with /status/404/hook and /status/503/hook
    /// below; the last argument tells Save which field is the secret.
    /// </summary>
    static void Webhook(string path = "/hook") =>
        Integrations.Save("webhook", new JsonObject { ["on"] = true, ["url"] = Hook.Url + path, ["secret"] = "s3cret" }, new[] { "secret" });
    /// <summary>
    /// The fixed port is where the WebDAV server listens for these tests; passing another password
    /// lets a test provoke the http_401 answer.
    /// </summary>
    static void Backup(string pw = "backup-test") =>
        Integrations.Save("backup", new JsonObject { ["on"] = true, ["url"] = "http://127.0.0.1:8790/", ["user"] = "zendeno", ["password"] = pw }, new[] { "password" });
    static JsonObject Test(string id, string args = "{}") => (JsonObject)Booth.Call("TestIntegration", id, Booth.Args(args))!;
    /// <summary>
    /// Scans the current outbox list; First throws when no job has the id, for example after the
    /// job has been trimmed away.
    /// </summary>
    static JsonObject Job(string id) => Box.List().OfType<JsonObject>().First(j => (string?)j["id"] == id);
    // Add waits for its run only when no other run is going; otherwise the job waits for the next run.
    static JsonObject Send(JsonObject job)
    {
        // Result blocks until Add finishes; true asks Add to wait for its run when it can.
        var id = (string)Box.Add(job, true).Result["id"]!;
        // When Add could not run the job, keep calling Process until the job leaves queued; the
        // short sleep keeps the loop from spinning hard. A job that stays queued would hang the
        // test here.
        while ((string?)Job(id)["state"] == "queued") { Box.Process().Wait(); Thread.Sleep(20); }
        // Read again so the caller sees the final state, tries and error.
        return Job(id);
    }

    [Fact]
    public void WebhookIsDeliveredSigned()
    {
        Webhook();
        // Counting the requests first lets the test pick out its own request, since other tests
        // also send to the shared receiver.
        var n = Hook.Requests.Count;
        Assert.True((bool)Booth.Call("Webhook", Booth.Args("""{"name":"photo","data":{"n":1},"wait":true}"""))!);
        // WaitFor returns a bool instead of throwing, so the assert is what fails when nothing
        // arrives; n + 1 means one new request since the count.
        Assert.True(Hook.WaitFor(n + 1));
        var r = Hook.Requests[n];
        var body = JsonNode.Parse(r.Body)!;
        Assert.Equal(("photo", 1, Environment.MachineName), ((string?)body["event"], (int)body["data"]!["n"]!, (string?)body["device"]));
        Assert.NotNull(body["at"]);
        // Recomputes the signature as HMAC-SHA256 of the exact body bytes under the saved secret,
        // written as lowercase hex without dashes; any change to the key or the body bytes breaks
        // the match.
        var sig = BitConverter.ToString(new HMACSHA256(Encoding.UTF8.GetBytes("s3cret")).ComputeHash(Encoding.UTF8.GetBytes(r.Body))).Replace("-", "").ToLowerInvariant();
        Assert.Equal("sha256=" + sig, r.Headers["X-ZendeNo-Signature"]);
        Assert.Equal("Delivered", (string?)Test("webhook")["msg"]);
    }

    [Fact]
    public void WebhookRefusalFailsAtOnceAndAnOutageRetries()
    {
        Webhook("/status/404/hook");
        var t = Test("webhook");
        // A refusal is reported to the test call as "http_" followed by the status code.
        Assert.Equal((false, "http_404"), ((bool)t["ok"]!, (string?)t["msg"]));
        // Last picks the newest job with this error, because earlier runs can leave older http_404
        // jobs in the list.
        var failed = Box.List().OfType<JsonObject>().Last(j => (string?)j["error"] == "http_404");
        // The test expects a refusal to fail the job at once, with tries still at 0.
        Assert.Equal(("failed", 0), ((string?)failed["state"], (int)failed["tries"]!));

        var n = Hook.Requests.Count;
        Box.RetryAll();   // outbox.retry: the failed job is sent again
        // The retried job reaches the receiver again, which is all this checks; the path still
        // answers 404.
        Assert.True(Hook.WaitFor(n + 1));

        Webhook("/status/503/hook");
        var j = Send(new JsonObject { ["type"] = "webhook", ["name"] = "t" });
        // A 503 counts as an outage: the job is expected to move to retry with one try counted,
        // and it stays pending.
        Assert.Equal(("retry", 1, "http_503"), ((string?)j["state"], (int)j["tries"]!, (string?)j["error"]));
        Assert.True(Box.Pending() > 0);
    }

    [Fact]
    public void BackupLandsInWebDavAndShareStopsAtTheLicence()
    {
        Backup();
        var t = Test("backup");
        // The result JSON is passed as the message, so a failure shows what the backup test
        // reported.
        Assert.True((bool)t["ok"]!, t.ToJsonString());
        Assert.StartsWith("ZendeNo backup test", File.ReadAllText(Path.Combine(DavRoot, "_test", "backup-test.txt")));

        // A fresh event name each run, six hex characters from a GUID, so the backup folder for it
        // starts empty.
        var ev = "Share " + Guid.NewGuid().ToString("N")[..6];
        var photo = Booth.SavePhoto(ev);
        var share = Booth.Call("Share", new JsonObject { ["path"] = photo, ["code"] = "GAL1", ["event"] = ev, ["backup"] = true })!;
        // The share itself stops at the licence check and waits in retry with no_license, but the
        // backup copy below is still expected to arrive.
        Assert.Equal(("retry", "no_license"), ((string?)share["state"], (string?)share["error"]));
        var copy = Path.Combine(DavRoot, ev, Path.GetFileName(photo));
        // The copy is written asynchronously, so the test polls up to 100 times at 100 ms, about
        // ten seconds.
        for (int i = 0; i < 100 && !File.Exists(copy); i++) Thread.Sleep(100);
        Assert.Equal(File.ReadAllBytes(photo), File.ReadAllBytes(copy));

        Backup("wrong");
        // A wrong password comes back as the WebDAV server's 401.
        Assert.Equal("http_401", (string?)Test("backup")["msg"]);
    }

    static void Email(int port) =>
        Integrations.Save("email", new JsonObject { ["on"] = true, ["smtp"] = "127.0.0.1:" + port, ["sender"] = "booth@venue.test", ["user"] = "", ["password"] = "pw" }, new[] { "password" });

    [Fact]
    public void EmailTestReachesTheMailServerOverStartTlsOnly()
    {
        Email(Smtp.Port);
        var n = Smtp.Messages.Count;
        Assert.True((bool)Test("email", """{"to":"guest@venue.test"}""")["ok"]!);
        var m = Smtp.Messages[n];
        Assert.Equal(("booth@venue.test", "booth@venue.test", "guest@venue.test"), (m.User, m.From, m.To.Single()));
        Assert.Contains("Test message from ZendeNo", m.Data);

        // A second receiver built without a certificate, so it offers no STARTTLS; using disposes
        // it when the test ends.
        using var plain = new SmtpReceiver(0, Path.Combine(Tmp, "plain")).Start();
        Email(plain.Port);
        // The test call is expected to throw instead of falling back to plain text, and no message
        // reaches the receiver.
        Assert.Throws<NotSupportedException>(() => Test("email", """{"to":"guest@venue.test"}"""));
        Assert.Empty(plain.Messages);
    }

    [Fact]
    public void GalleryCallsStopAtTheLicence()
    {
        using var cloud = new CloudStandIn(0, Tmp).Start();
        // The variable is process-wide and stays set after this test; LicenseTests sets it again
        // in its constructor.
        Environment.SetEnvironmentVariable("ZENDENO_API", cloud.Url);
        // Test runs twice, once for each field, and each run is a separate call.
        Assert.Equal((false, "License: unlicensed"), ((bool)Test("gallery")["ok"]!, (string?)Test("gallery")["msg"]));
        Assert.Equal("No license on this PC", Assert.Throws<InvalidOperationException>(() => Booth.Call("MailGallery", Booth.Args("""{"to":"a@b.c","code":"G"}"""))).Message);
        // The service counts as reachable even though every licensed call is stopped.
        Assert.True((bool)Booth.Call("Online")!);
        // The test expects -1 when the delete is refused for lack of a licence.
        Assert.Equal(-1, Box.DeleteOnline("G", null).Result);
        // No request under /api/ may reach the server: the licence check must stop each gallery
        // call before it goes out.
        Assert.Empty(cloud.Requests.Where(r => r.Path.StartsWith("/api/")));
    }

    [Fact]
    public void UnknownJobsFailTrimKeepsTheLast200AndForgetReturnsIds()
    {
        var first = Send(new JsonObject { ["type"] = "fax" });
        // An unknown type fails at once, and the error names the type.
        Assert.Equal(("failed", "unknown job fax"), ((string?)first["state"], (string?)first["error"]));
        // false: these are queued without waiting for a run, so the loop below drives them.
        var ids = Enumerable.Range(0, 200).Select(_ => (string)Box.Add(new JsonObject { ["type"] = "fax" }, false).Result["id"]!).ToList();
        while (ids.Any(id => (string?)Job(id)["state"] == "queued")) { Box.Process().Wait(); Thread.Sleep(20); }
        // 202 fax jobs have been sent by the time of the checks below; the test expects the first
        // to be gone and 201 finished jobs to remain in the list.
        Send(new JsonObject { ["type"] = "fax" });
        Assert.DoesNotContain(Box.List(), j => (string?)j!["id"] == (string?)first["id"]);
        Assert.Equal(201, Box.List().Count(j => (string?)j!["state"] is "done" or "failed"));

        var photo = Booth.SavePhoto("Forget");
        // A share job carrying both ids, so Forget has something to report.
        Send(new JsonObject { ["type"] = "share", ["path"] = photo, ["code"] = "G", ["mediaId"] = "m1", ["mid"] = "d1" });
        // Forget returns the ids held by the photo's jobs, mediaId then mid, and removes those
        // jobs.
        Assert.Equal(new[] { "m1", "d1" }, Box.Forget(photo));
        Assert.DoesNotContain(Box.List(), j => (string?)j!["path"] == photo);
    }
}
