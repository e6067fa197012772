/*
 * Stand-ins for the small WebView2 Core types MainForm names: the settings (kept as set; they
 * change nothing in Chromium here), the web-resource request and response, the arguments of the
 * events CoreWebView2 raises, and the enums.
 */
namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2Settings
{
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool IsZoomControlEnabled { get; set; } = true;
    public bool IsPinchZoomEnabled { get; set; } = true;
    public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool IsPasswordAutosaveEnabled { get; set; }
    public bool IsGeneralAutofillEnabled { get; set; } = true;
}

/// <summary>
/// Only the URI is kept in this stub; WebView2's request also carries the method, headers and
/// content.
/// </summary>
public class CoreWebView2WebResourceRequest(string uri)
{
    public string Uri { get; } = uri;
}

public class CoreWebView2WebResourceResponse
{
    public Stream? Content { get; set; }
    public int StatusCode { get; set; }
    public string ReasonPhrase { get; set; } = "";
    /// <summary>
    /// Headers is an internal raw header string in this stub; in WebView2 it is a public header
    /// collection.
    /// </summary>
    internal string Headers = "";
}

public class CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request) : EventArgs
{
    public CoreWebView2WebResourceRequest Request { get; } = request;
    public CoreWebView2WebResourceResponse? Response { get; set; }
}

public class CoreWebView2PermissionRequestedEventArgs(string uri, CoreWebView2PermissionKind kind) : EventArgs
{
    public string Uri { get; } = uri;
    public CoreWebView2PermissionKind PermissionKind { get; } = kind;
    public CoreWebView2PermissionState State { get; set; }
    public bool SavesInProfile { get; set; }
}

public class CoreWebView2NewWindowRequestedEventArgs(string uri) : EventArgs
{
    public string Uri { get; } = uri;
    public bool Handled { get; set; }
}

public class CoreWebView2NavigationStartingEventArgs(string uri) : EventArgs
{
    public string Uri { get; } = uri;
    public bool Cancel { get; set; }
}

public class CoreWebView2WebMessageReceivedEventArgs(string json) : EventArgs
{
    public string WebMessageAsJson { get; } = json;
}

public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
public enum CoreWebView2WebResourceContext { All }
public enum CoreWebView2PermissionKind { UnknownPermission, Microphone, Camera }
public enum CoreWebView2PermissionState { Default, Allow, Deny }
