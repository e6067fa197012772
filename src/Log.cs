/*
 * Writes timestamped lines to zendeno.log in the data folder and reads recent matching lines
 * back. Gate serialises file access within the process. Write moves the file to ".1" once it
 * passes 2,000,000 bytes, so at most one older file is kept. Write failures are swallowed. Tail
 * reads the last 400,000 bytes and walks lines from newest to oldest until its character budget is
 * spent. It then reverses the kept lines into time order.
 */
using System.Text.RegularExpressions;

namespace ZendeNo;

internal static class Log
{
    private static readonly object Gate = new();
    private static string FilePath => Path.Combine(Paths.Data, "zendeno.log");

    public static void Info(string area, string msg) => Write($"INFO  {area}: {msg}");
    public static void Error(string area, Exception ex) => Write($"ERROR {area}: {ex}");

    /// <summary>Last lines matching a case-insensitive regex, limited to about maxChars.</summary>
    public static string Tail(string pattern, int maxChars)
    {
        try
        {
            string all;
            lock (Gate)
            {
                using var fs = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // Reading only the end bounds memory, though the first line read may be cut
                // partway.
                if (fs.Length > 400_000) fs.Seek(-400_000, SeekOrigin.End);
                using var r = new StreamReader(fs);
                all = r.ReadToEnd();
            }
            // An invalid pattern throws and ends up as the "log not readable" text.
            var re = new Regex(pattern, RegexOptions.IgnoreCase);
            // Lines are split on '\n', and TrimEnd removes the '\r' left by Environment.NewLine.
            var lines = all.Split('\n');
            var kept = new List<string>();
            int used = 0;
            // The budget is checked before each line, so the result can exceed maxChars by one
            // line. With maxChars 500 and 300-character lines, two lines are kept: used is 301
            // after the first, then 602.
            for (int i = lines.Length - 1; i >= 0 && used < maxChars; i--)
            {
                if (!re.IsMatch(lines[i])) continue;
                var l = lines[i].TrimEnd();
                if (l.Length > 400) l = l[..400];
                kept.Add(l);
                used += l.Length + 1;
            }
            kept.Reverse();
            return string.Join("\n", kept);
        }
        catch (Exception ex) { return "log not readable: " + ex.Message; }
    }

    private static void Write(string line)
    {
        try
        {
            lock (Gate)
            {
                var p = FilePath;
                if (File.Exists(p) && new FileInfo(p).Length > 2_000_000)
                    File.Move(p, p + ".1", true);
                // Timestamps use local time.
                File.AppendAllText(p, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}");
            }
        }
        catch { }
    }
}
