/*
 * Stand-in for the venue's mail server on loopback: SMTP that offers STARTTLS when it is given a
 * certificate, and plain SMTP without one. It takes EHLO/HELO, STARTTLS, AUTH PLAIN and LOGIN (any
 * password is accepted, the user is kept), MAIL, RCPT, DATA (with dot-unstuffing), RSET, NOOP and
 * QUIT, and keeps each message in Messages and as an .eml file in its folder.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Collections.Concurrent;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

namespace ZendeNo.Peers;

/// <summary>One message as it was handed over; Data is the raw message, Path its .eml file.</summary>
public sealed class Mail(string? user, string from, List<string> to, string data, string path)
{
    /// <summary>The AUTH user, null when the client did not log in.</summary>
    public string? User { get; } = user;
    public string From { get; } = from;
    public List<string> To { get; } = to;
    public string Data { get; } = data;
    public string Path { get; } = path;
}

public sealed class SmtpReceiver : IDisposable
{
    static readonly Encoding Raw = Encoding.GetEncoding("ISO-8859-1"); // byte for byte
    readonly TcpListener _tcp;
    readonly ConcurrentQueue<Mail> _got = new();
    readonly X509Certificate2? _cert;
    int _n;

    public string Folder { get; }
    public int Port => ((IPEndPoint)_tcp.LocalEndpoint).Port;
    /// <summary>Every message so far, oldest first.</summary>
    public List<Mail> Messages => _got.ToList();

    /// <summary>Port 0 picks a free loopback port; with a certificate, STARTTLS is offered.</summary>
    public SmtpReceiver(int port, string folder, X509Certificate2? cert = null)
    {
        _cert = cert;
        Folder = Directory.CreateDirectory(folder).FullName;
        _tcp = new TcpListener(IPAddress.Loopback, port);
    }

    public SmtpReceiver Start()
    {
        _tcp.Start();
        new Thread(() =>
        {
            while (true)
            {
                TcpClient c;
                try { c = _tcp.AcceptTcpClient(); } catch { return; }
                new Thread(() => Session(c)) { IsBackground = true }.Start();
            }
        }) { IsBackground = true }.Start();
        return this;
    }

    /// <summary>Waits until at least n messages came; false after ms milliseconds.</summary>
    public bool WaitFor(int n, int ms = 10000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(ms);
        while (_got.Count < n) { if (DateTime.UtcNow > end) return false; Thread.Sleep(20); }
        return true;
    }

    public void Dispose() => _tcp.Stop();

    void Session(TcpClient c)
    {
        using var _ = c;
        Stream s = c.GetStream();
        var r = new StreamReader(s, Raw);
        var w = new StreamWriter(s, Raw) { NewLine = "\r\n", AutoFlush = true };
        string? user = null, from = null;
        var to = new List<string>();
        try
        {
            w.WriteLine("220 127.0.0.1 ZendeNo test SMTP");
            for (string? line; (line = r.ReadLine()) != null;)
            {
                var verb = line.Split(' ')[0].ToUpperInvariant();
                var arg = line.Length > verb.Length ? line.Substring(verb.Length + 1).Trim() : "";
                switch (verb)
                {
                    case "EHLO": w.Write("250-127.0.0.1\r\n250-8BITMIME\r\n" + (_cert != null && s is not SslStream ? "250-STARTTLS\r\n" : "") + "250 AUTH PLAIN LOGIN\r\n"); break;
                    case "STARTTLS" when _cert != null && s is not SslStream:
                        w.WriteLine("220 2.0.0 Ready to start TLS");
                        var tls = new SslStream(s);
                        tls.AuthenticateAsServer(_cert);
                        s = tls; r = new StreamReader(s, Raw); w = new StreamWriter(s, Raw) { NewLine = "\r\n", AutoFlush = true };
                        user = from = null; to.Clear();
                        break;
                    case "HELO": w.WriteLine("250 127.0.0.1"); break;
                    case "AUTH":
                        var a = arg.Split(' ');
                        if (a[0].ToUpperInvariant() == "PLAIN")
                        {
                            var b64 = a.Length > 1 ? a[1] : Ask(r, w, "");
                            var parts = Encoding.UTF8.GetString(Convert.FromBase64String(b64)).Split('\0');
                            user = parts.Length > 1 ? parts[1] : parts[0];
                        }
                        else if (a[0].ToUpperInvariant() == "LOGIN")
                        {
                            user = Encoding.UTF8.GetString(Convert.FromBase64String(a.Length > 1 ? a[1] : Ask(r, w, "VXNlcm5hbWU6")));
                            Ask(r, w, "UGFzc3dvcmQ6");
                        }
                        else { w.WriteLine("504 5.5.4 Unrecognized authentication type"); break; }
                        w.WriteLine("235 2.7.0 Authentication successful");
                        break;
                    case "MAIL": from = Address(arg); to.Clear(); w.WriteLine("250 2.1.0 OK"); break;
                    case "RCPT":
                        if (from == null) { w.WriteLine("503 5.5.1 MAIL first"); break; }
                        to.Add(Address(arg)); w.WriteLine("250 2.1.5 OK");
                        break;
                    case "DATA":
                        if (from == null || to.Count == 0) { w.WriteLine("503 5.5.1 MAIL and RCPT first"); break; }
                        w.WriteLine("354 End data with <CR><LF>.<CR><LF>");
                        var data = new StringBuilder();
                        for (string? d; (d = r.ReadLine()) != null && d != ".";)
                            data.Append(d.StartsWith(".") ? d.Substring(1) : d).Append("\r\n");
                        var path = System.IO.Path.Combine(Folder, Interlocked.Increment(ref _n).ToString("0000") + ".eml");
                        File.WriteAllBytes(path, Raw.GetBytes(data.ToString()));
                        _got.Enqueue(new Mail(user, from, to.ToList(), data.ToString(), path));
                        from = null; to.Clear();
                        w.WriteLine("250 2.0.0 OK queued");
                        break;
                    case "RSET": from = null; to.Clear(); w.WriteLine("250 2.0.0 OK"); break;
                    case "NOOP": w.WriteLine("250 2.0.0 OK"); break;
                    case "QUIT": w.WriteLine("221 2.0.0 Bye"); return;
                    default: w.WriteLine("502 5.5.2 Command not recognized"); break;
                }
            }
        }
        catch (Exception e) when (e is IOException or FormatException or System.Security.Authentication.AuthenticationException) { }
        finally { s.Dispose(); }
    }

    static string Ask(StreamReader r, StreamWriter w, string prompt)
    {
        w.WriteLine("334 " + prompt);
        return r.ReadLine() ?? "";
    }

    /// <summary>
    /// An argument without angle brackets gives an empty address here, and MAIL and RCPT still
    /// answer 250 with it, where a real SMTP server rejects the syntax with an error.
    /// </summary>
    static string Address(string arg) => Regex.Match(arg, "<([^>]*)>").Groups[1].Value;
}
