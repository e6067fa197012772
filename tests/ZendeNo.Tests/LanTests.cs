// Phone download: lanUrl and diag through MainForm's LanServer, fetched through 127.0.0.1 only
// (the URL's port and path, never the machine's LAN address). Synchronous: the form puts the Windows
// Forms context on the test thread, which no loop pumps here.
using System.Net.Sockets;

namespace ZendeNo.Tests;

public class LanTests
{
    static LanServer Lan => (LanServer)Booth.Get("_lan")!;
    static string Local(string url) => "http://127.0.0.1" + url.Substring(url.IndexOf(':', "http://".Length));

    /// <summary>The status line for a request target sent as it is, so no client tidies its "..".</summary>
    static string Raw(int port, string target)
    {
        using var c = new TcpClient("127.0.0.1", port);
        var s = c.GetStream();
        var q = System.Text.Encoding.ASCII.GetBytes($"GET {target} HTTP/1.1\r\nHost: booth\r\n\r\n");
        s.Write(q, 0, q.Length);
        return new StreamReader(s).ReadLine()!;
    }

    [Fact]
    public void LanUrlServesTheSavedPhoto()
    {
        var photo = Booth.SavePhoto("Lan Party");
        var url = Lan.Url(photo)!;
        Assert.StartsWith($"http://{LanServer.LocalIp()}:", url);
        using var web = new System.Net.WebClient();
        Assert.Equal(File.ReadAllBytes(photo), web.DownloadData(Local(url)));
        Assert.Equal("image/jpeg", web.ResponseHeaders["Content-Type"]);
    }

    [Fact]
    public void OutsidePhotosMissingOrAFolderIs404()
    {
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(Paths.Photos)!, "outside.txt"), "not for guests");
        var port = new Uri(Local(Lan.Url(Booth.SavePhoto("Lan Party"))!)).Port;
        foreach (var t in new[] { "/../outside.txt", "/..%2Foutside.txt", "/missing.jpg", "/" })
            Assert.Equal("HTTP/1.1 404 Not Found", Raw(port, t));
    }

    [Fact]
    public void DiagGivesALanUrl()
    {
        var d = Booth.Call("Diag")!;
        Assert.Null(d["lanError"]);
        using var web = new System.Net.WebClient();
        Assert.Equal("ZendeNo offline download test", web.DownloadString(Local((string)d["lanUrl"]!)));
    }
}
