/*
 * Base of the HTTP stand-ins: one HttpListener on 127.0.0.1 (never another address), a thread per
 * request, and a record of every request (method, path, headers, body) that a test can read.
 * Port 0 picks a free loopback port. Handle writes the answer; Reply sends a status and a body.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ZendeNo.Peers;

public static class Loopback
{
    /// <summary>A loopback port free at the moment of asking.</summary>
    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }
}

/// <summary>One request as the stand-in got it.</summary>
public sealed class Recorded(string method, string path, Dictionary<string, string> headers, string body)
{
    public string Method { get; } = method;
    public string Path { get; } = path;
    /// <summary>Header names ignore case.</summary>
    public Dictionary<string, string> Headers { get; } = headers;
    public string Body { get; } = body;
}

public abstract class HttpPeer<TSelf> : IDisposable where TSelf : HttpPeer<TSelf>
{
    readonly HttpListener _http = new();
    readonly ConcurrentQueue<Recorded> _got = new();

    public int Port { get; }
    /// <summary>Base address, e.g. http://127.0.0.1:8787 (no trailing slash).</summary>
    public string Url => "http://127.0.0.1:" + Port;
    /// <summary>Every request so far, oldest first.</summary>
    public List<Recorded> Requests => _got.ToList();

    protected HttpPeer(int port)
    {
        Port = port > 0 ? port : Loopback.FreePort();
        _http.Prefixes.Add(Url + "/");
    }

    public TSelf Start()
    {
        _http.Start();
        new Thread(Loop) { IsBackground = true }.Start();
        return (TSelf)this;
    }

    /// <summary>Waits until at least n requests came; false after ms milliseconds.</summary>
    public bool WaitFor(int n, int ms = 10000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(ms);
        while (_got.Count < n) { if (DateTime.UtcNow > end) return false; Thread.Sleep(20); }
        return true;
    }

    public void Dispose() { try { _http.Close(); } catch (ObjectDisposedException) { } }

    void Loop()
    {
        while (_http.IsListening)
        {
            HttpListenerContext cx;
            try { cx = _http.GetContext(); } catch { return; }
            ThreadPool.QueueUserWorkItem(_ => Serve(cx));
        }
    }

    void Serve(HttpListenerContext cx)
    {
        try
        {
            var q = cx.Request;
            string body;
            using (var r = new StreamReader(q.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
            var headers = q.Headers.AllKeys.ToDictionary(k => k, k => q.Headers[k]!, StringComparer.OrdinalIgnoreCase);
            var rec = new Recorded(q.HttpMethod, q.Url!.AbsolutePath, headers, body);
            Keep(rec);
            _got.Enqueue(rec);
            Handle(rec, cx.Response);
        }
        catch (Exception e) { Console.Error.WriteLine(GetType().Name + ": " + e.Message); }
        finally { try { cx.Response.Close(); } catch { } }
    }

    /// <summary>Called before the request joins Requests, e.g. to save it to a file.</summary>
    protected virtual void Keep(Recorded r) { }

    protected abstract void Handle(Recorded r, HttpListenerResponse res);

    protected static void Reply(HttpListenerResponse res, int status, string json)
    {
        var b = Encoding.UTF8.GetBytes(json);
        res.StatusCode = status;
        res.ContentType = "application/json";
        res.ContentLength64 = b.Length;
        res.OutputStream.Write(b, 0, b.Length);
    }
}
