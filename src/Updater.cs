/*
 * Checks the update server for a newer release and installs it. Check sends one request, parses
 * the reply leniently, and adds the installed version and a "newer" flag. Install calls Check,
 * validates the installer name and sha256, and streams the file to a temp folder. It then hashes
 * the file on disk and compares the two hashes. Only on a match does it start the installer with
 * elevation and schedule closeApp. Both methods share one HttpClient.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace ZendeNo;

/// <summary>
/// Asks the update server for the latest release and, when it is newer than
/// the installed version, downloads the installer and runs it with /RELAUNCH.
/// </summary>
internal static class Updater
{
    private static string Base => Environment.GetEnvironmentVariable("ZENDENO_UPDATES") ?? "https://updates.example";
    /// <summary>
    /// Install passes no cancellation token, so the download is bounded only by this 10-minute
    /// timeout.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>Current machine version and anything newer on the server.</summary>
    public static async Task<JsonObject> Check()
    {
        // The 15-second limit covers Check's request and reading its body.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        using var resp = await Http.GetAsync(Base + "/api/v1/releases/latest", cts.Token);
        var body = await resp.Content.ReadAsStringAsync(cts.Token);
        JsonObject j;
        // A body that is not a JSON object becomes an empty object. The error branch can then
        // still fall back to the status code.
        try { j = JsonNode.Parse(body) as JsonObject ?? new JsonObject(); }
        catch { j = new JsonObject(); }
        // The error text comes from the server's "error" field, otherwise it is something like
        // "http 503".
        if (!resp.IsSuccessStatusCode)
            return new JsonObject
            {
                ["newer"] = false,
                ["current"] = LicenseService.AppVersion,
                ["error"] = j["error"]?.GetValue<string>() ?? $"http {(int)resp.StatusCode}",
            };
        var latest = j["version"]?.GetValue<string>() ?? "";
        var cur = LicenseService.AppVersion;
        j["current"] = cur;
        // Both strings must parse as Version, and versions compare numerically: "1.4.10" is newer
        // than "1.4.9". A value such as "v1.5.0" fails to parse and gives false.
        j["newer"] = Version.TryParse(latest, out var l)
                     && Version.TryParse(cur, out var c) && l > c;
        // The server's fields are returned with "current" and "newer" added.
        return j;
    }

    /// <summary>Download the installer, verify it, start it, then close the
    /// app through <paramref name="closeApp"/> shortly afterwards.</summary>
    public static async Task<JsonObject> Install(Action closeApp)
    {
        var j = await Check();
        if (j["newer"]?.GetValue<bool>() != true)
            throw new InvalidOperationException("No newer version");
        var name = j["name"]?.GetValue<string>() ?? "";
        // Lowercasing lets uppercase hex from the server match the lowercased computed hash.
        var sha = (j["sha256"]?.GetValue<string>() ?? "").ToLowerInvariant();
        // The anchored pattern allows only names like ZendeNo-Setup-1.2.3.exe. No path
        // separators can reach the file path or the URL.
        if (!System.Text.RegularExpressions.Regex.IsMatch(name, @"^ZendeNo-Setup-\d+\.\d+\.\d+\.exe$"))
            throw new InvalidOperationException("Bad installer name");
        if (!System.Text.RegularExpressions.Regex.IsMatch(sha, @"^[0-9a-f]{64}$"))
            throw new InvalidOperationException("Release has no valid sha256 checksum");

        var dir = Path.Combine(Path.GetTempPath(), "ZendeNoUpdate");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, name);
        // With ResponseHeadersRead, the body streams to disk instead of being buffered in memory.
        using (var resp = await Http.GetAsync(Base + "/download/" + name,
                   HttpCompletionOption.ResponseHeadersRead))
        {
            resp.EnsureSuccessStatusCode();
            using var src = await resp.Content.ReadAsStreamAsync();
            using var dst = File.Create(path);
            await src.CopyToAsync(dst);
        }
        string got;
        // The hash is computed from the finished file, after the write stream has been closed.
        using (var fs = File.OpenRead(path))
            got = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(fs))
                  .ToLowerInvariant();
        if (got != sha)
        {
            File.Delete(path);
            throw new InvalidOperationException("Download damaged (checksum mismatch), try again");
        }
        Log.Info("update", $"{name} downloaded, sha256 ok, starting installer");

        try
        {
            // The runas verb asks for elevation, and it requires UseShellExecute. The installer is
            // given "/S /RELAUNCH".
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path, "/S /RELAUNCH")
            { UseShellExecute = true, Verb = "runas" });
        }
        catch (System.ComponentModel.Win32Exception e) when (e.NativeErrorCode == 1223)
        {
            throw new InvalidOperationException("Windows permission was not given");
        }
        // Give the response time to reach the UI before closing.
        _ = Task.Delay(1500).ContinueWith(_ => closeApp());
        // DeepClone is needed because the version node still belongs to j, and a JsonNode can have
        // only one parent.
        return new JsonObject { ["ok"] = true, ["version"] = j["version"]?.DeepClone() };
    }
}
