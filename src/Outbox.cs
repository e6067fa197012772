/*
 * Keeps a saved list of delivery jobs and works through them one run at a time: gallery share with
 * optional email, a signed webhook, or a WebDAV file backup. Add stores a job under the "outbox"
 * key and starts Process, which takes every queued or retry job and marks it done, retry or
 * failed, saving and notifying after each one. A PermanentException fails a job at once, any other
 * error counts a try, and a network error ends the run so later jobs wait. _gate guards the shared
 * job array, and _run keeps two runs from overlapping.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace ZendeNo;

/// <summary>
/// Outbox of reliable deliveries (share, webhook, backup): persisted queue, retry and
/// offline resume. It is the bridge between the event and the venue's systems, guaranteed to arrive later too.
/// </summary>
public sealed class Outbox {
  /// <summary>
  /// One client for every request; a send slower than 90 seconds throws TaskCanceledException,
  /// which Process records as "offline".
  /// </summary>
  static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(90) };
  readonly LicenseService _lic;
  readonly Action<JsonObject> _notify;
  /// <summary>
  /// Live job list, read and replaced only under _gate; each entry holds id, state, created, tries,
  /// type and fields for its type.
  /// </summary>
  JsonArray _jobs;
  /// <summary>
  /// Process waits on this with a zero timeout, so a call made during a run returns at once instead
  /// of queueing behind it.
  /// </summary>
  readonly SemaphoreSlim _run = new(1, 1);
  readonly object _gate = new();

  public Outbox(LicenseService lic, Action<JsonObject> notify) {
    _lic = lic;
    _notify = notify;
    // Reloads saved jobs so queued deliveries resume after a restart; a missing or non-array value
    // starts an empty queue.
    _jobs = Store.Get("outbox") as JsonArray ?? new JsonArray();
    _ = Task.Run(async () => {
      await Task.Delay(TimeSpan.FromSeconds(45)); // boot: let capture and network settle first
      await Process();
    });
  }

  /// <summary>
  /// Returns a deep copy, so callers never hold nodes that Process is still changing.
  /// </summary>
  public JsonArray List() {
    lock (_gate) {
      return (JsonArray)_jobs.DeepClone();
    }
  }

  public int Pending() {
    lock (_gate) {
      // Counts only jobs still to be sent; done and failed jobs are left out.
      return _jobs.Count(j => j?["state"]?.GetValue<string>() is "queued" or "retry");
    }
  }

  /// <summary>Enqueues a delivery. Waits briefly for the first attempt: if the internet is there, within seconds.</summary>
  public async Task<JsonObject> Add(JsonObject job, bool waitFirstTry) {
    // Overwrites any id, state or tries the caller set; the id is the first 12 of the 32 hex
    // digits of a GUID in "N" format.
    job["id"] = Guid.NewGuid().ToString("N")[..12];
    job["state"] = "queued";
    job["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    job["tries"] = 0;
    lock (_gate) {
      _jobs.Add(job);
      // Trim runs before Save, so the stored list never holds more than 200 finished jobs.
      Trim();
      Save();
    }
    // The run lists its jobs when it starts, so a job added while another run is going waits for
    // the next Process call.
    var run = Process();
    // Waits for the run or 25 seconds, whichever ends first; the copy returned then shows done,
    // retry, failed or still queued.
    if (waitFirstTry) await Task.WhenAny(run, Task.Delay(TimeSpan.FromSeconds(25)));
    lock (_gate) {
      return (JsonObject)job.DeepClone();
    }
  }

  public void RetryAll() {
    lock (_gate) {
      // Failed jobs, including permanent failures, get tries reset to 0, so each has the full 200
      // attempts again.
      foreach (var j in _jobs.OfType<JsonObject>().Where(j => j["state"]?.GetValue<string>() == "failed")) {
        j["state"] = "retry";
        j["tries"] = 0;
      }

      Save();
    }
    _ = Process();
  }

  void Trim() {
    var done = _jobs.Where(j => j?["state"]?.GetValue<string>() is "done" or "failed").ToList();
    // Finished jobs are kept in list order; all but the last 200 are removed, e.g. 250 finished
    // drops the first 50, and queued or retry jobs are never trimmed.
    foreach (var j in done.Take(Math.Max(0, done.Count - 200))) _jobs.Remove(j);
  }

  void Save() {
    try {
      // A copy is stored so the saved value shares no nodes with the live list; a failed save is
      // only logged and the in-memory queue carries on.
      Store.Set("outbox", _jobs.DeepClone());
    } catch (Exception ex) {
      Log.Error("outbox.save", ex);
    }
  }

  public async Task Process() {
    if (!await _run.WaitAsync(0)) return; // one run at a time
    try {
      List<JsonObject> todo;
      // The snapshot holds the same JsonObject instances, so the state written below changes the
      // live list too.
      lock (_gate) { todo = _jobs.OfType<JsonObject>().Where(j => j["state"]?.GetValue<string>() is "queued" or "retry").ToList(); }
      foreach (var job in todo) {
        var type = job["type"]?.GetValue<string>() ?? "";
        try {
          switch (type) {
            case "share": await DoShare(job); break;
            case "webhook": await DoWebhook(job); break;
            case "webdav": await DoWebdav(job); break;
            // A job with a missing or unknown type is failed permanently, never retried.
            default: throw new PermanentException("unknown job " + type);
          }
          lock (_gate) { job["state"] = "done"; job["error"] = null; }
        } catch (PermanentException ex) {
          lock (_gate) { job["state"] = "failed"; job["error"] = ex.Message; }
          Log.Info("outbox", $"{type} failed: {ex.Message}");
        } catch (Exception ex) {
          lock (_gate) {
            var tries = (job["tries"]?.GetValue<int>() ?? 0) + 1;
            job["tries"] = tries;
            // Each non-permanent error adds one try; a job failing with 199 tries reaches 200 and
            // becomes failed.
            job["state"] = tries >= 200 ? "failed" : "retry"; // keeps trying for a long while
            // Network-level errors are recorded as "offline"; any other message, such as
            // "no_license", is kept as is and still counts a try.
            job["error"] = ex is HttpRequestException or TaskCanceledException or System.Net.Sockets.SocketException ? "offline" : ex.Message;
          }
        }
        // Saves after every job, so a crash mid-run loses at most the current job's result.
        JsonNode copy;
        lock (_gate) { Save(); copy = job.DeepClone(); }
        _notify(new JsonObject { ["event"] = "outbox", ["job"] = copy, ["pending"] = Pending() });
        // Stops at the first offline job; the jobs after it keep their state until the next
        // Process call from Add, RetryAll or start-up.
        if (job["error"]?.GetValue<string>() == "offline") break; // no network: try again on the next cycle
      }
    } finally {
      _run.Release();
    }
  }

  /// <summary>Local paths of media the gallery deleted and that still sit in the send queue.</summary>
  public List<string> PathsFor(HashSet<string> ids) {
    lock (_gate) {
      // A job matches on either its gallery mediaId or its mid; jobs in any state count, and
      // entries with no path are dropped.
      return _jobs.OfType<JsonObject>()
        .Where(j => { var mediaId = j["mediaId"]?.GetValue<string>(); var mid = j["mid"]?.GetValue<string>(); return (mediaId != null && ids.Contains(mediaId)) || (mid != null && ids.Contains(mid)); })
        .Select(j => j["path"]?.GetValue<string>() ?? "")
        .Where(p => p.Length > 0).ToList();
    }
  }

  /// <summary>
  /// The planner deleted a print: there is nothing left there to retry, and an endlessly failing share is
  /// exactly what the red dot is for. The job is dropped and the delivery ids come back, so the dot is told.
  /// </summary>
  public List<string> Forget(string path) {
    var ids = new List<string>();
    lock (_gate) {
      // The path match ignores case, and ToList is needed because jobs are removed from _jobs
      // while looping.
      var gone = _jobs.OfType<JsonObject>().Where(j => string.Equals(j["path"]?.GetValue<string>(), path, StringComparison.OrdinalIgnoreCase)).ToList();
      foreach (var j in gone) {
        var mediaId = j["mediaId"]?.GetValue<string>();
        var mid = j["mid"]?.GetValue<string>();
        if (!string.IsNullOrEmpty(mediaId)) ids.Add(mediaId);
        if (!string.IsNullOrEmpty(mid)) ids.Add(mid);
        _jobs.Remove(j);
      }
      // Saves only when something was removed; the returned list is empty when no job had that
      // path.
      if (gone.Count > 0) Save();
    }
    return ids;
  }

  /// <summary>Removes media from the public gallery (one id, or all when ids is null) and reports how many were taken down.</summary>
  public async Task<int> DeleteOnline(string code, List<string>? ids) {
    // Returns -1 both when not activated and on any error, even if earlier deletes succeeded; an
    // empty ids list sends nothing and returns 0.
    if (_lic.Key == null) return -1; // not activated: nothing to remove online
    List<string> urls = ids == null
      ? new List<string> { $"{LicenseService.Api}/api/v1/gallery/{code}/clear" }
      : ids.Select(id => $"{LicenseService.Api}/api/v1/gallery/{code}/media/{Uri.EscapeDataString(id)}/delete").ToList();
    var n = 0;
    try {
      foreach (var url in urls) {
        var rq = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent("{}", Encoding.UTF8, "application/json") };
        rq.Headers.Add("x-mb-key", _lic.Key);
        rq.Headers.Add("x-mb-fp", _lic.Fingerprint);
        var r = await Post(rq);
        // Sums the server's "deleted" counts, e.g. two ids answering 1 and 0 give 1.
        n += r["deleted"]?.GetValue<int>() ?? 0;
      }
      return n;
    } catch (Exception ex) {
      Log.Error("media.delete.online", ex);
      return -1;
    }
  }

  async Task<JsonObject> Post(HttpRequestMessage req) {
    using var r = await Http.SendAsync(req);
    var txt = await r.Content.ReadAsStringAsync();
    JsonObject b;
    try {
      // An empty, non-JSON or non-object body becomes an empty object, so the status code alone
      // decides.
      b = JsonNode.Parse(txt)?.AsObject() ?? new JsonObject();
    } catch {
      b = new JsonObject();
    }
    // Success needs a 2xx status and an "ok" that is not false; a missing "ok" counts as true.
    if (r.IsSuccessStatusCode && (b["ok"]?.GetValue<bool>() ?? true)) return b;
    var err = b["error"]?.GetValue<string>() ?? $"http_{(int)r.StatusCode}";
    var code = (int)r.StatusCode;
    // Any 4xx except 409 and 429 is permanent; those two, 5xx and other statuses retry, with the
    // body's error or a text such as http_503.
    throw code is >= 400 and < 500 and not 429 and not 409
      ? new PermanentException(err) // the server is sure: a retry would never fix this
      : new Exception(err);
  }

  async Task DoShare(JsonObject job) {
    if (_lic.Key == null) throw new Exception("no_license");
    var path = job["path"]!.GetValue<string>();
    // The upload is skipped once mediaId is set, so a job that uploaded but failed to email
    // retries only the email.
    if (job["mediaId"] == null) { // first part: the photo enters the public gallery, holding its printing id so it is counted once
      if (!File.Exists(path)) throw new PermanentException("file_missing");
      var code = job["code"]!.GetValue<string>();
      var ext = Path.GetExtension(path).ToLowerInvariant();
      // Any extension other than .gif, .webm or .mp4 is sent as image/jpeg.
      var ctype = ext == ".gif" ? "image/gif" : ext == ".webm" ? "video/webm" : ext == ".mp4" ? "video/mp4" : "image/jpeg";
      var rq = new HttpRequestMessage(HttpMethod.Post, $"{LicenseService.Api}/api/v1/gallery/{code}/media") {
        Content = new ByteArrayContent(await File.ReadAllBytesAsync(path)),
      };
      rq.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(ctype);
      rq.Headers.Add("x-mb-key", _lic.Key);
      rq.Headers.Add("x-mb-fp", _lic.Fingerprint);
      // The event name is escaped so characters outside ASCII fit in a header value.
      rq.Headers.Add("x-mb-event", Uri.EscapeDataString(job["event"]?.GetValue<string>() ?? ""));
      var mid = job["mid"]?.GetValue<string>();
      if (mid is { Length: > 0 }) rq.Headers.Add("x-mb-mid", mid);
      var r = await Post(rq); // throws while offline => stays in the queue
      JsonNode copy;
      lock (_gate) {
        job["mediaId"] = r["id"]?.GetValue<string>();
        job["url"] = r["url"]?.GetValue<string>();
        job["gallery"] = r["gallery"]?.GetValue<string>();
        // Saves the upload result before emailing, so a crash or email error does not repeat the
        // upload.
        Save();
        copy = job.DeepClone();
      }
      _notify(new JsonObject { ["event"] = "outbox", ["job"] = copy, ["pending"] = Pending() });
    }
    // second part: email, only once per job
    var email = job["email"]?.GetValue<string>();
    // emailed is set only after a send returns; an error propagates to Process and the job retries
    // from this step.
    if (!string.IsNullOrEmpty(email) && job["emailed"]?.GetValue<bool>() != true) {
      // SMTP is used only when the email integration is on and an smtp host is set; otherwise the
      // gallery service sends the mail, with "it" as the default language.
      if (Integrations.On("email") && !string.IsNullOrWhiteSpace(Integrations.Str("email", "smtp")))
        await SmtpSend(job, email);
      else {
        var req = new JsonObject {
          ["key"] = _lic.Key,
          ["fingerprint"] = _lic.Fingerprint,
          ["to"] = email,
          ["consent"] = true,
          ["code"] = job["code"]?.GetValue<string>(),
          ["media"] = job["mediaId"]?.GetValue<string>(),
          ["lang"] = job["lang"]?.GetValue<string>() ?? "it",
        };
        await Post(new HttpRequestMessage(HttpMethod.Post, LicenseService.Api + "/api/v1/share/email") {
          Content = new StringContent(req.ToJsonString(), Encoding.UTF8, "application/json"),
        });
      }
      lock (_gate) job["emailed"] = true;
    }
  }

  // The photo straight out of the venue's own mail app, from the venue's own address.
  static async Task SmtpSend(JsonObject job, string to) {
    var (host, port) = HostPort(Integrations.Str("email", "smtp") ?? "", 587);
    var from = Integrations.Str("email", "sender") ?? "";
    var m = new MimeKit.MimeMessage();
    m.From.Add(MimeKit.MailboxAddress.Parse(from));
    m.To.Add(MimeKit.MailboxAddress.Parse(to));
    var ev = job["event"]?.GetValue<string>() ?? "ZendeNo";
    // Any lang other than "en" or "ro", or none, takes the last branch.
    m.Subject = job["lang"]?.GetValue<string>() switch { "en" => "Your photo · " + ev, "ro" => "Poza ta · " + ev, _ => "La tua foto · " + ev };
    var body = new MimeKit.BodyBuilder { TextBody = job["url"]?.GetValue<string>() + "\n\nMagic Booth" };
    var p = job["path"]!.GetValue<string>();
    // Only an existing file under 15,000,000 bytes is attached; otherwise the mail carries just
    // the URL, as for SmtpTest's empty path.
    if (File.Exists(p) && new FileInfo(p).Length < 15_000_000) body.Attachments.Add(p);
    m.Body = body.ToMessageBody();
    using var c = new MailKit.Net.Smtp.SmtpClient();
    // Port 465 uses TLS from the first byte; other ports must upgrade with STARTTLS, so a server
    // that does not offer it gets neither the password nor the mail.
    await c.ConnectAsync(host, port, port == 465 ? MailKit.Security.SecureSocketOptions.SslOnConnect : MailKit.Security.SecureSocketOptions.StartTls);
    var userName = Integrations.Str("email", "user");
    // With no user configured, the login is the sender address; login happens only when a password
    // is set.
    if (string.IsNullOrEmpty(userName)) userName = MimeKit.MailboxAddress.Parse(from).Address;
    var pw = Integrations.Str("email", "password");
    if (!string.IsNullOrEmpty(pw)) await c.AuthenticateAsync(userName, pw);
    await c.SendAsync(m);
    await c.DisconnectAsync(true);
  }

  /// <summary>
  /// Errors reach the caller directly, since this bypasses the queue.
  /// </summary>
  public static async Task SmtpTest(string to) => await SmtpSend(new JsonObject {
    ["event"] = "ZendeNo test", ["path"] = "", ["url"] = "Test message from ZendeNo", ["lang"] = "en",
  }, to);

  /// <summary>
  /// Splits at the last colon only when it is past the first character and a number follows, e.g.
  /// "smtp.host:465" gives port 465, "smtp.host" and ":25" keep the default.
  /// </summary>
  static (string host, int port) HostPort(string s, int def) {
    s = s.Trim();
    var i = s.LastIndexOf(':');
    return i > 0 && int.TryParse(s[(i + 1)..], out var p) ? (s[..i], p) : (s, def);
  }

  static async Task DoWebhook(JsonObject job) {
    var url = Integrations.Str("webhook", "url");
    if (string.IsNullOrWhiteSpace(url)) throw new PermanentException("no_url");
    var body = new JsonObject {
      ["event"] = job["name"]?.DeepClone(),
      ["at"] = job["created"]?.DeepClone(),
      ["data"] = job["data"]?.DeepClone(),
      ["device"] = Environment.MachineName,
    }.ToJsonString();
    var rq = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
    var secret = Integrations.Str("webhook", "secret");
    if (!string.IsNullOrEmpty(secret)) {
      // Lowercase hex HMAC-SHA256 of the exact body string sent, keyed by the secret, so the
      // receiver can recompute it.
      rq.Headers.Add("X-ZendeNo-Signature", "sha256=" + Convert.ToHexString(new HMACSHA256(Encoding.UTF8.GetBytes(secret)).ComputeHash(Encoding.UTF8.GetBytes(body))).ToLowerInvariant());
    }
    using var r = await Http.SendAsync(rq);
    var code = (int)r.StatusCode;
    // Unlike Post, 409 here is permanent too; only 429 among 4xx retries, and other non-2xx
    // statuses retry as http_NNN, not as offline, so the run goes on to the next job.
    if (code is >= 400 and < 500 and not 429) throw new PermanentException($"http_{code}");
    if (!r.IsSuccessStatusCode) throw new Exception($"http_{code}"); // 5xx: the venue's server, retry
  }

  static async Task DoWebdav(JsonObject job) {
    var baseUrl = (Integrations.Str("backup", "url") ?? "").TrimEnd('/');
    if (string.IsNullOrWhiteSpace(baseUrl)) throw new PermanentException("no_url");
    var user = Integrations.Str("backup", "user") ?? "";
    var pw = Integrations.Str("backup", "password") ?? "";
    var path = job["path"]!.GetValue<string>();
    if (!File.Exists(path)) throw new PermanentException("file_missing");
    // One folder per event name, passed through Paths.Safe and escaped, or "Event" when the job
    // has none.
    var folder = baseUrl + "/" + Uri.EscapeDataString(Paths.Safe(job["event"]?.GetValue<string>() ?? "Event"));
    var auth = new System.Net.Http.Headers.AuthenticationHeaderValue(
      "Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + pw)));
    var mkcol = new HttpRequestMessage(new HttpMethod("MKCOL"), folder);
    mkcol.Headers.Authorization = auth;
    // The MKCOL response is disposed unread; a failure surfaces only through the PUT.
    using (await Http.SendAsync(mkcol)) { } // may already exist: outcome irrelevant
    var put = new HttpRequestMessage(HttpMethod.Put, folder + "/" + Uri.EscapeDataString(Path.GetFileName(path))) {
      Content = new ByteArrayContent(await File.ReadAllBytesAsync(path)),
    };
    put.Headers.Authorization = auth;
    using var r = await Http.SendAsync(put);
    // 401, 403 and 404 fail permanently; anything else outside 2xx, such as 5xx, is retried as
    // http_NNN.
    if (r.StatusCode is HttpStatusCode.Unauthorized or >= HttpStatusCode.Forbidden and <= HttpStatusCode.NotFound)
      throw new PermanentException($"http_{(int)r.StatusCode}"); // auth and paths will not sort themselves out
    if (!r.IsSuccessStatusCode) throw new Exception($"http_{(int)r.StatusCode}");
  }

  /// <summary>
  /// Marks errors that retrying cannot fix; Process fails the job without counting a try.
  /// </summary>
  sealed class PermanentException(string m) : Exception(m);
}
