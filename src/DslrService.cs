/*
 * Keeps one Canon EOS session for the booth: the live-view frames the page pulls, the shutter, the
 * focus and the exposure. Open builds the transport (WPD unless another is handed in), starts the
 * body and runs a live-view loop on the thread pool that keeps the newest JPEG, its epoch and the
 * time it came, and asks the body to stay awake now and then. Every camera operation, the loop's
 * frames included, runs on a worker and takes _op first, so only one reaches the camera at a time;
 * a capture therefore pauses the loop while live view is off for the shot. Close detaches the
 * session at once and disposes it on a worker after whatever operation is running. WPD is Windows
 * COM, so off Windows nothing here reaches Wpd; there a camera stand-in compiled in from stubs/ may
 * list itself and answer its id.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace ZendeNo;

/// <summary>The DSLR behind dslr.* and the live frames at https://dslr.zendeno/.</summary>
public sealed partial class DslrService : IDisposable
{
    /// <summary>COM activation aborts a Mono process outright, so Wpd is only called on Windows.</summary>
    internal static bool Windows => Environment.OSVersion.Platform == PlatformID.Win32NT;

    readonly Func<string, string, IPtpTransport> _open;
    /// <summary>One camera operation at a time; async waiters are served in turn.</summary>
    readonly SemaphoreSlim _op = new(1, 1);
    readonly object _gate = new();
    readonly Stopwatch _clock = Stopwatch.StartNew();
    CanonEos? _cam;
    CancellationTokenSource? _stop;
    Task _closing = Task.CompletedTask;
    string? _name;
    string? _error;
    bool _live;
    byte[]? _frame;
    long _epoch;
    long _frameAt;

    /// <summary>Raised on a worker when the shutter has gone, once per capture.</summary>
    public event Action? Released;

    /// <summary>Filled in off Windows by the camera stand-in (stubs/); a Windows build has neither.</summary>
    static partial void ListStandIn(JsonArray cameras);
    static partial void OpenStandIn(string id, ref IPtpTransport? camera);

    public DslrService(Func<string, string, IPtpTransport>? open = null)
    {
        _open = open ?? ((id, name) =>
        {
            if (Windows) return new Wpd.Transport(id, name);
            IPtpTransport? camera = null;
            OpenStandIn(id, ref camera);
            return camera ?? throw new PlatformNotSupportedException("WPD cameras are Windows-only");
        });
    }

    /// <summary>The Canon bodies among the portable devices, as {id, name}; off Windows only a stand-in, if any.</summary>
    public static JsonArray ListCameras()
    {
        var a = new JsonArray();
        if (!Windows) { ListStandIn(a); return a; }
        try
        {
            foreach (var d in Wpd.List())
                if ((d.Manufacturer + " " + d.Name).IndexOf("canon", StringComparison.OrdinalIgnoreCase) >= 0)
                    a.Add(new JsonObject { ["id"] = d.Id, ["name"] = d.Name });
        }
        catch (Exception e) { Log.Error("dslr.list", e); }
        return a;
    }

    public async Task<bool> Open(string? id, string? name)
    {
        Close();
        await _op.WaitAsync().ConfigureAwait(false);
        try
        {
            return await Task.Run(() =>
            {
                CanonEos? cam = null;
                try
                {
                    cam = new CanonEos(_open(id ?? "", string.IsNullOrEmpty(name) ? "Canon EOS" : name!));
                    cam.Start();
                    cam.StartLiveView();
                }
                catch (Exception e)
                {
                    Log.Error("dslr.open", e);
                    try { cam?.Dispose(); } catch { }
                    lock (_gate) _error = e.Message;
                    return false;
                }
                var stop = new CancellationTokenSource();
                lock (_gate) { _cam = cam; _stop = stop; _name = cam.Name; _error = null; _live = true; _frame = null; _epoch = 0; }
                Log.Info("dslr", "opened " + cam.Name);
                _ = Task.Run(() => Loop(cam, stop.Token));
                return true;
            }).ConfigureAwait(false);
        }
        finally { _op.Release(); }
    }

    /// <summary>Newest frame after newest frame; a null frame (busy body) is skipped.</summary>
    async Task Loop(CanonEos cam, CancellationToken stop)
    {
        long keptOn = _clock.ElapsedMilliseconds;
        string? failed = null;
        while (!stop.IsCancellationRequested)
        {
            await _op.WaitAsync();
            try
            {
                if (stop.IsCancellationRequested) break;
                if (_live)
                {
                    var f = cam.LiveViewFrame();
                    if (f != null) lock (_gate) { _frame = f; _epoch++; _frameAt = _clock.ElapsedMilliseconds; }
                }
                if (_clock.ElapsedMilliseconds - keptOn > 30_000) { cam.KeepOn(); keptOn = _clock.ElapsedMilliseconds; }
                failed = null;
            }
            catch (Exception e)
            {
                // Logged once per new message, so a camera that keeps failing does not fill the log.
                if (e.Message != failed) Log.Error("dslr.liveview", e);
                failed = e.Message;
                lock (_gate) _error = e.Message;
            }
            finally { _op.Release(); }
            await Task.Delay(failed == null ? 30 : 500);
        }
    }

    /// <summary>The newest live-view JPEG and its epoch; null before the first.</summary>
    public (byte[]? frame, long epoch) Frame()
    {
        lock (_gate) return (_frame, _epoch);
    }

    public long FrameAgeMs()
    {
        lock (_gate) return _clock.ElapsedMilliseconds - _frameAt;
    }

    public JsonObject Status()
    {
        lock (_gate) return new JsonObject
        {
            ["open"] = _cam != null,
            ["name"] = _name,
            ["liveView"] = _cam != null && _live,
            ["epoch"] = _epoch,
            ["error"] = _cam?.LastError ?? _error,
        };
    }

    /// <summary>One photo: live view off for the shot and on again after; throws with the camera's message.</summary>
    public Task<byte[]> Capture() => Run(cam =>
    {
        lock (_gate) _live = false;
        try
        {
            cam.StopLiveView();
            return cam.Capture(TimeSpan.FromSeconds(10), () => Released?.Invoke())
                   ?? throw new InvalidOperationException("The camera sent no picture");
        }
        catch (Exception e)
        {
            Log.Error("dslr.capture", e);
            lock (_gate) _error = e.Message;
            throw;
        }
        finally
        {
            try { cam.StartLiveView(); lock (_gate) _live = true; }
            catch (Exception e) { Log.Error("dslr.liveview", e); }
        }
    });

    public Task<bool> Autofocus() => Run(cam => cam.Autofocus());

    /// <summary>Answers {ok, refused}: the names of the settings the camera refused.</summary>
    public Task<JsonNode> SetExposure(bool manual, int iso, int ap, int sh, int wb) => Run(cam =>
    {
        var bad = cam.SetExposure(manual, iso, ap, sh, wb);
        return (JsonNode)new JsonObject { ["ok"] = bad.Count == 0, ["refused"] = new JsonArray(bad.Select(b => (JsonNode?)b).ToArray()) };
    });

    /// <summary>A camera operation on a worker, after the one running now.</summary>
    async Task<T> Run<T>(Func<CanonEos, T> work)
    {
        // Not back on the UI thread in between: Dispose may be holding it while it waits for _op.
        await _op.WaitAsync().ConfigureAwait(false);
        try
        {
            CanonEos cam;
            lock (_gate) cam = _cam ?? throw new InvalidOperationException("No camera open" + (_error == null ? "" : ": " + _error));
            return await Task.Run(() => work(cam)).ConfigureAwait(false);
        }
        finally { _op.Release(); }
    }

    /// <summary>Stops the loop and disposes the session on a worker once the running operation ends.</summary>
    public void Close()
    {
        CanonEos? cam;
        lock (_gate)
        {
            cam = _cam;
            _stop?.Cancel();
            _cam = null; _stop = null; _live = false; _frame = null;
        }
        if (cam == null) return;
        // Queued now, so an Open right after waits for these closing steps.
        _closing = _op.WaitAsync().ContinueWith(_ =>
        {
            try { cam.Dispose(); Log.Info("dslr", "closed " + cam.Name); }
            catch (Exception e) { Log.Error("dslr.close", e); }
            finally { _op.Release(); }
        }, TaskScheduler.Default);
    }

    /// <summary>Close, waiting a little so the body leaves remote mode before the program ends.</summary>
    public void Dispose()
    {
        Close();
        _closing.Wait(TimeSpan.FromSeconds(5));
    }
}
