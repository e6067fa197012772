/*
 * Keeps the venue's integrations (email, webhook, backup and any other id the page saves) under
 * the "integrations" key in Store: per id an on/off flag, its plain string fields and its secret
 * fields. Secrets are protected at rest with ProtectedData for the current user and never reach
 * the page through ForUi, which shows each only as set or not. Save keeps a stored secret when it
 * arrives empty. Export gives every field in plain with the secret names, so that Import on
 * another booth protects them again there; Import replaces the whole configuration. Gate
 * serialises the read-change-write of Save and Import.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace ZendeNo;

/// <summary>Configuration of the delivery integrations, with secrets protected at rest.</summary>
internal static class Integrations
{
    private static readonly object Gate = new();
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ZendeNo integrations");

    private static JsonObject All() => Store.Get("integrations") as JsonObject ?? new JsonObject();

    /// <summary>Stores cfg for id; fields named in secrets are protected, and an empty one keeps the stored value.</summary>
    public static void Save(string id, JsonObject cfg, IEnumerable<string> secrets)
    {
        lock (Gate)
        {
            var all = All();
            all[id] = Entry(cfg, new HashSet<string>(secrets), all[id]?["secrets"] as JsonObject);
            Store.Set("integrations", all);
        }
    }

    /// <summary>Every integration for the admin page: secrets as set (true) or not set (false).</summary>
    public static JsonObject ForUi()
    {
        var ui = new JsonObject();
        foreach (var kv in All())
        {
            var o = Plain(kv.Value);
            var set = new JsonObject();
            foreach (var s in kv.Value?["secrets"] as JsonObject ?? new JsonObject()) set[s.Key] = s.Value?.ToString().Length > 0;
            o["secrets"] = set;
            ui[kv.Key] = o;
        }
        return ui;
    }

    public static bool On(string id) => Flag(All()[id]);

    /// <summary>The plain value of a field (a secret unprotected); null when unset.</summary>
    public static string? Str(string id, string key)
    {
        var e = All()[id];
        if (e?["secrets"]?[key] is JsonNode s) return Unprotect(s.ToString());
        return e?["fields"]?[key]?.ToString() is { Length: > 0 } v ? v : null;
    }

    /// <summary>The whole configuration in plain, with the names of its secret fields, for Import.</summary>
    public static JsonObject Export()
    {
        var data = new JsonObject();
        var names = new JsonArray();
        foreach (var kv in All())
        {
            var o = Plain(kv.Value);
            foreach (var s in kv.Value?["secrets"] as JsonObject ?? new JsonObject())
            {
                o[s.Key] = Unprotect(s.Value?.ToString() ?? "") ?? "";
                if (!names.Any(n => n?.ToString() == s.Key)) names.Add(s.Key);
            }
            data[kv.Key] = o;
        }
        return new JsonObject { ["data"] = data, ["secrets"] = names };
    }

    /// <summary>Replaces the configuration with data ({id: cfg}), protecting the fields named in secrets.</summary>
    public static void Import(JsonObject data, IEnumerable<string> secrets)
    {
        var names = new HashSet<string>(secrets);
        lock (Gate)
        {
            var all = new JsonObject();
            foreach (var kv in data)
                if (kv.Value is JsonObject cfg) all[kv.Key] = Entry(cfg, names, null);
            Store.Set("integrations", all);
        }
    }

    private static JsonObject Entry(JsonObject cfg, HashSet<string> names, JsonObject? oldSecrets)
    {
        var fields = new JsonObject();
        var secrets = new JsonObject();
        foreach (var kv in cfg)
        {
            if (kv.Key == "on") continue;
            var v = kv.Value?.ToString() ?? "";
            if (!names.Contains(kv.Key)) fields[kv.Key] = v;
            else secrets[kv.Key] = v.Length > 0 ? Protect(v) : oldSecrets?[kv.Key]?.DeepClone() ?? "";
        }
        // A secret the form left out stays as it was.
        foreach (var n in names)
            if (!secrets.ContainsKey(n) && oldSecrets?[n] is JsonNode old) secrets[n] = old.DeepClone();
        return new JsonObject { ["on"] = Flag(cfg), ["fields"] = fields, ["secrets"] = secrets };
    }

    /// <summary>An entry's plain fields with its flag as "on", secrets not included.</summary>
    private static JsonObject Plain(JsonNode? e)
    {
        var o = (JsonObject)(e?["fields"]?.DeepClone() ?? new JsonObject());
        o["on"] = Flag(e);
        return o;
    }

    private static bool Flag(JsonNode? e) => e?["on"] is JsonValue v && v.TryGetValue(out bool b) && b;

    private static string Protect(string plain) =>
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), Entropy, DataProtectionScope.CurrentUser));

    private static string? Unprotect(string stored)
    {
        if (stored.Length == 0) return null;
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(stored), Entropy, DataProtectionScope.CurrentUser)); }
        catch (Exception e) { Log.Error("integrations.secret", e); return null; }
    }
}
