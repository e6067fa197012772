/*
 * Starts the kiosk at most once per machine. It takes a named mutex and waits briefly for an
 * earlier instance to let go of it. It then sends unhandled UI and domain exceptions to the log
 * before running the main form.
 */
using System.Threading;

namespace ZendeNo;

static class Program
{
    [STAThread]
    static void Main()
    {
        // Only one instance per machine: a second one would compete with the
        // first for the camera, the events folder and the printer. The second
        // instance exits while the first keeps its Mutex.
        using Mutex single = new(true, "ZendeNo.SingleInstance", out bool ours);

        // The mutex is never released explicitly, so an instance that has just
        // ended leaves it abandoned. Waiting up to 12 s, then taking it over,
        // is what keeps the kiosk running if the old one was killed.
        if (!ours)
        {
            try { ours = single.WaitOne(TimeSpan.FromSeconds(12)); }
            catch (AbandonedMutexException) { ours = true; }
        }
        if (!ours)
        {
            System.Windows.Forms.MessageBox.Show("ZendeNo is already running.", "ZendeNo",
                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            return;
        }

        // CatchException makes Windows Forms raise ThreadException for errors on the UI thread
        // instead of ending the process, so the handler below logs them and the kiosk keeps
        // running.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => Log.Error("ui", e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Log.Error("domain", e.ExceptionObject as Exception);

        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm());
    }
}
