/*
 * Starts the loopback stand-ins together until the process is killed:
 *   mono Peers.exe [updatesFolder] [outFolder] [cloudPort] [webhookPort] [smtpPort] [smtpPfx]
 * Defaults: ./updates, ./peers-out, 8787, 8788, 2525, none. The cloud and update server share one
 * port (point ZENDENO_API and ZENDENO_UPDATES at it); webhooks land in outFolder/webhook, mail in
 * outFolder/mail; with a .pfx (no password) the mail server offers STARTTLS with its certificate.
 */
using System.Security.Cryptography.X509Certificates;

namespace ZendeNo.Peers;

static class Program
{
    static void Main(string[] args)
    {
        string Arg(int i, string def) => args.Length > i ? args[i] : def;
        var updates = Path.GetFullPath(Arg(0, "updates"));
        var outDir = Path.GetFullPath(Arg(1, "peers-out"));
        var cloud = new CloudStandIn(int.Parse(Arg(2, "8787")), updates).Start();
        var hook = new WebhookReceiver(int.Parse(Arg(3, "8788")), Path.Combine(outDir, "webhook")).Start();
        var pfx = Arg(5, "");
        var smtp = new SmtpReceiver(int.Parse(Arg(4, "2525")), Path.Combine(outDir, "mail"), pfx.Length > 0 ? new X509Certificate2(pfx, "") : null).Start();
        Console.WriteLine($"cloud + updates: {cloud.Url} (releases from {updates})");
        Console.WriteLine($"webhook: {hook.Url} (requests to {hook.Folder})");
        Console.WriteLine($"smtp: 127.0.0.1:{smtp.Port}{(pfx.Length > 0 ? " with STARTTLS" : "")} (mail to {smtp.Folder})");
        Thread.Sleep(Timeout.Infinite);
    }
}
