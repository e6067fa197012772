/*
 * Gives folder locations for the app. Each property builds its path on every access, and all
 * except WebRoot create the folder through Dir. Safe turns an event name into a folder name: it
 * replaces invalid characters with underscores, trims the result, falls back to "Event" when it is
 * blank, and caps it at 60 characters.
 */
namespace ZendeNo;

/// <summary>Filesystem locations for config, logs, photos and the WebView profile.</summary>
internal static class Paths
{
    /// <summary>ProgramData\ZendeNo</summary>
    public static string Data =>
        Dir(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZendeNo"));

    /// <summary>Saved booth captures under Pictures\ZendeNo.</summary>
    public static string Photos =>
        Dir(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "ZendeNo"));

    public static string WebRoot => Path.Combine(AppContext.BaseDirectory, "wwwroot");
    public static string WebViewData =>
        Dir(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZendeNo", "WebView2"));

    public static string Dir(string p)
    {
        Directory.CreateDirectory(p);
        return p;
    }

    /// <summary>Makes an event name safe to use as a folder name.</summary>
    public static string Safe(string name)
    {
        var bad = Path.GetInvalidFileNameChars();
        var s = new string((name ?? "").Select(c => bad.Contains(c) ? '_' : c).ToArray()).Trim();
        // For example, "Summer: Party?" becomes "Summer_ Party_", and null or all-whitespace input
        // becomes "Event".
        return string.IsNullOrWhiteSpace(s) ? "Event" : s[..Math.Min(s.Length, 60)];
    }
}
