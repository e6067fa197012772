// The start job and the live frames, through a MainForm shown on its own UI thread with the
// WebView2 stand-in (headless Chromium) and the real page, wwwroot/index.html.
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ZendeNo.Tests;

public class WebViewTests
{
    /// <summary>Runs body with a shown MainForm, its CoreWebView2 and the commands the page posts; then closes the form.</summary>
    static async Task Shown(Func<MainForm, CoreWebView2, List<string>, Task> body)
    {
        Environment.SetEnvironmentVariable("ZENDENO_HEADLESS", "1");
        MainForm? form = null;
        var cmds = new List<string>();
        var ready = new TaskCompletionSource<CoreWebView2>(TaskCreationOptions.RunContinuationsAsynchronously);
        var ui = new Thread(() =>
        {
            form = new MainForm();
            SynchronizationContext.SetSynchronizationContext(new FormContext(form));
            var web = (WebView2)Booth.Get("_web", form)!;
            form.Load += async (_, _) =>
            {
                while (web.CoreWebView2 == null) await Task.Yield();   // ahead of anything the navigation brings
                web.CoreWebView2.WebMessageReceived += (_, e) => { lock (cmds) cmds.Add((string)JsonNode.Parse(e.WebMessageAsJson)!["cmd"]!); };
                ready.SetResult(web.CoreWebView2);
            };
            System.Windows.Forms.Application.Run(form);
        });
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        try
        {
            Assert.Same(ready.Task, await Task.WhenAny(ready.Task, Task.Delay(30000)));
            await body(form!, ready.Task.Result, cmds);
        }
        finally
        {
            form?.BeginInvoke(() => form.Close());
            ui.Join(15000);
        }
    }

    /// <summary>Mono posts every WinForms continuation to the thread that made the process's first control; this posts to the form's.</summary>
    sealed class FormContext(System.Windows.Forms.Control form) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => form.BeginInvoke(d, state);
    }

    /// <summary>Evaluates js in the page until it gives a value (a promise is awaited).</summary>
    static async Task<JsonNode> Page(CoreWebView2 cw, string js)
    {
        for (var i = 0; i < 200; i++, await Task.Delay(100))
            if ((await cw.Call("Runtime.evaluate", new() { ["expression"] = js, ["awaitPromise"] = true, ["returnByValue"] = true }))["result"]?["value"] is JsonNode v)
                return v;
        throw new TimeoutException(js);
    }

    [Fact]
    public Task StartLoadsThePageWhichGetsItsStateAndTheLicenceEvent() => Shown(async (form, cw, cmds) =>
    {
        var page = await Page(cw, "S.version && {href: location.href, version: S.version, event: S.settings.eventName, shown: $('#evName').textContent, valid: S.license.valid}");
        Assert.Equal("https://app.zendeno/index.html", (string?)page["href"]);
        Assert.Equal(LicenseService.AppVersion, (string?)page["version"]);
        var set = (Settings)Booth.Get("_set", form)!;
        Assert.Equal(set.EventName, (string?)page["event"]);
        Assert.Equal(set.EventName, (string?)page["shown"]);
        Assert.False((bool)page["valid"]!);
        // The page asks for its state at start, and again when the licence event comes.
        Assert.True(SpinWait.SpinUntil(() => { lock (cmds) return cmds.Count(c => c == "state") >= 2; }, 10000));
        lock (cmds) Assert.Equal("state", cmds[0]);
    });

    [Fact]
    public Task LiveFramesReachThePage() => Shown(async (form, cw, _) =>
    {
        await Page(cw, "S.version");
        const string fetch = "fetch('https://dslr.zendeno/live').then(r => r.status + ' ' + r.headers.get('content-type') + ' ' + r.headers.get('x-frame'))";
        Assert.Equal("503 null null", (string?)await Page(cw, fetch));   // no camera open: no frame
        var dslr = new DslrService((_, _) => new FakeEos());
        Assert.True(await dslr.Open("usb#1", "Canon EOS Fake"));
        Booth.Set("_dslr", dslr, form);
        Assert.True(SpinWait.SpinUntil(() => dslr.Frame().epoch > 0, 5000));
        Assert.Matches(@"^200 image/jpeg [1-9]\d*$", (string?)await Page(cw, fetch));
    });
}
