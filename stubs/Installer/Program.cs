/*
 * Stand-in for the ZendeNo installer (a host program that cannot run here). It only records that
 * it ran: one line "<time>\t<its own file name>\t<arguments>" appended to the file named by
 * ZENDENO_INSTALLER_LOG, else installer-ran.txt beside itself, and exits 0.
 */
namespace ZendeNo.Installer;

static class Program
{
    static int Main(string[] args)
    {
        var exe = typeof(Program).Assembly.Location;
        var log = Environment.GetEnvironmentVariable("ZENDENO_INSTALLER_LOG");
        if (string.IsNullOrEmpty(log)) log = Path.Combine(Path.GetDirectoryName(exe)!, "installer-ran.txt");
        File.AppendAllText(log, $"{DateTime.Now:s}\t{Path.GetFileName(exe)}\t{string.Join(" ", args)}\n");
        return 0;
    }
}
