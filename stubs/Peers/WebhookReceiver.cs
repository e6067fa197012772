/*
 * Stand-in for the venue's webhook server on loopback. It records every request (method, path,
 * headers, body) in Requests and as one JSON file per request (0001.json, 0002.json, ...) in its
 * folder, and answers 200 {"ok":true}. A path starting /status/<code> (e.g. /status/404/hook)
 * answers that code instead, so a test can make the venue's server refuse or fail.
 */
using System.Net;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ZendeNo.Peers;

public sealed class WebhookReceiver(int port, string folder) : HttpPeer<WebhookReceiver>(port)
{
    int _n;
    public string Folder { get; } = Directory.CreateDirectory(folder).FullName;

    protected override void Keep(Recorded r)
    {
        var h = new JsonObject();
        foreach (var kv in r.Headers) h[kv.Key] = kv.Value;
        var j = new JsonObject { ["method"] = r.Method, ["path"] = r.Path, ["headers"] = h, ["body"] = r.Body };
        File.WriteAllText(Path.Combine(Folder, Interlocked.Increment(ref _n).ToString("0000") + ".json"), j.ToJsonString());
    }

    protected override void Handle(Recorded r, HttpListenerResponse res)
    {
        var m = Regex.Match(r.Path, "^/status/([2-5][0-9][0-9])(/|$)");
        if (m.Success) Reply(res, int.Parse(m.Groups[1].Value), "{\"ok\":false}");
        else Reply(res, 200, "{\"ok\":true}");
    }
}
