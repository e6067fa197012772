/*
 * Keeps small JSON values by key for the page, the outbox, media links, integrations and the
 * licence. Each key is one file under the data folder's "store" folder, named from the key through
 * Paths.Safe. Set writes a .tmp file and moves it over the target through SafeFile, as
 * Settings.Save does; Set with null removes the key. Get answers null for a key never set or a
 * file that cannot be read. Gate serialises access within the process.
 */
using System.Text.Json.Nodes;

namespace ZendeNo;

internal static class Store
{
    private static readonly object Gate = new();
    private static string FilePath(string key) => Path.Combine(Paths.Dir(Path.Combine(Paths.Data, "store")), Paths.Safe(key) + ".json");

    public static JsonNode? Get(string key)
    {
        lock (Gate)
        {
            try { var p = FilePath(key); return File.Exists(p) ? JsonNode.Parse(File.ReadAllText(p)) : null; }
            catch (Exception e) { Log.Error("store.get " + key, e); return null; }
        }
    }

    public static void Set(string key, JsonNode? value)
    {
        lock (Gate)
        {
            var p = FilePath(key);
            if (value is null) { File.Delete(p); return; }
            File.WriteAllText(p + ".tmp", value.ToJsonString());
            SafeFile.Replace(p + ".tmp", p, "store " + key);
        }
    }
}
