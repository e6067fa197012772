/*
 * Stand-in for Microsoft.Web.WebView2.WinForms.WebView2, the Windows Forms control that hosts the
 * Edge renderer. Here the renderer is Debian's Chromium in a window of its own, placed over the
 * control when it starts (or headless when ZENDENO_HEADLESS=1), driven by the CoreWebView2
 * stand-in. Only what MainForm uses: DefaultBackgroundColor, CoreWebView2 (null until
 * EnsureCoreWebView2Async has started the browser) and EnsureCoreWebView2Async. Disposing the
 * control ends Chromium.
 */
using System.Drawing;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }

#nullable disable annotations
    public CoreWebView2 CoreWebView2 { get; private set; }
#nullable restore annotations

    public async Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
    {
        if (CoreWebView2 != null) return;
        environment ??= await CoreWebView2Environment.CreateAsync();
        CoreWebView2 = await CoreWebView2.StartAsync(this, environment, RectangleToScreen(ClientRectangle));
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) CoreWebView2?.Close();
        base.Dispose(disposing);
    }
}
