/*
 * Hosts a single-page web UI in a full-window WebView2 and bridges it to native services. The page
 * posts JSON messages carrying id, cmd and args; OnMessage dispatches on cmd to license, media,
 * printing, camera, ffmpeg, sharing and file helpers, and answers through Send with the same id
 * plus ok and data, or ok false and an error. Send also pushes unrequested events such as
 * dslrShutter, spin, license and askExit. Two virtual hosts serve the web root and the photos
 * folder, and a request handler serves the latest camera frame. Kiosk state drives window layout,
 * key blocking and the interception of user close attempts.
 */
using System.Drawing;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
namespace ZendeNo;
public sealed partial class MainForm : Form
{
    const string Host = "app.zendeno";
    /// <summary>
    /// Uses the same colour as the form's BackColor, so the area looks the same before the page has
    /// painted.
    /// </summary>
    readonly WebView2 _web = new() { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.FromArgb(44, 46, 51) };
    readonly LicenseService _lic = new();
    /// <summary>
    /// Replaced by a fresh Settings.Load after every save, so it always mirrors what was last
    /// written to disk.
    /// </summary>
    Settings _set = Settings.Load();
    readonly KeyBlocker _keys = new();
    readonly LanServer _lan = new();
    readonly DslrService _dslr = new();
    readonly Spin _spin = new();
    /// <summary>
    /// Assigned in InitWeb before the first navigation. Page messages can only arrive after that
    /// navigation, so every command handler sees it set; State still guards it with ?. because it
    /// is not a command-only path.
    /// </summary>
    Outbox _outbox = null!;
    /// <summary>
    /// Set by the "kiosk" command. While true, user close attempts and Ctrl+Shift+F12 become
    /// askExit events for the page instead of closing the window.
    /// </summary>
    bool _kiosk;
    /// <summary>
    /// Set just before every close started by code (exit, update install, missing runtime), so the
    /// FormClosing handler lets that close through even in kiosk mode.
    /// </summary>
    bool _allowClose;

    /// <summary>
    /// Sets up the window, then wires event forwarding and cleanup; the WebView itself is created
    /// later, in the awaited Load handler. Each disposal runs in its own FormClosed handler.
    /// </summary>
    public MainForm()
    {
        Text = "ZendeNo";
        BackColor = Color.FromArgb(44, 46, 51);
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        MinimumSize = new Size(800, 600);
        Size = new Size(1280, 800);
        StartPosition = FormStartPosition.CenterScreen;
        KeyPreview = true;
        Controls.Add(_web);
        // Starts in operator layout: a sizable border, the screen's working area and a maximized
        // window. Reading Handle inside ApplyFullscreen forces the native window to be created
        // here.
        ApplyFullscreen(false);
        Load += async (_, _) => await InitWeb();
        // Dispose errors are swallowed because an exception in one FormClosed handler would stop
        // the handlers added after it, including Awake.Off and the spin disposal.
        FormClosed += (_, _) => { try { _dslr.Dispose(); } catch { } };
        // Each On call here is paired with the Awake.Off in the FormClosed handler on the next
        // line.
        Awake.On();
        FormClosed += (_, _) => Awake.Off();
        // These events may be raised off the UI thread; Send marshals the post back through
        // BeginInvoke when needed.
        _dslr.Released += () => Send(new JsonObject { ["event"] = "dslrShutter" });
        _spin.Level += (w) => Send(new JsonObject { ["event"] = "spin", ["w"] = w });
        FormClosed += (_, _) => { try { _spin.Dispose(); } catch { } };
        FormClosing += (_, e) =>
        {
            // Only user-initiated closes (title bar, Alt+F4) are cancelled, and only in kiosk mode
            // when no code-driven close has set _allowClose. The page receives askExit and can
            // answer with the "exit" command, which sets _allowClose and closes the window.
            if (!_allowClose && _kiosk && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Send(new JsonObject { ["event"] = "askExit" });
            }
        };
        KeyDown += (_, e) =>
        {
            // Operator escape hatch from booth mode. It asks the page instead of closing directly,
            // so the page can ask for the PIN first.
            if (e.Control && e.Shift && e.KeyCode == Keys.F12 && _kiosk)
                Send(new JsonObject { ["event"] = "askExit" });
        };
    }

    /// <summary>
    /// on selects the full monitor bounds and no border; off selects the working area and a sizable
    /// border. The window is taken out of maximize, given the target bounds, restyled and then
    /// maximized again, so the maximized size follows the new border style. top sets TopMost, and
    /// Activate brings the window forward whenever it goes fullscreen or topmost.
    /// </summary>
    void ApplyFullscreen(bool on, bool top = false)
    {
        // Uses the monitor that currently holds the window, so on a multi-monitor setup the layout
        // changes apply to that screen.
        var scr = Screen.FromHandle(Handle);
        var rect = on ? scr.Bounds : scr.WorkingArea;   // covers the taskbar while in booth mode
        if (WindowState == FormWindowState.Maximized) Bounds = rect;   // detach from maximize first
        WindowState = FormWindowState.Normal;
        Bounds = rect;
        TopMost = top;
        FormBorderStyle = on
            ? FormBorderStyle.None
            : FormBorderStyle.Sizable;
        // Maximizing again after the border change makes the window fill the whole screen when
        // borderless, or the working area when sizable.
        WindowState = FormWindowState.Maximized;
        if (on || top) Activate();
    }

    /// <summary>
    /// Order matters: the environment and core are created first, then host mappings, the frame
    /// handler, locked-down settings, permission and navigation filters, the message bridge and
    /// _outbox, and only then navigation. A background license refresh finally pushes a "license"
    /// event.
    /// </summary>
    async Task InitWeb()
    {
        TouchKeyboard.EnableAutoInvoke();
        try
        {
            // The fixed user-data folder keeps the browser profile, including the permission
            // decisions saved below, between runs. The autoplay switch lets page audio and video
            // start without a click.
            var env = await CoreWebView2Environment.CreateAsync(null, Paths.WebViewData, new CoreWebView2EnvironmentOptions("--autoplay-policy=no-user-gesture-required"));
            await _web.EnsureCoreWebView2Async(env);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            // Without the runtime nothing can be shown, so the user gets an error box and the form
            // closes.
            MessageBox.Show(
                "Microsoft Edge WebView2 Runtime is missing. Install it from https://go.microsoft.com/fwlink/p/?LinkId=2124703 and start ZendeNo again.",
                "ZendeNo", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // Matches the other code-driven closes; _kiosk is still false at this point anyway.
            _allowClose = true;
            Close();
            return;
        }
        var cw = _web.CoreWebView2;
        // The UI host uses DenyCors while the photos host uses Allow, so the page, which is a
        // different origin, can fetch photo bytes and read them.
        cw.SetVirtualHostNameToFolderMapping(Host, Paths.WebRoot, CoreWebView2HostResourceAccessKind.DenyCors);
        cw.SetVirtualHostNameToFolderMapping("photos.zendeno", Paths.Photos, CoreWebView2HostResourceAccessKind.Allow);
        // The live camera feed is generated in the host process and pulled by the page.
        // No encode/base64/evaluate round-trip: only the next JPEG is transferred.
        cw.AddWebResourceRequestedFilter("https://dslr.zendeno/*", CoreWebView2WebResourceContext.All);
        // Each matching request is answered from memory; no file is read. The handler runs for
        // every request that passes the filter.
        cw.WebResourceRequested += (_, e) =>
        {
            // Checks the prefix again inside the handler, so only camera-host URLs receive a
            // response from it.
            if (!e.Request.Uri.StartsWith("https://dslr.zendeno/", StringComparison.OrdinalIgnoreCase)) return;
            // Frame returns the latest JPEG bytes, or null when none is available, together with
            // an epoch value that is sent to the page as X-Frame.
            var (frame, epoch) = _dslr.Frame();
            // With no frame the reply is a 503 with no body; otherwise it is a 200 JPEG. no-store
            // makes every poll fetch a fresh image. Because the page runs on another origin,
            // script can read X-Frame and X-Age only because Access-Control-Expose-Headers lists
            // them.
            e.Response = frame is null
                ? cw.Environment.CreateWebResourceResponse(null, 503, "No frame", "Cache-Control: no-store\r\nAccess-Control-Allow-Origin: https://app.zendeno")
                : cw.Environment.CreateWebResourceResponse(new MemoryStream(frame), 200, "OK",
                    "Content-Type: image/jpeg\r\nCache-Control: no-store\r\nX-Frame: " + epoch + "\r\nX-Age: " + _dslr.FrameAgeMs() + "\r\nAccess-Control-Expose-Headers: X-Frame, X-Age\r\nAccess-Control-Allow-Origin: https://app.zendeno");
        };
        // This block removes browser affordances: dev tools, context menus, zoom, pinch zoom,
        // browser shortcut keys, the status bar, password saving and autofill.
        cw.Settings.AreDevToolsEnabled = false;
        cw.Settings.AreDefaultContextMenusEnabled = false;
        cw.Settings.IsZoomControlEnabled = false;
        cw.Settings.IsPinchZoomEnabled = false;
        cw.Settings.AreBrowserAcceleratorKeysEnabled = false;
        cw.Settings.IsStatusBarEnabled = false;
        cw.Settings.IsPasswordAutosaveEnabled = false;
        cw.Settings.IsGeneralAutofillEnabled = false;
        // Only camera and microphone requests from the UI host are granted; every other request
        // kind or origin is denied. SavesInProfile stores the answer in the profile folder, so it
        // persists between runs.
        cw.PermissionRequested += (_, e) =>
        {
            e.State = e.Uri.StartsWith("https://app.zendeno/", StringComparison.OrdinalIgnoreCase)
                      && e.PermissionKind is CoreWebView2PermissionKind.Camera or CoreWebView2PermissionKind.Microphone
                ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
            e.SavesInProfile = true;
        };
        // Popups never open inside the app. The URL goes to OpenExternal, which opens only https
        // links and the webcam privacy settings page.
        cw.NewWindowRequested += (_, e) => { e.Handled = true; OpenExternal(e.Uri); };
        // Any navigation that leaves the UI host is cancelled and handed to the default handler,
        // so the WebView keeps showing only the app.
        cw.NavigationStarting += (_, e) =>
        {
            if (!e.Uri.StartsWith("https://app.zendeno/", StringComparison.OrdinalIgnoreCase))
            { e.Cancel = true; OpenExternal(e.Uri); }
        };
        // Each message runs its own handler. Awaited commands can finish in any order, so the page
        // matches replies to requests by id.
        cw.WebMessageReceived += async (_, e) => await OnMessage(e.WebMessageAsJson);
        // Created before Navigate, so it exists before the page can send its first message.
        _outbox = new Outbox(_lic, Send);
        cw.Navigate($"https://{Host}/index.html");
        // The refresh runs on a pool thread; Send marshals the result back to the UI thread. The
        // "license" event reaches the page whether or not it has already asked for "state".
        _ = Task.Run(async () =>
        {
            await _lic.Refresh();
            Send(new JsonObject { ["event"] = "license", ["data"] = _lic.Status() });
        });
    }

    /// <summary>
    /// Only https URLs and the one webcam settings URI reach the shell; everything else is dropped
    /// silently. Launch errors are ignored.
    /// </summary>
    static void OpenExternal(string uri)
    {
        if (uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || uri == "ms-settings:privacy-webcam")
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri) { UseShellExecute = true }); } catch { }
    }

    /// <summary>
    /// Serialises on the calling thread, then posts on the UI thread, which is where CoreWebView2
    /// must be used. The ?. silently drops messages sent before the core exists or after it failed
    /// to start.
    /// </summary>
    void Send(JsonObject o)
    {
        var json = o.ToJsonString();
        if (InvokeRequired) BeginInvoke(() => _web.CoreWebView2?.PostWebMessageAsJson(json));
        else _web.CoreWebView2?.PostWebMessageAsJson(json);
    }

    /// <summary>
    /// id is deep-cloned because a JsonNode can have only one parent and the id is placed into a
    /// new reply object. A missing cmd becomes "" and ends in the unknown-command error; missing
    /// args become an empty object. Any exception, from JSON parsing, from Str or from a handler,
    /// is logged and answered as ok false with the same id, or a null id if parsing failed first.
    /// </summary>
    async Task OnMessage(string raw)
    {
        JsonNode? id = null;
        try
        {
            var msg = JsonNode.Parse(raw)!.AsObject();
            id = msg["id"]?.DeepClone();
            var cmd = msg["cmd"]?.GetValue<string>() ?? "";
            var a = msg["args"] as JsonObject ?? new JsonObject();
            // Every arm yields a JsonNode, with bools, strings and numbers converted implicitly.
            // The printer commands fall back to PrintService.DefaultName when no printer is set.
            // In "lanUrl", a null from Url falls through to an error object. "exit" and
            // "update.install" set _allowClose and queue Close with BeginInvoke. Because this
            // method runs on the UI thread, the reply is posted before the window closes. "log"
            // keeps at most 6000 characters of the message.
            JsonNode? r = cmd switch
            {
                "state" => State(),
                "saveSettings" => SaveSettings(a),
                "checkPin" => a["pin"]?.GetValue<string>() == _set.AdminPin,
                "setPin" => SetPin(a["pin"]?.GetValue<string>() ?? ""),
                "license.trial" => await _lic.StartTrial(),
                "license.activate" => await _lic.Activate(a["key"]?.GetValue<string>() ?? ""),
                "license.refresh" => await _lic.Refresh(),
                "license.deactivate" => await _lic.Deactivate(),
                "account.login" => await _lic.Login(Str(a, "email"), Str(a, "password")),
                "account.logout" => await _lic.Logout(),
                "account.browser" => await _lic.BrowserLoginStart(),
                "account.browserPoll" => await _lic.BrowserLoginPoll(),
                "account.browserCancel" => Do(() => _lic.BrowserLoginCancel()),
                "account.claim" => await _lic.Claim(Str(a, "key")),
                "cloud" => await _lic.Cloud(a["method"]?.GetValue<string>() ?? "GET", Str(a, "path"), a["body"]?.DeepClone()),
                "integrations.export" => Integrations.Export(),
                "integrations.import" => Do(() => Integrations.Import((a["data"] as JsonObject) ?? new(), ((a["secrets"] as JsonArray) ?? new()).Select(x => x!.GetValue<string>()))),
                "store.get" => Store.Get(Str(a, "key"))?.DeepClone(),
                "store.set" => Do(() => Store.Set(Str(a, "key"), a["value"]?.DeepClone())),
                "saveMedia" => SaveMedia(a),
                "savePhoto" => SaveMedia(a),   // kept for cached front-end bundles
                "print" => await PrintPhoto(a),
                "printerCutSetup" => await DriverCut.Setup(Handle, string.IsNullOrWhiteSpace(_set.Printer) ? PrintService.DefaultName() : _set.Printer!),
                "printerCutAuto" => DriverCut.Auto(string.IsNullOrWhiteSpace(_set.Printer) ? PrintService.DefaultName() : _set.Printer!),
                "printerCutExport" => DriverCut.Export(string.IsNullOrWhiteSpace(_set.Printer) ? PrintService.DefaultName() : _set.Printer!),
                "printers" => PrintService.Printers(),
                "diag" => Diag(),
                "openFolder" => OpenFolder(a["path"]?.GetValue<string>()),
                "media.list" => MediaList(Str(a, "event")),
                "media.rename" => MediaRename(Str(a, "from"), Str(a, "to")),
                "media.delete" => await MediaDelete(a),
                "media.purge" => MediaPurge(a),
                "cameraDiag" => CameraDiag(),
                "video.caps" => VideoCaps(),
                "music.save" => MusicSave(a),
                "music.list" => MusicList(),
                "video.ffmpeg" => await VideoFfmpeg(a),
                "logTail" => new JsonObject { ["text"] = Log.Tail("dslr|ptp|wpd|camera", 12000) },
                "log" => Do(() => { var m = Str(a, "msg"); Log.Info("ui." + Str(a, "area"), m.Length > 6000 ? m[..6000] : m); }),
                "dslr.list" => DslrService.ListCameras(),
                "dslr.open" => await DslrOpen(Str(a, "id"), Str(a, "name")),
                "dslr.close" => Do(() => _dslr.Close()),
                "dslr.status" => _dslr.Status(),
                "dslr.capture" => await DslrCapture(a),
                "dslr.af" => new JsonObject { ["ok"] = await _dslr.Autofocus() },
                "dslr.exposure" => await _dslr.SetExposure(a["manual"]?.GetValue<bool>() ?? false, (int)(a["iso"]?.GetValue<double>() ?? 0), (int)(a["ap"]?.GetValue<double>() ?? 0), (int)(a["sh"]?.GetValue<double>() ?? 0), (int)(a["wb"]?.GetValue<double>() ?? 0)),
                "spin.status" => new JsonObject { ["available"] = _spin.Available },
                "spin.start" => new JsonObject { ["ok"] = _spin.Start() },
                "spin.stop" => Do(() => _spin.Stop()),
                "openUrl" => Do(() => OpenExternal(a["url"]?.GetValue<string>() ?? "")),
                "clipboard" => Do(() => BeginInvoke(() => Clipboard.SetText(a["text"]?.GetValue<string>() ?? " "))),
                "exit" => Do(() => { _allowClose = true; BeginInvoke((Action)Close); }),
                "update.check" => await Updater.Check(),
                "update.install" => await Updater.Install(() => BeginInvoke(() => { _allowClose = true; Close(); })),
                "kiosk" => Kiosk(a["on"]?.GetValue<bool>() ?? false),
                "share" => await Share(a),
                "outbox.list" => new JsonObject { ["jobs"] = _outbox.List(), ["pending"] = _outbox.Pending() },
                "outbox.retry" => Do(() => _outbox.RetryAll()),
                "webhook" => await Webhook(a),
                "integrations.get" => Integrations.ForUi(),
                "integrations.save" => Do(() => Integrations.Save(Str(a, "id"), (a["cfg"] as JsonObject) ?? new(), ((a["secrets"] as JsonArray) ?? new()).Select(x => x!.GetValue<string>()))),
                "integrations.test" => await TestIntegration(Str(a, "id"), a),
                "writeText" => WriteText(a),
                "writeFile" => WriteFile(a),
                "osk" => await TouchKeyboard.Show(),
                "lanUrl" => (JsonNode?)_lan.Url(SafePhoto(Str(a, "path"))) ?? new JsonObject { ["error"] = _lan.Error },
                "online" => await Online(),
                "mailGallery" => await MailGallery(a),
                "printerPrefs" => Do(() => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("rundll32.exe") { UseShellExecute = false, ArgumentList = { "printui.dll,PrintUIEntry", "/e", "/n", string.IsNullOrWhiteSpace(_set.Printer) ? new System.Drawing.Printing.PrinterSettings().PrinterName : _set.Printer! } })),
                _ => throw new InvalidOperationException($"unknown command {cmd}")
            };
            // r may be null, for example from "store.get" on a missing key; the reply then carries
            // data null with ok true.
            Send(new JsonObject { ["id"] = id, ["ok"] = true, ["data"] = r });
        }
        catch (Exception e)
        {
            Log.Error("bridge", e);
            Send(new JsonObject { ["id"] = id, ["ok"] = false, ["error"] = e.Message });
        }
    }

    /// <summary>
    /// Adapts void actions to the switch, which needs a value from every arm; each one reports
    /// true.
    /// </summary>
    static JsonNode Do(Action a) { a(); return true; }
    /// <summary>
    /// Required string argument. A missing key or a JSON null throws "missing k", and a non-string
    /// value throws from GetValue; either way the caller gets an error reply.
    /// </summary>
    static string Str(JsonObject a, string k) =>
        a[k]?.GetValue<string>() ?? throw new InvalidOperationException($"missing {k}");

    /// <summary>
    /// _kiosk changes at once, and the window changes are queued to the UI thread. Fullscreen,
    /// topmost and key blocking apply only when both on and the matching setting are true. Turning
    /// kiosk off always gives a framed, non-topmost window with keys unblocked. The new mode is
    /// returned to the page.
    /// </summary>
    JsonNode Kiosk(bool on)
    {
        _kiosk = on;
        BeginInvoke(() =>
        {
            ApplyFullscreen(on && _set.Fullscreen, on && _set.Top);
            _keys.Enabled = on && _set.BlockKeys;
        });
        Log.Info("kiosk", on ? "booth started" : "operator mode");
        return on;
    }

    /// <summary>
    /// _outbox?.Pending() falls back to 0 when the outbox has not been created yet.
    /// </summary>
    JsonObject State() => new()
    {
        ["version"] = LicenseService.AppVersion,
        ["settings"] = JsonSerializer.SerializeToNode(_set, Settings.Json),
        ["license"] = _lic.Status(),
        ["watermark"] = _lic.Watermark(),
        ["photosDir"] = Paths.Photos,
        ["machine"] = Environment.MachineName,
        ["lanIp"] = LanServer.LocalIp(),
        ["pending"] = _outbox?.Pending() ?? 0,
    };

    /// <summary>
    /// The whole args object is read as Settings. AdminPin is then overwritten with the current
    /// value, so this command can never change the PIN; only setPin can. The settings are reloaded
    /// from disk and a full State is returned. The kiosk window layout is not applied again here.
    /// </summary>
    JsonNode SaveSettings(JsonObject a)
    {
        var s = JsonSerializer.Deserialize<Settings>(a, Settings.Json) ?? throw new InvalidOperationException("bad settings");
        s.AdminPin = _set.AdminPin;
        s.Save();
        _set = Settings.Load();
        return State();
    }

    /// <summary>
    /// Requires exactly six characters, each one a digit: "123456" passes, while "12345" and
    /// "12a456" throw. char.IsDigit also accepts Unicode decimal digits from other scripts.
    /// </summary>
    JsonNode SetPin(string pin)
    {
        if (pin.Length != 6 || !pin.All(char.IsDigit)) throw new InvalidOperationException("The PIN must be 6 digits");
        _set.AdminPin = pin;
        _set.Save();
        _set = Settings.Load();
        return true;
    }

    /// <summary>
    /// ffmpeg is looked up only next to the application binaries.
    /// </summary>
    static string FfmpegExe => Path.Combine(AppContext.BaseDirectory, "ffmpeg.exe");

    /// <summary>
    /// Both flags depend on the same file check.
    /// </summary>
    static JsonNode VideoCaps() => new JsonObject
    {
        ["ffmpeg"] = File.Exists(FfmpegExe),
        ["glam"] = File.Exists(FfmpegExe),
        ["music"] = MusicList(),
    };

    // Event soundtracks: uploaded in the admin screen, stored in the app data folder.
    static string MusicDir => Paths.Dir(Path.Combine(Paths.Data, "music"));
    /// <summary>
    /// Gives "" for a null or empty name; otherwise, for example, "..\x\song.mp3" becomes
    /// MusicDir\song.mp3.
    /// </summary>
    static string MusicPath(string? name)
    {
        var n = Path.GetFileName(name ?? "");   // strip any path: this is user input
        return n.Length == 0 ? "" : Path.Combine(MusicDir, n);
    }

    /// <summary>
    /// Lists file names sorted by path and keeps only audio extensions. Any error while listing
    /// gives back whatever was collected, usually an empty array.
    /// </summary>
    static JsonArray MusicList()
    {
        var a = new JsonArray();
        try
        {
            foreach (var f in Directory.GetFiles(MusicDir).OrderBy(x => x))
            {
                var ext = Path.GetExtension(f).ToLowerInvariant();
                if (ext is ".mp3" or ".m4a" or ".aac" or ".wav" or ".ogg" or ".flac") a.Add(Path.GetFileName(f));
            }
        }
        catch { }
        return a;
    }

    /// <summary>
    /// For "data:audio/mpeg;base64,…" the mime type is "audio/mpeg". If the given name has no
    /// allowed extension, the mime type picks one (mpeg or mp3 gives .mp3, then wav, ogg, flac,
    /// otherwise .m4a). The size limit, 26214400 bytes (25 × 1024 × 1024), is checked after
    /// decoding. The base name goes through Paths.Safe, falls back to "music" and is cut to 60
    /// characters; an existing file with the same name is overwritten.
    /// </summary>
    static JsonNode MusicSave(JsonObject a)
    {
        var dataUrl = a["dataUrl"]?.GetValue<string>() ?? "";
        int comma = dataUrl.IndexOf(','), semi = dataUrl.IndexOf(';');
        if (!dataUrl.StartsWith("data:") || comma < 0 || semi < 0) throw new InvalidOperationException("bad music");
        var mime = dataUrl[5..semi].ToLowerInvariant();
        var name = a["name"]?.GetValue<string>() ?? "music";
        var ext = Path.GetExtension(name).ToLowerInvariant();
        if (ext is not (".mp3" or ".m4a" or ".aac" or ".wav" or ".ogg" or ".flac"))
            ext = mime.Contains("mpeg") || mime.Contains("mp3") ? ".mp3"
                : mime.Contains("wav") ? ".wav" : mime.Contains("ogg") ? ".ogg" : mime.Contains("flac") ? ".flac" : ".m4a";
        var bytes = Convert.FromBase64String(dataUrl[(comma + 1)..]);
        if (bytes.Length > 26214400) throw new InvalidOperationException("The music file is too big (max 25 MB)");
        var baseName = Paths.Safe(Path.GetFileNameWithoutExtension(name));
        if (baseName.Length == 0) baseName = "music";
        if (baseName.Length > 60) baseName = baseName[..60];
        var path = Path.Combine(MusicDir, baseName + ext);
        File.WriteAllBytes(path, bytes);
        return new JsonObject { ["name"] = Path.GetFileName(path) };
    }

    /// <summary>
    /// The mime type runs up to the first ';', so "video/webm;codecs=vp9;base64,…" is treated as
    /// webm. The extension is picked by substring: mp4, webm, png, otherwise .bin. The result is
    /// fileNoExt plus that extension, for example "…-in.webm", and malformed input throws "bad
    /// data".
    /// </summary>
    static string WriteDataUrl(string? url, string fileNoExt)
    {
        url ??= "";
        int comma = url.IndexOf(','), semi = url.IndexOf(';');
        if (!url.StartsWith("data:") || comma < 0 || semi < 0) throw new InvalidOperationException("bad data");
        var mime = url[5..semi];
        var ext = mime.Contains("mp4") ? ".mp4" : mime.Contains("webm") ? ".webm" : mime.Contains("png") ? ".png" : ".bin";
        var path = fileNoExt + ext;
        File.WriteAllBytes(path, Convert.FromBase64String(url[(comma + 1)..]));
        return path;
    }

    /// <summary>
    /// Each argument is added to ArgumentList, so paths with spaces need no quoting and no shell is
    /// involved. On timeout the whole process tree is killed and "ffmpeg timeout" is thrown.
    /// Returns the exit code and stderr, where ffmpeg writes its progress lines; stdout is read
    /// only so the pipe keeps flowing.
    /// </summary>
    static async Task<(int code, string log)> RunFfmpeg(IEnumerable<string> args, int timeoutMs)
    {
        var psi = new System.Diagnostics.ProcessStartInfo(FfmpegExe)
        { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = System.Diagnostics.Process.Start(psi) ?? throw new InvalidOperationException("ffmpeg did not start");
        // Drain both pipes while it runs or a chatty encoder would block on a full pipe.
        var err = p.StandardError.ReadToEndAsync();
        var outp = p.StandardOutput.ReadToEndAsync();
        using var cts = new CancellationTokenSource(timeoutMs);
        try { await p.WaitForExitAsync(cts.Token); }
        catch (OperationCanceledException) { try { p.Kill(true); } catch { } throw new InvalidOperationException("ffmpeg timeout"); }
        await outp;
        return (p.ExitCode, await err);
    }

    // Last time= reported by ffmpeg: "HH:MM:SS.cc" from the progress lines. Seconds as double.
    static double LastTime(string log)
    {
        // Example: a last match "time=00:01:02.50" gives 0×3600 + 1×60 + 2.5 = 62.5. With no match
        // the result is 0.
        var ms = System.Text.RegularExpressions.Regex.Matches(log, @"time=(\d+):(\d+):(\d+(?:\.\d+)?)");
        if (ms.Count == 0) return 0;
        var g = ms[^1].Groups;
        return int.Parse(g[1].Value) * 3600 + int.Parse(g[2].Value) * 60 + double.Parse(g[3].Value, System.Globalization.CultureInfo.InvariantCulture);
    }

    // Last frame= count reported by ffmpeg.
    static int LastFrame(string log)
    {
        // Example: "frame=  120" gives 120, and when it appears several times the last one wins.
        // With no match the result is 0.
        var ms = System.Text.RegularExpressions.Regex.Matches(log, @"frame=\s*(\d+)");
        return ms.Count == 0 ? 0 : int.Parse(ms[^1].Groups[1].Value);
    }

    /// <summary>
    /// Keeps the last n characters, for example the end of a long ffmpeg log.
    /// </summary>
    static string Tail(string s, int n) => s.Length <= n ? s : s[^n..];

    /// <summary>
    /// Writes the page's video, an optional overlay and an optional soundtrack to temp files, and
    /// probes per-frame timestamps with ffmpeg's framecrc output. From these it derives duration,
    /// the trim start for the requested tail and frame-gap statistics. It then runs the
    /// page-supplied argument template and returns the MP4 as a data URL along with the metrics.
    /// The finally block deletes the input, overlay and output files.
    /// </summary>
    async Task<JsonNode> VideoFfmpeg(JsonObject a)
    {
        if (!File.Exists(FfmpegExe)) throw new InvalidOperationException("ffmpeg missing");
        var tmp = Paths.Dir(Path.Combine(Paths.Data, "tmp-video"));   // own dir so we never touch photos
        // Removes leftovers older than two hours from earlier runs, such as files left behind by a
        // crash or a timeout.
        foreach (var f in Directory.GetFiles(tmp))
            try { if (File.GetLastWriteTime(f) < DateTime.Now.AddHours(-2)) File.Delete(f); } catch { }
        // All temp files of one run share this stamp, for example 142530-123-in.webm and
        // 142530-123-out.mp4.
        var n = $"{DateTime.Now:HHmmss-fff}";
        var inp = Path.Combine(tmp, n + "-in");
        var ov = Path.Combine(tmp, n + "-ov");
        var outp = Path.Combine(tmp, n + "-out.mp4");
        // Defaults to 180000 ms (three minutes). GetValue<int> requires the page to send a whole
        // number.
        var timeout = a["timeout"]?.GetValue<int>() ?? 180000;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var inp2 = WriteDataUrl(a["input"]?.GetValue<string>(), inp);
        var ovUrl = a["overlay"]?.GetValue<string>();
        // The overlay is optional; without it, {ov} is replaced by an empty string.
        var ov2 = string.IsNullOrEmpty(ovUrl) ? "" : WriteDataUrl(ovUrl, ov);
        var music = MusicPath(a["music"]?.GetValue<string>());
        // A named soundtrack that is not in the music folder is dropped, so {au} becomes "".
        if (music.Length > 0 && !File.Exists(music)) music = "";
        try
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // Measure what the file holds before trimming, so we know how long it is.
            var crc = Path.Combine(tmp, n + "-crc.txt");
            // Copies the first video stream to the framecrc format, which writes one line per
            // packet with the stream index, dts, pts, duration, size and checksum. Nothing is
            // decoded. The probe's exit code is passed back to the page as "probe".
            var (probe, probeLog) = await RunFfmpeg(new[] { "-hide_banner", "-nostdin", "-i", inp2, "-map", "0:v:0", "-c", "copy", "-f", "framecrc", crc }, 60000);
            var times = new List<double>();
            // Assumes millisecond ticks if the file has no "#tb 0:" header.
            var tb = 1.0 / 1000;
            if (File.Exists(crc))
            {
                foreach (var ln in File.ReadLines(crc))
                {
                    // Example: "#tb 0: 1/30" sets tb to 1/30, so a pts of 90 later becomes 3.0
                    // seconds.
                    if (ln.StartsWith("#tb 0:")) { var p = ln[6..].Trim().Split('/'); if (p.Length == 2) tb = double.Parse(p[0], inv) / double.Parse(p[1], inv); continue; }
                    if (ln.StartsWith("#") || ln.Trim().Length == 0) continue;
                    var f = ln.Split(',');
                    // Counts only stream 0 lines that have more than three fields and an integer
                    // pts in the third field.
                    if (f.Length > 3 && f[0].Trim() == "0" && long.TryParse(f[2].Trim(), out var pts)) times.Add(pts * tb);
                }
                try { File.Delete(crc); } catch { }
            }
            // Packets are listed in decode order, so pts values can be out of order; sorting gives
            // presentation order.
            times.Sort();
            var frames = times.Count;
            // The span from first to last pts plus the last frame interval, so the last frame's
            // display time is counted. For example, 75 frames at 0.04 s steps end at 2.96 and give
            // 3.0. With at most one frame, the duration comes from the probe's last time= line.
            var dur = frames > 1 ? times[^1] - times[0] + (times[^1] - times[^2]) : LastTime(probeLog);
            var tail = a["tail"]?.GetValue<double>() ?? 0;
            // Example: dur 12.0 with tail 8 gives ss 4.0. If tail is 0, or the clip is no longer
            // than the tail, ss is 0 and nothing is trimmed.
            var ss = tail > 0 && dur > tail ? dur - tail : 0;   // keep only the recorded tail
            // Timestamped gaps, not just the longest one: a single 800 ms stall
            // and eight events that sum to 800 ms look the same as a max.
            var gaps = new JsonArray(); double maxGap = 0; int kept = 0;
            // Starts at 1 so each frame has a predecessor. Frames before the trim point are
            // skipped. Gaps over 100 ms are recorded, at most 12, relative to the trim point: a
            // 0.3 s gap after a frame at 5.2 s with ss 4.0 gives "1200:300".
            for (int i = 1; i < times.Count; i++)
            {
                if (times[i] - times[0] < ss) continue;   // matches -ss, same frames ffmpeg encodes
                kept++;
                var g = times[i] - times[i - 1];
                if (g > maxGap) maxGap = g;
                if (g > 0.1 && gaps.Count < 12) gaps.Add(Math.Round((times[i - 1] - times[0] - ss) * 1000) + ":" + Math.Round(g * 1000));
            }
            // args must be a JSON array of strings, or "missing args" is thrown. Placeholders are
            // replaced inside each argument. ss uses invariant formatting with up to three
            // decimals, so 4.0 becomes "4" and 3.25 stays "3.25".
            var args = (a["args"] as JsonArray ?? throw new InvalidOperationException("missing args"))
                .Select(x => x!.GetValue<string>()
                    .Replace("{ss}", ss.ToString("0.###", inv))
                    .Replace("{in}", inp2).Replace("{ov}", ov2).Replace("{au}", music).Replace("{out}", outp))
                .ToList();
            var (code, log) = await RunFfmpeg(args, timeout);
            // Success needs exit code 0 and an output of at least 1000 bytes. The log keeps 1500
            // characters of stderr, and the page's error message gets the last 240.
            if (code != 0 || !File.Exists(outp) || new FileInfo(outp).Length < 1000)
            {
                Log.Info("ffmpeg", $"exit {code}: {Tail(log, 1500)}");
                throw new InvalidOperationException($"ffmpeg failed: {Tail(log.Trim(), 240)}");
            }
            var bytes = File.ReadAllBytes(outp);
            // keptFps is frames kept divided by tail, for example 200 frames in an 8 s tail gives
            // 25.0. maxGap is given in whole milliseconds.
            return new JsonObject
            {
                ["dataUrl"] = "data:video/mp4;base64," + Convert.ToBase64String(bytes),
                ["ms"] = sw.ElapsedMilliseconds,
                ["dur"] = Math.Round(dur, 3),
                ["frames"] = frames,
                ["ss"] = Math.Round(ss, 3),
                ["outFrames"] = LastFrame(log),
                ["probe"] = probe,
                ["maxGap"] = Math.Round(maxGap * 1000),
                ["gaps"] = gaps,                                // "startMs:deltaMs"
                ["keptFps"] = tail > 0 ? Math.Round(kept / tail, 1) : 0.0,
            };
        }
        finally
        {
            // Deletes this run's input, overlay and output, whether the run succeeded or failed;
            // the framecrc file was removed earlier.
            foreach (var f in new[] { inp2, ov2, outp })
                try { if (!string.IsNullOrEmpty(f) && File.Exists(f)) File.Delete(f); } catch { }
        }
    }

    /// <summary>
    /// Only mime types listed in MediaExt are accepted. The file goes to Photos, into a folder
    /// named "&lt;day&gt; &lt;event&gt;", optionally inside a sub folder, and is named by time and
    /// kind, for example "142530-123-photo.jpg". The reply holds the full path and the photos-host
    /// URL for the page.
    /// </summary>
    JsonNode SaveMedia(JsonObject a)
    {
        var dataUrl = a["dataUrl"]?.GetValue<string>() ?? "";
        int comma = dataUrl.IndexOf(',');
        int semi = dataUrl.IndexOf(';');
        if (!dataUrl.StartsWith("data:") || comma < 0 || semi < 0) throw new InvalidOperationException("bad media");
        var mime = dataUrl[5..semi];
        if (!MediaExt.TryGetValue(mime, out var ext)) throw new InvalidOperationException("unsupported media " + mime);
        var bytes = Convert.FromBase64String(dataUrl[(comma + 1)..]);
        var kind = Paths.Safe(a["kind"]?.GetValue<string>() ?? "photo");
        var ev = Paths.Safe(a["event"]?.GetValue<string>() ?? _set.EventName);
        // Defaults to today as yyyy-MM-dd. A day value sent by the page passes through Paths.Safe
        // before it is used.
        var day = a["day"]?.GetValue<string>() ?? $"{DateTime.Now:yyyy-MM-dd}";
        var folder = Path.Combine(Paths.Photos, Paths.Safe(day) + " " + ev);
        var sub = a["sub"]?.GetValue<string>();
        if (!string.IsNullOrEmpty(sub)) folder = Path.Combine(folder, Paths.Safe(sub));
        Paths.Dir(folder);
        var path = Path.Combine(folder, $"{DateTime.Now:HHmmss-fff}-{kind}{ext}");
        File.WriteAllBytes(path, bytes);
        // The relative path uses forward slashes and each segment is escaped, so "X
        // Party/142530-123-photo.jpg" becomes "X%20Party/142530-123-photo.jpg".
        var rel = Path.GetRelativePath(Paths.Photos, path).Replace('\\', '/');
        return new JsonObject
        {
            ["path"] = path,
            ["url"] = "https://photos.zendeno/" + string.Join('/', rel.Split('/').Select(Uri.EscapeDataString)),
        };
    }

    /// <summary>
    /// Keys must match exactly with the default case-sensitive comparer, so "image/JPEG" would be
    /// rejected as unsupported.
    /// </summary>
    static readonly Dictionary<string, string> MediaExt = new()
    {
        ["image/jpeg"] = ".jpg", ["image/gif"] = ".gif", ["video/webm"] = ".webm", ["video/mp4"] = ".mp4", ["image/png"] = ".png",
    };

    /// <summary>
    /// Without an id, the first camera from ListCameras is used, with a fallback display name. The
    /// reply is the service Status object with ok added.
    /// </summary>
    async Task<JsonNode> DslrOpen(string? id, string? name)
    {
        if (string.IsNullOrEmpty(id))
        {
            var cams = DslrService.ListCameras();
            if (cams.Count == 0) return new JsonObject { ["ok"] = false, ["error"] = "No Canon camera on USB." };
            id = cams[0]["id"]!.GetValue<string>();
            name = cams[0]["name"]?.GetValue<string>() ?? "Canon EOS";
        }
        var ok = await _dslr.Open(id, name);
        var s = _dslr.Status(); s["ok"] = ok;
        return s;
    }

    /// <summary>
    /// Always stores under today's date, inside an _originals subfolder of the event folder. The
    /// reply holds the path, the photos-host URL and the byte count.
    /// </summary>
    async Task<JsonNode> DslrCapture(JsonObject a)
    {
        var bytes = await _dslr.Capture();
        var ev = Paths.Safe(a["event"]?.GetValue<string>() ?? _set.EventName);
        var folder = Paths.Dir(Path.Combine(Paths.Photos, $"{DateTime.Now:yyyy-MM-dd} {ev}", "_originals"));
        var file = Path.Combine(folder, $"{DateTime.Now:HHmmss-fff}-camera.jpg");
        await File.WriteAllBytesAsync(file, bytes);
        return new JsonObject { ["path"] = file, ["url"] = PhotoUrl(file), ["bytes"] = bytes.Length };
    }

    // URL of a file under the Photos root, served through the WebView2 host mapping.
    static string PhotoUrl(string file)
    {
        var rel = Path.GetRelativePath(Paths.Photos, file).Replace('\\', '/');
        return "https://photos.zendeno/" + string.Join('/', rel.Split('/').Select(Uri.EscapeDataString));
    }

    /// <summary>
    /// Event folders end in " &lt;event&gt;", so every top-level folder with that ending gets the
    /// new suffix: from "Party" to "Gala" turns "D Party" into "D Gala". If the target already
    /// exists, only top-level files are moved, name clashes stay behind, and the source folder is
    /// deleted only when it is empty. Blank names stand for "Event", and equal names do nothing.
    /// moved counts the folders handled.
    /// </summary>
    static JsonNode MediaRename(string from, string to)
    {
        var f = Paths.Safe(string.IsNullOrWhiteSpace(from) ? "Event" : from);
        var t = Paths.Safe(string.IsNullOrWhiteSpace(to) ? "Event" : to);
        int moved = 0;
        if (f != t && Directory.Exists(Paths.Photos))
            foreach (var dir in Directory.GetDirectories(Paths.Photos))
            {
                var name = Path.GetFileName(dir);
                if (!name.EndsWith(" " + f, StringComparison.OrdinalIgnoreCase)) continue;
                var target = Path.Combine(Paths.Photos, name[..^f.Length] + t);
                try
                {
                    if (!Directory.Exists(target)) { Directory.Move(dir, target); moved++; continue; }
                    foreach (var file in Directory.GetFiles(dir))
                    {
                        var dest = Path.Combine(target, Path.GetFileName(file));
                        if (!File.Exists(dest)) File.Move(file, dest);
                    }
                    if (Directory.GetFiles(dir).Length == 0 && Directory.GetDirectories(dir).Length == 0) Directory.Delete(dir);
                    moved++;
                }
                catch (IOException) { }   // locked (e.g. open in Explorer) – safe to retry later
            }
        return new JsonObject { ["moved"] = moved };
    }

    /// <summary>
    /// Looks only at top-level files of matching event folders, so subfolders such as _originals
    /// are not listed. A .gif whose name ends in "boomerang" is reported as a boomerang. The newest
    /// 800 items by last write time are returned.
    /// </summary>
    static JsonNode MediaList(string ev)
    {
        var target = Paths.Safe(string.IsNullOrWhiteSpace(ev) ? "Event" : ev);
        var items = new List<(DateTime at, JsonObject item)>();
        if (Directory.Exists(Paths.Photos))
            foreach (var dir in Directory.GetDirectories(Paths.Photos))
            {
                if (!Path.GetFileName(dir).EndsWith(" " + target, StringComparison.OrdinalIgnoreCase)) continue;
                foreach (var file in Directory.GetFiles(dir))
                {
                    var ext = Path.GetExtension(file).ToLowerInvariant();
                    if (ext is not (".jpg" or ".jpeg" or ".png" or ".gif" or ".webm" or ".mp4")) continue;
                    var fn = Path.GetFileNameWithoutExtension(file).ToLowerInvariant();
                    var kind = ext is ".webm" or ".mp4" ? "video"
                             : ext == ".gif" ? (fn.EndsWith("boomerang") ? "boomerang" : "gif") : "photo";
                    var at = File.GetLastWriteTime(file);
                    items.Add((at, new JsonObject
                    {
                        ["path"] = file,
                        ["url"] = PhotoUrl(file),
                        ["kind"] = kind,
                        ["mid"] = MediaLinks.Get(file),   // null until delivered
                        ["at"] = new DateTimeOffset(at).ToUnixTimeMilliseconds(),
                        ["size"] = new FileInfo(file).Length,
                        ["folder"] = dir,
                    }));
                }
            }
        var arr = new JsonArray();
        foreach (var x in items.OrderByDescending(x => x.at).Take(800)) arr.Add(x.item);
        return arr;
    }

    /// <summary>
    /// With all set, every file in every matching event folder, subfolders included, is dropped,
    /// and then the folders are removed. Otherwise each listed path is handled: "online:" entries
    /// add only a server id, and local paths must resolve to an existing file under Photos or are
    /// skipped. Server ids are gathered along the way for an optional online delete.
    /// </summary>
    async Task<JsonNode> MediaDelete(JsonObject a)
    {
        var code = a["code"]?.GetValue<string>() ?? "";
        bool all = a["all"]?.GetValue<bool>() ?? false;
        var ids = new List<string>();                       // server media ids to remove from the cloud copy
        int n = 0;
        // Collects the file's known server id and any ids the outbox returns, deletes the file and
        // clears its link, in that order, so the ids are read before the link disappears.
        void Drop(string f)
        {
            var mid = MediaLinks.Get(f);
            if (!string.IsNullOrEmpty(mid)) ids.Add(mid);
            ids.AddRange(_outbox.Forget(f));                // cancel a pending upload and collect what was already online
            var ext = Path.GetExtension(f).ToLowerInvariant();
            // Only media extensions add to the count, so other files are deleted without being
            // counted.
            try { File.Delete(f); if (ext is ".jpg" or ".jpeg" or ".png" or ".gif" or ".webm" or ".mp4") n++; }
            catch (Exception e) { Log.Error("media.delete", e); }   // deleting twice must not throw or count twice
            MediaLinks.Remove(f);
        }
        if (all)
        {
            var ev = a["event"]?.GetValue<string>() ?? "";
            var target = Paths.Safe(string.IsNullOrWhiteSpace(ev) ? "Event" : ev);
            if (Directory.Exists(Paths.Photos))
                foreach (var dir in Directory.GetDirectories(Paths.Photos))
                {
                    if (!Path.GetFileName(dir).EndsWith(" " + target, StringComparison.OrdinalIgnoreCase)) continue;
                    foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories)) Drop(f);
                    try { Directory.Delete(dir, true); } catch (Exception e) { Log.Error("media.delete", e); }
                }
        }
        else if (a["paths"] is JsonArray arr)
        {
            foreach (var p in arr)
            {
                var path = p?.GetValue<string>() ?? "";
                if (path.StartsWith("online:"))   // selected from the gallery, not yet on this booth
                {
                    var del = path[7..];
                    // Accepts 10 to 24 letters, digits, '_' or '-': "online:abc123XYZ_-9" adds the
                    // 12-character id. These entries are counted in n as well.
                    if (System.Text.RegularExpressions.Regex.IsMatch(del, @"^[A-Za-z0-9_-]{10,24}$")) { ids.Add(del); n++; }
                    continue;
                }
                string f;
                // Paths outside Photos, or files that no longer exist, are skipped without an
                // error.
                try { f = SafePhoto(path); } catch { continue; }
                Drop(f);
            }
        }
        int purged = 0;
        // Without a code nothing is deleted online. For selected paths, the online call is made
        // only when some ids were found; all passes null instead of a list.
        if (!string.IsNullOrEmpty(code) && (all || ids.Count > 0))
            purged = await _outbox.DeleteOnline(code, all ? null : ids.Distinct().ToList());
        Log.Info("media.delete", $"{n} local, online {purged}, all={all}");
        return new JsonObject { ["deleted"] = n, ["online"] = purged };
    }

    // Another booth may have removed these: delete them here and cancel any pending upload.
    // Files outside the Photos folder or already gone are skipped.
    JsonNode MediaPurge(JsonObject a)
    {
        // Keeps only non-empty string ids; with none, nothing is looked up.
        var set = new HashSet<string>(((a["ids"] as JsonArray) ?? new JsonArray())
            .Select(x => x?.GetValue<string>() ?? "").Where(x => x.Length > 0));
        int n = 0;
        if (set.Count == 0) return new JsonObject { ["deleted"] = 0 };
        // Paths come from both the link store and the outbox, merged case-insensitively so each
        // file is handled once.
        var files = MediaLinks.PathsFor(set).Concat(_outbox.PathsFor(set)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        foreach (var f in files)
        {
            try
            {
                var full = Path.GetFullPath(f);
                if (full.StartsWith(Paths.Photos, StringComparison.OrdinalIgnoreCase) && File.Exists(full))
                { File.Delete(full); n++; }
            }
            catch (Exception e) { Log.Error("media.purge", e); }
            // The link and the pending job are cleared even when the file was outside Photos or
            // already gone, so stale entries do not linger; n counts only real deletions.
            MediaLinks.Remove(f);
            _outbox.Forget(f);
        }
        if (n > 0) Log.Info("media.purge", $"{n} deleted online, removed here");
        return new JsonObject { ["deleted"] = n };
    }

    /// <summary>
    /// GetFullPath resolves ".." first, then the result must start with the Photos path and exist,
    /// or "photo not found" is thrown. Every command that takes a photo path from the page goes
    /// through this.
    /// </summary>
    static string SafePhoto(string path)
    {
        var full = Path.GetFullPath(path);
        if (!full.StartsWith(Paths.Photos, StringComparison.OrdinalIgnoreCase) || !File.Exists(full))
            throw new InvalidOperationException("photo not found");
        return full;
    }

    /// <summary>
    /// One shared client with a 20 s timeout, used by Online and MailGallery.
    /// </summary>
    static readonly HttpClient Ping = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// copies is clamped to 1–10, so 25 becomes 10 and 0 becomes 1. A "strip" layout chooses the
    /// strip paper and allows the cut flag. boost is truncated and then clamped to 0–5, so 2.7
    /// becomes 2. The call fails early when neither a configured printer nor a system default
    /// exists.
    /// </summary>
    async Task<JsonNode> PrintPhoto(JsonObject a)
    {
        var path = SafePhoto(a["path"]?.GetValue<string>() ?? "");
        var copies = Math.Clamp(a["copies"]?.GetValue<int>() ?? 1, 1, 10);
        var strip = a["layout"]?.GetValue<string>() == "strip";
        var paper = a["paper"]?.GetValue<string>() ?? (strip ? _set.PaperStrip : _set.PaperPhoto);
        if (string.IsNullOrWhiteSpace(_set.Printer) && string.IsNullOrWhiteSpace(new System.Drawing.Printing.PrinterSettings().PrinterName))
            throw new InvalidOperationException("No printer installed");
        var report = await PrintService.Print(path, _set.Printer, paper, copies, strip && a["cut"]?.GetValue<bool>() == true,
            Math.Clamp((int)(a["boost"]?.GetValue<double>() ?? 0), 0, 5));
        return new JsonObject { ["copies"] = copies, ["report"] = report };
    }

    /// <summary>
    /// path and code are required. mediaId and mid are dropped when absent, while email, url and
    /// gallery stay as nulls. A given mid is stored in MediaLinks, so later listing and deletion
    /// can find the server id. The page gets the result of the first send attempt. A backup upload
    /// is queued without waiting, only when the backup integration is on and the page asked for it.
    /// </summary>
    async Task<JsonNode> Share(JsonObject a)
    {
        var path = SafePhoto(Str(a, "path"));
        var job = new JsonObject
        {
            ["type"] = "share", ["path"] = path,
            ["code"] = Str(a, "code"),
            ["event"] = a["event"]?.GetValue<string>() ?? _set.EventName,
            ["email"] = a["email"]?.GetValue<string>(),
            ["lang"] = a["lang"]?.GetValue<string>() ?? "it",
            ["mediaId"] = a["mediaId"]?.GetValue<string>(),
            ["url"] = a["url"]?.GetValue<string>(),
            ["gallery"] = a["gallery"]?.GetValue<string>(),
            ["mid"] = a["mid"]?.GetValue<string>(), // server media id, so the local file can find its gallery row
        };
        if (job["mediaId"] == null) job.Remove("mediaId");
        if (job["mid"] == null) job.Remove("mid"); else MediaLinks.Set(path, job["mid"]!.GetValue<string>());
        var res = await _outbox.Add(job, waitFirstTry: true);
        if (Integrations.On("backup") && (a["backup"]?.GetValue<bool>() ?? false))
            await _outbox.Add(new JsonObject { ["type"] = "webdav", ["path"] = path, ["event"] = job["event"]?.DeepClone() }, false);
        return res;
    }

    /// <summary>
    /// Returns false and queues nothing when the integration is off. Otherwise it returns true once
    /// the job is queued, waiting for the first attempt only if "wait" is true, whatever the
    /// delivery outcome.
    /// </summary>
    async Task<JsonNode> Webhook(JsonObject a)
    {
        if (!Integrations.On("webhook")) return false;
        await _outbox.Add(new JsonObject { ["type"] = "webhook", ["name"] = Str(a, "name"), ["data"] = a["data"]?.DeepClone() },
            a["wait"]?.GetValue<bool>() ?? false);
        return true;
    }

    // Sends a real test through the chosen integration.
    async Task<JsonNode> TestIntegration(string id, JsonObject a)
    {
        switch (id)
        {
            case "email":
                if (string.IsNullOrWhiteSpace(Integrations.Str("email", "smtp"))) return new JsonObject { ["ok"] = await Online(), ["msg"] = "Using the ZendeNo mail server (no SMTP set)" };
                await Outbox.SmtpTest(Str(a, "to"));
                return new JsonObject { ["ok"] = true, ["msg"] = "Test email sent to " + Str(a, "to") };
            case "webhook":
                var wh = await _outbox.Add(new JsonObject { ["type"] = "webhook", ["name"] = "test", ["data"] = new JsonObject { ["hello"] = "ZendeNo" } }, true);
                return new JsonObject { ["ok"] = wh["state"]?.GetValue<string>() == "done", ["msg"] = wh["error"]?.GetValue<string>() ?? "Delivered" };
            case "backup":
                var path = Path.Combine(Paths.Dir(Path.Combine(Paths.Photos, "_tests")), "backup-test.txt");
                File.WriteAllText(path, "ZendeNo backup test " + DateTime.Now);
                var r = await _outbox.Add(new JsonObject { ["type"] = "webdav", ["path"] = path, ["event"] = "_test" }, true);
                return new JsonObject { ["ok"] = r["state"]?.GetValue<string>() == "done", ["msg"] = r["error"]?.GetValue<string>() ?? "Uploaded backup-test.txt" };
            case "gallery":
                var v = await _lic.Refresh(); bool ok = v["valid"]?.GetValue<bool>() == true;
                return new JsonObject { ["ok"] = ok, ["msg"] = ok ? "Connected · license " + v["plan"]?.GetValue<string>() : "License: " + (v["error"]?.GetValue<string>() ?? v["state"]?.GetValue<string>()) };
            default:
                return new JsonObject { ["ok"] = false, ["msg"] = "Not available yet" };
        }
    }

    /// <summary>
    /// Checks status only when a printer name exists. Free space is bytes divided by 1073741824
    /// (1024³), so 53687091200 bytes gives 50.0. The write test creates and deletes a file; any
    /// failure in that block sets photosWritable false with the message. The LAN test file is
    /// written outside that block, so a failure there ends the whole command with an error.
    /// </summary>
    JsonNode Diag()
    {
        var p = string.IsNullOrWhiteSpace(_set.Printer) ? PrintService.DefaultName() : _set.Printer!;
        var o = new JsonObject { ["printer"] = p, ["printerStatus"] = string.IsNullOrEmpty(p) ? null : PrintService.Status(p) };
        try
        {
            var d = new DriveInfo(Path.GetPathRoot(Paths.Photos)!);
            o["freeGb"] = Math.Round(d.AvailableFreeSpace / 1073741824.0, 1);
            var tf = Path.Combine(Paths.Photos, ".write-test"); File.WriteAllText(tf, "ok"); File.Delete(tf);
            o["photosWritable"] = true;
        }
        catch (Exception e) { o["photosWritable"] = false; o["diskError"] = e.Message; }
        o["photosDir"] = Paths.Photos;
        var t = Path.Combine(Paths.Dir(Path.Combine(Paths.Photos, "_tests")), "lan-test.txt");
        File.WriteAllText(t, "ZendeNo offline download test");
        o["lanUrl"] = _lan.Url(t); o["lanError"] = _lan.Error;
        o["paper"] = _set.PaperPhoto; o["paperStrip"] = _set.PaperStrip;
        return o;
    }

    /// <summary>
    /// Needs a stored license key. consent is always sent as true. Any reply without ok true
    /// becomes an error, using the server's error text when there is one, otherwise for example
    /// "http_500".
    /// </summary>
    async Task<JsonNode> MailGallery(JsonObject a)
    {
        if (_lic.Key == null) throw new InvalidOperationException("No license on this PC");
        var body = new JsonObject
        {
            ["key"] = _lic.Key, ["fingerprint"] = _lic.Fingerprint,
            ["to"] = Str(a, "to"), ["consent"] = true,
            ["code"] = Str(a, "code"), ["lang"] = a["lang"]?.GetValue<string>() ?? "it",
        };
        using var r = await Ping.PostAsync(LicenseService.Api + "/api/v1/share/email",
            new StringContent(body.ToJsonString(), System.Text.Encoding.UTF8, "application/json"));
        var res = JsonNode.Parse(await r.Content.ReadAsStringAsync()) as JsonObject ?? new();
        if (res["ok"]?.GetValue<bool>() != true) throw new InvalidOperationException(res["error"]?.GetValue<string>() ?? $"http_{(int)r.StatusCode}");
        return true;
    }

    /// <summary>
    /// Reads the "Value" entry of a subkey. The result is null when the key is missing, when the
    /// value is not a string, or on any exception.
    /// </summary>
    internal static string? RegistryString(Microsoft.Win32.RegistryKey root, string path)
    {
        try { using var k = root.OpenSubKey(path); return k?.GetValue("Value") as string; }
        catch { return null; }
    }

    /// <summary>
    /// True only when the health endpoint answers with a 2xx status within the client's 20 s
    /// timeout; any exception gives false.
    /// </summary>
    static async Task<bool> Online()
    {
        try { using var r = await Ping.GetAsync(LicenseService.Api + "/healthz"); return r.IsSuccessStatusCode; }
        catch { return false; }
    }

    /// <summary>
    /// Writes into a subfolder of the app's folder under Documents. Folder and file name both pass
    /// through Paths.Safe, and an existing file is overwritten. The full path is returned.
    /// </summary>
    static JsonNode WriteText(JsonObject a)
    {
        var folder = Paths.Safe(Str(a, "folder"));
        var dir = Paths.Dir(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ZendeNo", folder));
        var path = Path.Combine(dir, Paths.Safe(Str(a, "name")));
        File.WriteAllText(path, Str(a, "text"), new System.Text.UTF8Encoding(true));   // BOM, so Notepad/Excel open UTF-8
        return path;
    }

    /// <summary>
    /// Same location rules as WriteText. Invalid base64 throws, and the page gets an error reply.
    /// </summary>
    static JsonNode WriteFile(JsonObject a)
    {
        var folder = Paths.Safe(Str(a, "folder"));
        var dir = Paths.Dir(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ZendeNo", folder));
        var path = Path.Combine(dir, Paths.Safe(Str(a, "name")));      // name only, never a directory
        File.WriteAllBytes(path, Convert.FromBase64String(Str(a, "b64")));
        return path;
    }

    // Select the file in Explorer when it exists, otherwise open the folder the path points at.
    static JsonNode OpenFolder(string? path)
    {
        string args;
        var root = Paths.Photos;
        if (!string.IsNullOrEmpty(path))
        {
            var full = Path.GetFullPath(path);
            var docs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ZendeNo");
            if (full.StartsWith(Paths.Photos, StringComparison.OrdinalIgnoreCase) || full.StartsWith(docs, StringComparison.OrdinalIgnoreCase))
                args = File.Exists(full) ? "/select,\"" + full + "\"" : "\"" + full + "\"";
            else args = root;
        }
        else args = "\"" + root + "\"";
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", args) { UseShellExecute = true });
        return true;
    }
}
