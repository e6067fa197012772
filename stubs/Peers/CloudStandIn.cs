/*
 * Stand-in for the maker's servers on loopback: the booth's cloud service (licence, account,
 * gallery, share email; LicenseService.Api) and the update server (Updater). /healthz answers 200.
 * /api/v1/releases/latest answers {version, name, sha256} of the newest ZendeNo-Setup-<version>.exe
 * in the updates folder (versions compared as numbers, one that does not parse counts lowest),
 * hashing the file on each call, or the checksum in <name>.sha256 when the folder holds one (as a
 * release server publishes it); /download/<name> streams that file; anything else under those two
 * is 404. Every other call is refused the same way, 403 {"ok":false,"error":Refusal}: it never
 * issues a key, starts a trial or signs anyone in.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ZendeNo.Peers;

public sealed class CloudStandIn(int port, string updatesFolder) : HttpPeer<CloudStandIn>(port)
{
    public const string Refusal = "Refused: this test server grants no licence, trial or sign-in";
    public string UpdatesFolder { get; } = updatesFolder;

    protected override void Handle(Recorded r, HttpListenerResponse res)
    {
        var p = r.Path.TrimEnd('/');
        if (p == "/healthz") Reply(res, 200, "{\"ok\":true}");
        else if (p == "/api/v1/releases/latest") Latest(res);
        else if (p.StartsWith("/download/")) Download(Uri.UnescapeDataString(p.Substring(10)), res);
        else if (p.StartsWith("/api/v1/releases/") || p == "/download") Reply(res, 404, Error("not found"));
        else Reply(res, 403, Error(Refusal));
    }

    void Latest(HttpListenerResponse res)
    {
        var best = Directory.Exists(UpdatesFolder)
            ? Directory.GetFiles(UpdatesFolder, "ZendeNo-Setup-*.exe")
                .Select(f => (file: f, ver: Regex.Match(Path.GetFileName(f), "^ZendeNo-Setup-(.+)\\.exe$").Groups[1].Value))
                .OrderByDescending(x => Version.TryParse(x.ver, out var v) ? v : new Version(0, 0))
                .FirstOrDefault()
            : default;
        if (best.file == null) { Reply(res, 404, Error("no release")); return; }
        var sums = best.file + ".sha256";
        string sha;
        if (File.Exists(sums)) sha = File.ReadAllText(sums).Trim().Split(' ')[0];
        else using (var s = File.OpenRead(best.file)) using (var h = SHA256.Create())
            sha = BitConverter.ToString(h.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
        Reply(res, 200, new JsonObject { ["version"] = best.ver, ["name"] = Path.GetFileName(best.file), ["sha256"] = sha }.ToJsonString());
    }

    void Download(string name, HttpListenerResponse res)
    {
        var f = Path.Combine(UpdatesFolder, name);
        if (name.Length == 0 || name != Path.GetFileName(name) || !File.Exists(f)) { Reply(res, 404, Error("not found")); return; }
        using var s = File.OpenRead(f);
        res.StatusCode = 200;
        res.ContentType = "application/octet-stream";
        res.ContentLength64 = s.Length;
        s.CopyTo(res.OutputStream);
    }

    static string Error(string text) => new JsonObject { ["ok"] = false, ["error"] = text }.ToJsonString();
}
