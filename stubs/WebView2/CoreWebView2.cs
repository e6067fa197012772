/*
 * Stand-in for Microsoft.Web.WebView2.Core.CoreWebView2, the browser core behind the WebView2
 * control. StartAsync starts Chromium with the environment's profile folder and arguments and
 * drives its page through the DevTools protocol over a pipe (--remote-debugging-pipe):
 * - every request of the page pauses in the Fetch domain. A top-level navigation first raises
 *   NavigationStarting (Cancel aborts it); a mapped host is answered from its folder; a URL that
 *   matches a filter raises WebResourceRequested and gets the Response the handler sets; anything
 *   else goes on to the network.
 * - a script added to every new document gives the page window.chrome.webview (postMessage, and
 *   "message" events carrying what PostWebMessageAsJson posts) and routes window.open and
 *   getUserMedia through NewWindowRequested and PermissionRequested; it calls back through a
 *   Runtime binding. Messages posted while a document loads wait for its DOMContentLoaded.
 * Events are raised on the control's UI thread. Close ends Chromium; so does the end of this
 * process, which closes the pipe.
 */
using System.Diagnostics;
using System.Drawing;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2
{
    const string Binding = "__zendenoWebView";
    /// <summary>
    /// The shim's window.open always returns null, so a page gets no handle to the window it asked
    /// for; browsers return a window object there.
    /// </summary>
    const string Shim = """
        (() => {
          if (window !== top) return;
          const send = (t, d) => __zendenoWebView(JSON.stringify({ t, d })), wv = new EventTarget(), asks = {};
          let n = 0;
          wv.postMessage = m => send('msg', m);
          wv.__recv = data => wv.dispatchEvent(new MessageEvent('message', { data }));
          wv.__perm = (i, ok) => { asks[i]?.(ok); delete asks[i]; };
          (window.chrome = window.chrome || {}).webview = wv;
          window.open = url => { send('open', new URL(url, location.href).href); return null; };
          const md = navigator.mediaDevices, gum = md && md.getUserMedia.bind(md);
          if (gum) md.getUserMedia = c => new Promise(r => {
            asks[++n] = r;
            send('perm', { n, uri: location.href, kinds: [c?.video && 'Camera', c?.audio && 'Microphone'].filter(k => k) });
          }).then(ok => ok ? gum(c) : Promise.reject(new DOMException('Permission denied', 'NotAllowedError')));
          addEventListener('DOMContentLoaded', () => send('ready'));
        })();
        """;

    readonly Control _ui;
    readonly Process _browser;
    readonly Dictionary<int, TaskCompletionSource<JsonObject>> _calls = new();
    readonly Dictionary<string, (string Folder, CoreWebView2HostResourceAccessKind Kind)> _hosts = new(StringComparer.OrdinalIgnoreCase);
    readonly List<Regex> _filters = new();
    readonly List<string> _waiting = new();
    bool _ready;
    string _page = "", _session = "";
    Task _sending = Task.CompletedTask;
    int _lastId;

    public CoreWebView2Environment Environment { get; }
    public CoreWebView2Settings Settings { get; } = new();
    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
    public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

    CoreWebView2(Control ui, CoreWebView2Environment env, Process browser)
    {
        _ui = ui;
        Environment = env;
        _browser = browser;
    }

    internal static async Task<CoreWebView2> StartAsync(Control ui, CoreWebView2Environment env, Rectangle at)
    {
        var headless = System.Environment.GetEnvironmentVariable("ZENDENO_HEADLESS") == "1";
        var args = new List<string> { "--user-data-dir=" + env.UserData, "--remote-debugging-pipe", "--no-first-run",
            "--no-default-browser-check", "--disable-background-networking", "--disable-component-update", "--disable-sync",
            "--disable-quic", "--no-sandbox", "--test-type", "--use-fake-device-for-media-stream", "--use-fake-ui-for-media-stream" };
        if (at.Width > 0 && at.Height > 0) args.AddRange([$"--window-position={at.X},{at.Y}", $"--window-size={at.Width},{at.Height}"]);
        if (headless) args.Add("--headless");
        args.AddRange(env.Arguments.Split([' '], StringSplitOptions.RemoveEmptyEntries));
        args.Add(headless ? "about:blank" : "--app=data:text/html,");
        // The protocol runs over the pipe on Chromium's fds 3 and 4 (our stdin and stdout here);
        // when this process ends, the pipe closes and Chromium quits.
        var p = Process.Start(new ProcessStartInfo("/bin/sh", "-c \"exec \\\"$0\\\" \\\"$@\\\" 3<&0 4>&1 0</dev/null 1>&2\" "
            + string.Join(" ", args.Prepend(env.Browser).Select(a => "\"" + a.Replace("\"", "\\\"") + "\"")))
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true })!;
        var cw = new CoreWebView2(ui, env, p);
        try
        {
            new Thread(cw.Receive) { IsBackground = true }.Start();
            for (var i = 0; cw._page.Length == 0; i++)
            {
                if (i > 100) throw new InvalidOperationException("Chromium opened no page");
                var targets = (await cw.Call("Target.getTargets", null, false))["targetInfos"]!.AsArray();
                cw._page = (string?)targets.FirstOrDefault(t => (string?)t!["type"] == "page")?["targetId"] ?? "";
                if (cw._page.Length == 0) await Task.Delay(100);
            }
            var attached = await cw.Call("Target.attachToTarget", new() { ["targetId"] = cw._page, ["flatten"] = true }, false);
            cw._session = (string)attached["sessionId"]!;
            await cw.Call("Runtime.addBinding", new() { ["name"] = Binding });
            await cw.Call("Runtime.enable");
            await cw.Call("Page.enable");
            await cw.Call("Page.addScriptToEvaluateOnNewDocument", new() { ["source"] = Shim });
            await cw.Call("Fetch.enable", new() { ["patterns"] = new JsonArray(new JsonObject { ["urlPattern"] = "*" }) });
            return cw;
        }
        catch { cw.Close(); throw; }
    }

    public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) =>
        _hosts[hostName] = (folderPath, accessKind);

    /// <summary>
    /// The resourceContext argument is ignored in this stub, so any request whose URL matches the
    /// wildcard pattern raises WebResourceRequested whatever its kind; WebView2 also filters by the
    /// resource context given.
    /// </summary>
    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext) =>
        _filters.Add(new Regex("^" + Regex.Escape(uri).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase));

    public void Navigate(string uri) => _ = Call("Page.navigate", new() { ["url"] = uri });

    public void PostWebMessageAsJson(string webMessageAsJson)
    {
        JsonNode.Parse(webMessageAsJson);   // throws on bad JSON, as WebView2 does
        lock (_waiting)
            if (!_ready) { _waiting.Add(webMessageAsJson); return; }
        Deliver(webMessageAsJson);
    }

    void Deliver(string json) => _ = Call("Runtime.evaluate", new() { ["expression"] = $"window.chrome.webview.__recv({json})" });

    internal void Close()
    {
        try
        {
            _browser.StandardInput.BaseStream.Close();
            if (!_browser.WaitForExit(5000)) _browser.Kill();
        }
        catch { }
    }

    /// <summary>Sends a DevTools command, to the page unless page is false. Internal: the tests evaluate in the page through it.</summary>
    internal Task<JsonObject> Call(string method, JsonObject? args = null, bool page = true)
    {
        var id = Interlocked.Increment(ref _lastId);
        var done = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        var msg = new JsonObject { ["id"] = id, ["method"] = method, ["params"] = args ?? new JsonObject() };
        if (page) msg["sessionId"] = _session;
        var bytes = Encoding.UTF8.GetBytes(msg.ToJsonString() + "\0");
        var pipe = _browser.StandardInput.BaseStream;
        lock (_calls)
        {
            _calls[id] = done;
            _sending = _sending.ContinueWith(_ => { pipe.Write(bytes, 0, bytes.Length); pipe.Flush(); }, TaskScheduler.Default);
        }
        return done.Task;
    }

    void Receive()
    {
        var pipe = _browser.StandardOutput.BaseStream;
        var buf = new byte[65536];
        var msg = new MemoryStream();
        try
        {
            for (int n; (n = pipe.Read(buf, 0, buf.Length)) > 0;)
                for (int at = 0, end; at < n; at = end + 1)
                {
                    end = Array.IndexOf(buf, (byte)0, at, n - at);
                    msg.Write(buf, at, (end < 0 ? n : end) - at);
                    if (end < 0) break;
                    var m = JsonNode.Parse(Encoding.UTF8.GetString(msg.GetBuffer(), 0, (int)msg.Length))!.AsObject();
                    msg.SetLength(0);
                    if (m["id"] is JsonNode id)
                    {
                        TaskCompletionSource<JsonObject>? call;
                        lock (_calls) if (_calls.TryGetValue((int)id, out call)) _calls.Remove((int)id);
                        if (m["error"] is JsonNode err) call?.TrySetException(new InvalidOperationException(err.ToJsonString()));
                        else call?.TrySetResult(m["result"] as JsonObject ?? new());
                    }
                    else if (m["params"] is JsonObject p)
                    {
                        if ((string?)m["method"] == "Fetch.requestPaused") OnUi(() => OnRequest(p));
                        else if ((string?)m["method"] == "Runtime.bindingCalled" && (string?)p["name"] == Binding)
                            OnUi(() => OnShim(JsonNode.Parse((string)p["payload"]!)!.AsObject()));
                    }
                }
        }
        catch (IOException) { }
        lock (_calls)
        {
            foreach (var c in _calls.Values) c.TrySetException(new InvalidOperationException("Chromium has gone"));
            _calls.Clear();
        }
    }

    void OnUi(Action a)
    {
        try { _ui.BeginInvoke(a); } catch (Exception) { }   // the control is gone
    }

    void OnRequest(JsonObject p)
    {
        var id = (string)p["requestId"]!;
        var url = (string)p["request"]!["url"]!;
        var handled = false;
        try
        {
            if ((string?)p["resourceType"] == "Document" && (string?)p["frameId"] == _page)
            {
                var nav = new CoreWebView2NavigationStartingEventArgs(url);
                NavigationStarting?.Invoke(this, nav);
                if (nav.Cancel) { handled = true; _ = Call("Fetch.failRequest", new() { ["requestId"] = id, ["errorReason"] = "Aborted" }); return; }
                lock (_waiting) _ready = false;
            }
            var uri = new Uri(url);
            if (_hosts.TryGetValue(uri.Host, out var host)) { handled = true; Fulfill(id, FromFolder(host.Folder, host.Kind, uri)); return; }
            if (_filters.Any(f => f.IsMatch(url)))
            {
                var e = new CoreWebView2WebResourceRequestedEventArgs(new CoreWebView2WebResourceRequest(url));
                WebResourceRequested?.Invoke(this, e);
                if (e.Response != null) { handled = true; Fulfill(id, e.Response); }
            }
        }
        finally
        {
            if (!handled) _ = Call("Fetch.continueRequest", new() { ["requestId"] = id });
        }
    }

    CoreWebView2WebResourceResponse FromFolder(string folder, CoreWebView2HostResourceAccessKind kind, Uri uri)
    {
        var root = Path.GetFullPath(folder).TrimEnd('/') + "/";
        var path = Path.GetFullPath(root + Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/'));
        var cors = kind == CoreWebView2HostResourceAccessKind.Allow ? "\r\nAccess-Control-Allow-Origin: *" : "";
        return path.StartsWith(root) && File.Exists(path)
            ? Environment.CreateWebResourceResponse(File.OpenRead(path), 200, "OK", "Content-Type: " + ContentType(path) + cors)
            : Environment.CreateWebResourceResponse(null, 404, "Not Found", "Content-Type: text/plain" + cors);
    }

    static string ContentType(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".html" or ".htm" => "text/html; charset=utf-8",
        ".js" or ".mjs" => "text/javascript; charset=utf-8",
        ".css" => "text/css; charset=utf-8",
        ".json" => "application/json",
        ".txt" => "text/plain; charset=utf-8",
        ".svg" => "image/svg+xml",
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".ico" => "image/x-icon",
        ".mp4" => "video/mp4",
        ".webm" => "video/webm",
        ".mp3" => "audio/mpeg",
        ".m4a" => "audio/mp4",
        ".wav" => "audio/wav",
        ".ogg" => "audio/ogg",
        ".woff2" => "font/woff2",
        ".woff" => "font/woff",
        ".pdf" => "application/pdf",
        _ => "application/octet-stream",
    };

    void Fulfill(string id, CoreWebView2WebResourceResponse r)
    {
        var headers = new JsonArray();
        foreach (var line in r.Headers.Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries))
            if (line.IndexOf(':') is var i and > 0)
                headers.Add(new JsonObject { ["name"] = line[..i].Trim(), ["value"] = line[(i + 1)..].Trim() });
        var body = new MemoryStream();
        using (r.Content) r.Content?.CopyTo(body);
        _ = Call("Fetch.fulfillRequest", new()
        {
            ["requestId"] = id, ["responseCode"] = r.StatusCode, ["responsePhrase"] = r.ReasonPhrase,
            ["responseHeaders"] = headers, ["body"] = Convert.ToBase64String(body.ToArray()),
        });
    }

    void OnShim(JsonObject m)
    {
        var d = m["d"];
        switch ((string?)m["t"])
        {
            case "msg":
                WebMessageReceived?.Invoke(this, new(d?.ToJsonString() ?? "null"));
                break;
            case "open":
                var open = new CoreWebView2NewWindowRequestedEventArgs((string)d!);
                NewWindowRequested?.Invoke(this, open);
                if (!open.Handled) _ = Call("Target.createTarget", new() { ["url"] = open.Uri }, false);
                break;
            case "perm":
                var allow = true;
                foreach (var kind in d!["kinds"]!.AsArray())
                {
                    var e = new CoreWebView2PermissionRequestedEventArgs((string)d["uri"]!, (CoreWebView2PermissionKind)Enum.Parse(typeof(CoreWebView2PermissionKind), (string)kind!));
                    PermissionRequested?.Invoke(this, e);
                    // In this stub any state other than Deny grants the request, Default included;
                    // in WebView2, Default leaves the decision to the browser's own permission
                    // prompt.
                    allow &= e.State != CoreWebView2PermissionState.Deny;
                }
                _ = Call("Runtime.evaluate", new() { ["expression"] = $"window.chrome.webview.__perm({(int)d["n"]!}, {(allow ? "true" : "false")})" });
                break;
            case "ready":
                string[] waiting;
                lock (_waiting) { _ready = true; waiting = _waiting.ToArray(); _waiting.Clear(); }
                foreach (var json in waiting) Deliver(json);
                break;
        }
    }
}
