// The jobs the shell does itself: state and settings, saving media, the gallery, the page's store,
// files, printing, spin, music and video.
using System.Diagnostics;

namespace ZendeNo.Tests;

/// <summary>
/// Every test goes through Booth's one shared MainForm, and parallel runs are turned off for the
/// assembly, so a test may find settings, photos or store keys that an earlier test left behind.
/// </summary>
public class CoreTests
{
    static JsonObject A(string json) => Booth.Args(json);

    [Fact]
    public void StateSettingsAndPin()
    {
        // The padded name and the out-of-range countdown are sent on purpose: the assertions
        // expect the name trimmed, countdown clamped to 10 and the PIN left unchanged although
        // adminPin was sent.
        var s = Booth.Call("SaveSettings", A("""{"eventName":"  Garden Party  ","countdown":99,"adminPin":"000000","layout":"strip"}"""))!;
        Assert.Equal("Garden Party", (string?)s["settings"]!["eventName"]);
        Assert.Equal(10, (int)s["settings"]!["countdown"]!);
        Assert.Equal("strip", (string?)s["settings"]!["layout"]);
        Assert.NotNull(s["version"]);
        Assert.Equal("123456", ((Settings)Booth.Get("_set")!).AdminPin);   // saveSettings never changes the PIN
        Assert.Throws<InvalidOperationException>(() => Booth.Call("SetPin", "12a456"));
        Booth.Call("SetPin", "654321");
        Assert.Equal("654321", Settings.Load().AdminPin);
        // The PIN is saved to settings and outlives this test, so it is put back to 123456 for
        // whatever runs next.
        Booth.Call("SetPin", "123456");
    }

    [Fact]
    public void SaveMediaListRenameDeletePurge()
    {
        // A random suffix keeps this test's event folder apart from photos that other runs or
        // tests have saved.
        var ev = "Gallery " + Guid.NewGuid().ToString("N")[..6];
        var a = Booth.SavePhoto(ev);
        // The pause makes the second photo later than the first; MediaList is then expected to
        // list b before a, newest first.
        Thread.Sleep(5);
        var b = Booth.SavePhoto(ev);
        Assert.StartsWith(Path.Combine(Paths.Photos, $"{DateTime.Now:yyyy-MM-dd} {ev}"), a);
        Assert.Throws<InvalidOperationException>(() => Booth.Call("SaveMedia", A("""{"dataUrl":"data:text/plain;base64,aGk="}""")));

        var list = (JsonArray)Booth.Call("MediaList", ev)!;
        Assert.Equal(new[] { b, a }, list.Select(x => (string)x!["path"]!));
        Assert.StartsWith("https://photos.zendeno/", (string)list[0]!["url"]!);

        // The result's moved value is expected to be 1 even though both photos are then listed
        // under the new name, so the test rewrites both paths to match.
        Assert.Equal(1, (int)Booth.Call("MediaRename", ev, ev + " B")!["moved"]!);
        a = a.Replace(ev, ev + " B"); b = b.Replace(ev, ev + " B");
        Assert.Equal(2, ((JsonArray)Booth.Call("MediaList", ev + " B")!).Count);

        // /etc/passwd lies outside the photos folder; only one deletion is expected, so that path
        // is passed over.
        var del = Booth.Call("MediaDelete", new JsonObject { ["paths"] = new JsonArray(a, "/etc/passwd") })!;
        Assert.Equal(1, (int)del["deleted"]!);
        Assert.False(File.Exists(a));

        MediaLinks.Set(b, "mid-b");
        Assert.Equal("mid-b", (string?)((JsonArray)Booth.Call("MediaList", ev + " B")!)[0]!["mid"]);
        // Purging by media id deletes b's file and drops its link, while the unknown id "other"
        // adds nothing to the count.
        Assert.Equal(1, (int)Booth.Call("MediaPurge", A("""{"ids":["mid-b","other"]}"""))!["deleted"]!);
        Assert.False(File.Exists(b));
        Assert.Null(MediaLinks.Get(b));
    }

    [Fact]
    public void StoreKeepsValuesByKey()
    {
        Assert.Null(Store.Get("page-test"));
        Store.Set("page-test", JsonNode.Parse("""{"code":"ABC","n":[1,2]}"""));
        Assert.Equal("""{"code":"ABC","n":[1,2]}""", Store.Get("page-test")!.ToJsonString());
        Store.Set("page-test", null);
        Assert.Null(Store.Get("page-test"));
    }

    [Fact]
    public void WriteTextAndFileStayInTheirFolder()
    {
        // The name "../cfg.json" would step out of the folder; the expected path keeps the dots
        // but turns the slash into an underscore, and the bytes expected below begin with a UTF-8
        // byte-order mark.
        var t = (string)Booth.Call("WriteText", A("""{"folder":"exports","name":"../cfg.json","text":"{}"}"""))!;
        Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ZendeNo", "exports", ".._cfg.json"), t);
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF, (byte)'{', (byte)'}' }, File.ReadAllBytes(t));
        var f = (string)Booth.Call("WriteFile", A("""{"folder":"copies","name":"a.jpg","b64":"AQID"}"""))!;
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(f));
    }

    [Fact]
    public void PrintEndsAsPdfInTheCupsQueue()
    {
        // The sixth field of the user's passwd line is the home folder, where the CUPS PDF queue
        // is expected to write into PDF.
        var home = File.ReadLines("/etc/passwd").First(l => l.StartsWith(Environment.UserName + ":")).Split(':')[5];
        var outDir = Path.Combine(home, "PDF");
        var before = Directory.Exists(outDir) ? Directory.GetFiles(outDir).Length : 0;
        var photo = Booth.SavePhoto("Print", 600, 400);
        var r = Booth.Call("PrintPhoto", new JsonObject { ["path"] = photo, ["copies"] = 1 })!;
        Assert.Contains("x1 photo", (string)r["report"]!);
        var until = DateTime.Now.AddSeconds(30);
        while ((Directory.Exists(outDir) ? Directory.GetFiles(outDir, "*.pdf").Length : 0) <= before && DateTime.Now < until) Thread.Sleep(250);
        Assert.True(Directory.GetFiles(outDir, "*.pdf").Length > before, "no PDF from the CUPS queue");
        Assert.Throws<InvalidOperationException>(() => Booth.Call("PrintPhoto", new JsonObject { ["path"] = "/etc/hosts" }));
    }

    [Fact]
    public void SpinReportsThePeakOfEachWindow()
    {
        var file = Path.GetTempFileName();
        // Forty readings alternate (3,4,0), whose length is sqrt(9+16) = 5, with (0,0,1), whose
        // length is 1; the assertions expect 5.0 among the levels and nothing above it.
        File.WriteAllLines(file, Enumerable.Range(0, 40).Select(i => i % 2 == 0 ? "3 4 0" : "0 0 1"));
        Environment.SetEnvironmentVariable("ZENDENO_GYRO", file);
        try
        {
            var spin = (Spin)Booth.Get("_spin")!;
            var levels = new List<double>();
            spin.Level += w => { lock (levels) levels.Add(w); };
            Assert.True(spin.Available);
            Assert.True(spin.Start());
            Thread.Sleep(700);
            spin.Stop();
            lock (levels) Assert.Contains(5.0, levels);
            Assert.DoesNotContain(levels, w => w > 5.0);
        }
        finally { Environment.SetEnvironmentVariable("ZENDENO_GYRO", null); }
        // ZENDENO_GYRO is cleared by now, so a new Spin finds no sensor and Start is expected to
        // fail.
        Assert.False(new Spin().Start());   // no sensor
    }

    static byte[] Ffmpeg(string ext, params string[] args)
    {
        var outp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ext);
        var psi = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "ffmpeg.exe"), "-hide_banner -loglevel error -y " + string.Join(" ", args) + " " + outp) { UseShellExecute = false };
        using (var p = Process.Start(psi)!) p.WaitForExit();
        return File.ReadAllBytes(outp);
    }

    [Fact]
    public void MusicAndVideoThroughFfmpeg()
    {
        Assert.True((bool)Booth.Call("VideoCaps")!["ffmpeg"]!);
        var wav = Ffmpeg(".wav", "-f lavfi -i sine=frequency=440:duration=2");
        var saved = Booth.Call("MusicSave", new JsonObject { ["dataUrl"] = "data:audio/wav;base64," + Convert.ToBase64String(wav), ["name"] = "../Song One.wav" })!;
        Assert.Equal("Song One.wav", (string)saved["name"]!);
        Assert.Contains("Song One.wav", ((JsonArray)Booth.Call("MusicList")!).Select(x => (string)x!));

        // A 2-second clip at 10 frames a second gives the 20 input frames asserted below;
        // outFrames may come out one lower after muxing with -shortest.
        var webm = Ffmpeg(".webm", "-f lavfi -i testsrc=duration=2:size=160x120:rate=10 -c:v libvpx");
        var r = Booth.Call("VideoFfmpeg", new JsonObject
        {
            ["input"] = "data:video/webm;base64," + Convert.ToBase64String(webm),
            ["music"] = "Song One.wav",
            ["args"] = new JsonArray("-y", "-i", "{in}", "-i", "{au}", "-c:v", "mpeg4", "-c:a", "aac", "-shortest", "{out}"),
        })!;
        Assert.StartsWith("data:video/mp4;base64,", (string)r["dataUrl"]!);
        Assert.Equal(20, (int)r["frames"]!);
        Assert.True((int)r["outFrames"]! >= 19);
        // An unknown codec makes ffmpeg exit with an error, and VideoFfmpeg is expected to throw a
        // message starting "ffmpeg failed".
        var bad = Assert.Throws<InvalidOperationException>(() => Booth.Call("VideoFfmpeg", new JsonObject
        {
            ["input"] = "data:video/webm;base64," + Convert.ToBase64String(webm),
            ["args"] = new JsonArray("-i", "{in}", "-c:v", "nosuchcodec", "{out}"),
        }));
        Assert.StartsWith("ffmpeg failed", bad.Message);
    }
}
