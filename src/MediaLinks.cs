/*
 * Remembers the gallery media id ("mid") of each local photo or video, so a file can be removed
 * from the gallery when it is deleted here and a gallery deletion can find its local file. The
 * links are one JSON object, path to mid, kept in Store under "media-links"; Gate serialises the
 * read, change and write of that object.
 */
using System.Text.Json.Nodes;

namespace ZendeNo;

internal static class MediaLinks
{
    private static readonly object Gate = new();
    private static JsonObject Load() => Store.Get("media-links") as JsonObject ?? new JsonObject();

    public static string? Get(string path)
    {
        lock (Gate) return Load()[path]?.GetValue<string>();
    }

    public static void Set(string path, string mid)
    {
        lock (Gate) { var o = Load(); o[path] = mid; Store.Set("media-links", o); }
    }

    public static void Remove(string path)
    {
        lock (Gate) { var o = Load(); if (o.Remove(path)) Store.Set("media-links", o); }
    }

    /// <summary>The local files whose mid is among the ids.</summary>
    public static List<string> PathsFor(HashSet<string> ids)
    {
        lock (Gate) return Load().Where(kv => kv.Value is JsonValue v && ids.Contains(v.GetValue<string>())).Select(kv => kv.Key).ToList();
    }
}
