// One MainForm for the tests, built as Program.Main builds it but not shown, so InitWeb (WebView2)
// does not run; its outbox is made as InitWeb makes it. Call reaches the handlers that OnMessage
// dispatches to, awaiting them when they are async.
using System.Reflection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZendeNo.Tests;

static class Booth
{
    static MainForm? _form;
    public static readonly List<JsonObject> Sent = new();

    public static MainForm Form
    {
        get
        {
            if (_form != null) return _form;
            _form = new MainForm();
            var lic = (LicenseService)Get("_lic")!;
            Set("_outbox", new Outbox(lic, o => { lock (Sent) Sent.Add(o); }));
            return _form;
        }
    }

    // Tests start from a fresh data folder (on Mono: /usr/share/ZendeNo), before any test runs.
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Fresh()
    {
        foreach (var p in new[] { "store", "settings.json", "music" })
        {
            var f = Path.Combine(Paths.Data, p);
            if (Directory.Exists(f)) Directory.Delete(f, true); else File.Delete(f);
        }
    }

    public static object? Get(string field, MainForm? form = null) => typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form ?? Form);
    public static void Set(string field, object? value, MainForm? form = null) => typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(form ?? Form, value);

    // On a pool thread with no context: the thread that made the form keeps a Windows Forms
    // context that no loop pumps here, where an await would never resume.
    public static T Run<T>(Func<Task<T>> call) =>
        Task.Run(() => { SynchronizationContext.SetSynchronizationContext(null); return call(); }).GetAwaiter().GetResult();

    public static JsonNode? Call(string method, params object?[] args)
    {
        var m = typeof(MainForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)!;
        var form = Form;
        try
        {
            var r = Run(async () =>
            {
                var x = m.Invoke(m.IsStatic ? null : form, args);
                if (x is Task t) { await t; x = t.GetType().GetProperty("Result")?.GetValue(t); }
                return x;
            });
            return r as JsonNode ?? (r is bool b ? JsonValue.Create(b) : null);
        }
        catch (TargetInvocationException e) { throw e.InnerException!; }
    }

    public static JsonObject Args(string json) => JsonNode.Parse(json)!.AsObject();

    /// <summary>A saved photo of the given size, as the page saves one.</summary>
    public static string SavePhoto(string ev, int w = 60, int h = 40)
    {
        using var bmp = new System.Drawing.Bitmap(w, h);
        using (var g = System.Drawing.Graphics.FromImage(bmp)) g.Clear(System.Drawing.Color.CornflowerBlue);
        using var ms = new MemoryStream();
        bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
        var a = new JsonObject { ["dataUrl"] = "data:image/jpeg;base64," + Convert.ToBase64String(ms.ToArray()), ["kind"] = "photo", ["event"] = ev };
        return Call("SaveMedia", a)!["path"]!.GetValue<string>();
    }
}
