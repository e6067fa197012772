/*
 * The booth's client of the ZendeNo cloud: the licence (validate, trial, activate, release) and the
 * signed-in account (password or browser sign-in, claim, authenticated cloud calls). Every call
 * posts JSON under Api. The server's answer to a licence call is the licence state; it is kept
 * under the "license" key in Store with the time it came and the account, so it survives a
 * restart. Key comes only from such an answer: nothing local makes one. A refused call throws the
 * server's error text, which the bridge answers as ok:false; Refresh puts a refusal in the state
 * instead, and when the server cannot be reached keeps the last answer and marks it offline.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace ZendeNo;

/// <summary>Licence and account client of the booth's cloud service.</summary>
public sealed class LicenseService
{
    private const string Production = "https://api.zendeno.example";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private readonly object _gate = new();
    /// <summary>Server's last licence answer plus key, checked time and account {email, token}.</summary>
    private JsonObject _state;
    /// <summary>Device code of a browser sign-in in progress; null when none is pending.</summary>
    private volatile string? _device;

    public LicenseService()
    {
        _state = Store.Get("license") as JsonObject ?? Unlicensed();
    }

    /// <summary>Base URL of the cloud service; ZENDENO_API points it elsewhere (read on each use).</summary>
    public static string Api =>
        Environment.GetEnvironmentVariable("ZENDENO_API") is { Length: > 0 } e ? e.TrimEnd('/') : Production;

    /// <summary>The program's own version as "major.minor.build", e.g. "1.0.0".</summary>
    public static string AppVersion { get; } =
        typeof(LicenseService).Assembly.GetName().Version is { } v ? $"{v.Major}.{v.Minor}.{v.Build}" : "0.0.0";

    /// <summary>Hash of the machine name and the OS's machine id, the same on every start.</summary>
    public string Fingerprint { get; } = MakeFingerprint();

    /// <summary>The licence key the server confirmed; null = not activated.</summary>
    public string? Key
    {
        get { lock (_gate) return _state["key"]?.GetValue<string>(); }
    }

    private string? Token
    {
        get { lock (_gate) return _state["account"]?["token"]?.GetValue<string>(); }
    }

    /// <summary>The state for the page: the account shows its email only, never the token.</summary>
    public JsonObject Status()
    {
        lock (_gate)
        {
            var s = (JsonObject)_state.DeepClone();
            s["account"] = s["account"] is JsonObject a ? new JsonObject { ["email"] = a["email"]?.DeepClone() } : null;
            return s;
        }
    }

    public bool Watermark()
    {
        lock (_gate) return !True(_state["valid"]);
    }

    /// <summary>Validates the saved key with the server; with no key answers the unlicensed state without a call.</summary>
    public async Task<JsonObject> Refresh()
    {
        var key = Key;
        if (key == null)
        {
            Keep(Unlicensed());
            return Status();
        }
        return await License("validate", key, refusalInState: true);
    }

    public Task<JsonObject> StartTrial() => License("trial", null, false);
    public Task<JsonObject> Activate(string key) => License("activate", key.Trim(), false);
    public Task<JsonObject> Deactivate() => License("deactivate", Key, false);

    private async Task<JsonObject> License(string action, string? key, bool refusalInState)
    {
        JsonObject s;
        try
        {
            var answer = await Call("POST", "/api/v1/license/" + action, Machine(key), false) as JsonObject ?? new JsonObject();
            s = (JsonObject)answer.DeepClone();
            var valid = True(s["valid"]);
            s["valid"] = valid;
            s["state"] ??= valid ? "active" : "unlicensed";
            // A valid answer that does not repeat the key confirms the one that was sent.
            if (valid && s["key"] == null) s["key"] = key;
        }
        catch (Refused ex) when (refusalInState)
        {
            s = (JsonObject)ex.Answer.DeepClone();
            s["valid"] = false;
            s["state"] ??= "invalid";
            s["error"] = ex.Message;
            s.Remove("key");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Net.Sockets.SocketException)
        {
            // Unreachable or failing server: the last answer stands, marked offline.
            Log.Info("license", $"{action} offline: {ex.Message}");
            lock (_gate)
            {
                _state["offline"] = true;
                _state["error"] = "offline";
            }
            return Status();
        }
        s.Remove("ok");
        s.Remove("offline");
        s["checked"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        Keep(s);
        Log.Info("license", $"{action}: {s["state"]}");
        return Status();
    }

    public async Task<JsonObject> Login(string email, string password)
    {
        var body = Machine(null);
        body.Remove("key");
        body["email"] = email;
        body["password"] = password;
        SignIn(await Call("POST", "/api/v1/account/login", body, false) as JsonObject, email);
        return Status();
    }

    /// <summary>Signs out here even when the server cannot be told.</summary>
    public async Task<JsonObject> Logout()
    {
        if (Token != null)
        {
            try { await Call("POST", "/api/v1/account/logout", new JsonObject(), true); }
            catch (Exception e) { Log.Info("account", "logout: " + e.Message); }
        }
        lock (_gate)
        {
            _state.Remove("account");
            Save();
        }
        return Status();
    }

    /// <summary>Starts a browser sign-in: answers the address and code the page opens.</summary>
    public async Task<JsonObject> BrowserLoginStart()
    {
        var a = await Call("POST", "/api/v1/account/device/start", Machine(null), false) as JsonObject ?? new JsonObject();
        _device = a["device"]?.GetValue<string>() ?? throw new InvalidOperationException("The server started no sign-in");
        return new JsonObject { ["url"] = a["url"]?.DeepClone(), ["code"] = a["code"]?.DeepClone() };
    }

    /// <summary>Asks whether the browser sign-in is done: {done:false} while it waits.</summary>
    public async Task<JsonObject> BrowserLoginPoll()
    {
        var device = _device ?? throw new InvalidOperationException("No browser sign-in is pending");
        JsonObject a;
        try { a = await Call("POST", "/api/v1/account/device/poll", new JsonObject { ["device"] = device }, false) as JsonObject ?? new JsonObject(); }
        catch (InvalidOperationException) { _device = null; throw; }   // refused or expired: it will not finish
        if (a["token"] == null) return new JsonObject { ["done"] = false };
        if (_device != device) throw new InvalidOperationException("Browser sign-in cancelled");
        _device = null;
        SignIn(a, null);
        return new JsonObject { ["done"] = true, ["license"] = Status() };
    }

    public void BrowserLoginCancel() => _device = null;

    /// <summary>Attaches a licence key to the signed-in account.</summary>
    public Task<JsonNode?> Claim(string key) =>
        Call("POST", "/api/v1/account/claim", new JsonObject { ["key"] = key, ["fingerprint"] = Fingerprint }, true);

    /// <summary>An authenticated call under Api, answering the server's JSON.</summary>
    public Task<JsonNode?> Cloud(string method, string path, JsonNode? body) =>
        Call(method.ToUpperInvariant(), "/" + path.TrimStart('/'), body, true);

    private void SignIn(JsonObject? a, string? email)
    {
        var token = a?["token"]?.GetValue<string>() ?? throw new InvalidOperationException("The server sent no sign-in");
        lock (_gate)
        {
            _state["account"] = new JsonObject { ["email"] = a["email"]?.DeepClone() ?? email, ["token"] = token };
            Save();
        }
        Log.Info("account", "signed in");
    }

    /// <summary>
    /// Sends one call under Api. A 5xx throws HttpRequestException (treated like no network); any
    /// other non-2xx, or ok:false, throws Refused with the server's error text.
    /// </summary>
    private async Task<JsonNode?> Call(string method, string path, JsonNode? body, bool auth)
    {
        var rq = new HttpRequestMessage(new HttpMethod(method), Api + path);
        if (auth) rq.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token ?? throw new InvalidOperationException("Not signed in to a ZendeNo account"));
        if (body != null && method is not ("GET" or "HEAD"))
            rq.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        using var r = await Http.SendAsync(rq);
        var txt = await r.Content.ReadAsStringAsync();
        JsonNode? j;
        try { j = JsonNode.Parse(txt); }
        catch { j = null; }
        var code = (int)r.StatusCode;
        if (code >= 500) throw new HttpRequestException($"http_{code}");
        var o = j as JsonObject;
        if (r.IsSuccessStatusCode && (o?["ok"] is not JsonValue ok || !ok.TryGetValue(out bool b) || b)) return j;
        throw new Refused(o?["error"]?.ToString() ?? $"http_{code}", o ?? new JsonObject());
    }

    private JsonObject Machine(string? key) => new()
    {
        ["key"] = key,
        ["fingerprint"] = Fingerprint,
        ["machine"] = Environment.MachineName,
        ["version"] = AppVersion,
    };

    /// <summary>Replaces the licence state, keeping the signed-in account, and saves it.</summary>
    private void Keep(JsonObject s)
    {
        lock (_gate)
        {
            if (_state["account"] is JsonObject a) s["account"] = a.DeepClone();
            _state = s;
            Save();
        }
    }

    private void Save()
    {
        try { Store.Set("license", _state.DeepClone()); }
        catch (Exception e) { Log.Error("license.save", e); }
    }

    private static JsonObject Unlicensed() => new()
    {
        ["valid"] = false, ["state"] = "unlicensed", ["plan"] = null, ["expires"] = null,
    };

    private static bool True(JsonNode? n) => n is JsonValue v && v.TryGetValue(out bool b) && b;

    private static string MakeFingerprint()
    {
        string id;
        try
        {
            // Windows' MachineGuid, or the machine-id that Linux keeps for the installation.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                using var k = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                    .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                id = k?.GetValue("MachineGuid") as string ?? "";
            }
            else id = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : "";
        }
        catch { id = ""; }
        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + id)))[..32].ToLowerInvariant();
    }

    /// <summary>The server's refusal: its error text, and its answer for Refresh's state.</summary>
    private sealed class Refused(string message, JsonObject answer) : InvalidOperationException(message)
    {
        public JsonObject Answer { get; } = answer;
    }
}
