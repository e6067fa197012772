/*
 * Stand-ins for WebView2's CoreWebView2Environment (which browser to start, with which profile
 * folder and extra arguments, and the factory of web-resource answers), its
 * CoreWebView2EnvironmentOptions and WebView2RuntimeNotFoundException. The runtime here is
 * Debian's Chromium: the environment variable ZENDENO_CHROMIUM names it, else "chromium" in the
 * browser folder given, else /usr/bin/chromium; CreateAsync throws WebView2RuntimeNotFoundException
 * when that file is not there.
 */
namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2Environment
{
    internal string Browser = "", UserData = "", Arguments = "";

    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null, CoreWebView2EnvironmentOptions? options = null)
    {
        var exe = Environment.GetEnvironmentVariable("ZENDENO_CHROMIUM") is { Length: > 0 } e ? e
            : browserExecutableFolder != null ? Path.Combine(browserExecutableFolder, "chromium") : "/usr/bin/chromium";
        if (!File.Exists(exe)) throw new WebView2RuntimeNotFoundException("No Chromium at " + exe);
        return Task.FromResult(new CoreWebView2Environment
        {
            Browser = exe,
            UserData = userDataFolder ?? Path.Combine(Path.GetTempPath(), "ZendeNo.WebView2"),
            Arguments = options?.AdditionalBrowserArguments ?? "",
        });
    }

    public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream? Content, int StatusCode, string ReasonPhrase, string Headers) =>
        new() { Content = Content, StatusCode = StatusCode, ReasonPhrase = ReasonPhrase, Headers = Headers };
}

public class CoreWebView2EnvironmentOptions(string? additionalBrowserArguments = null)
{
    public string? AdditionalBrowserArguments { get; set; } = additionalBrowserArguments;
}

public class WebView2RuntimeNotFoundException(string message) : Exception(message);
