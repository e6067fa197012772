/*
 * Reads a printer's spooler record (winspool GetPrinter, level 2: PRINTER_INFO_2) for the two
 * callers that need it: PrintService.Status turns its status bits and work-offline attribute into
 * {ok, text}, and DriverCut.DriverName takes its driver name. Where the spooler cannot be asked
 * (another platform, or an unknown printer), Status answers without "ok", so printing goes ahead,
 * and DriverName answers "".
 */
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace ZendeNo;

public static partial class DriverCut
{
    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "GetPrinterW")]
    private static extern bool GetPrinterRaw(IntPtr h, int level, IntPtr buf, int cb, out int need);

    /// <summary>Runs read over the printer's PRINTER_INFO_2; throws when the spooler does not give it.</summary>
    internal static T Info2<T>(string printer, Func<IntPtr, T> read)
    {
        if (!OpenPrinterRaw(printer, out var ph, IntPtr.Zero)) throw new InvalidOperationException("Printer not found: " + printer);
        IntPtr buf = IntPtr.Zero;
        try
        {
            // The first call only reports the size the record needs.
            GetPrinterRaw(ph, 2, IntPtr.Zero, 0, out var need);
            if (need <= 0) throw new InvalidOperationException("GetPrinter failed " + Marshal.GetLastWin32Error());
            buf = Marshal.AllocHGlobal(need);
            if (!GetPrinterRaw(ph, 2, buf, need, out _)) throw new InvalidOperationException("GetPrinter failed " + Marshal.GetLastWin32Error());
            return read(buf);
        }
        finally
        {
            if (buf != IntPtr.Zero) Marshal.FreeHGlobal(buf);
            ClosePrinterRaw(ph);
        }
    }

    /// <summary>The printer's driver name (PRINTER_INFO_2's fifth pointer), "" when it cannot be read.</summary>
    public static string DriverName(string printer)
    {
        try { return Info2(printer, b => Marshal.PtrToStringUni(Marshal.ReadIntPtr(b, 4 * IntPtr.Size)) ?? ""); }
        catch (Exception ex) { Log.Info("print.setup", $"{printer}: driver name not readable: {ex.Message}"); return ""; }
    }
}

public static partial class PrintService
{
    // PRINTER_STATUS_* bits that stop a print, with their words.
    private static readonly (uint Bit, string Text)[] Stops =
    {
        (0x1, "paused"), (0x2, "error"), (0x4, "being deleted"), (0x8, "paper jam"), (0x10, "paper out"),
        (0x40, "paper problem"), (0x80, "offline"), (0x800, "output bin full"), (0x1000, "not available"),
        (0x40000, "no toner or ink"), (0x100000, "needs attention"), (0x200000, "out of memory"), (0x400000, "door open"),
    };

    /// <summary>{ok, text} from the spooler: ok false when the printer cannot print now; no ok when the status cannot be read.</summary>
    public static JsonObject Status(string printer)
    {
        try
        {
            // PRINTER_INFO_2: 13 pointers, then Attributes, Priority, DefaultPriority, StartTime,
            // UntilTime and Status as 32-bit values.
            var (attributes, status) = DriverCut.Info2(printer, b =>
                ((uint)Marshal.ReadInt32(b, 13 * IntPtr.Size), (uint)Marshal.ReadInt32(b, 13 * IntPtr.Size + 20)));
            var stops = Stops.Where(s => (status & s.Bit) != 0).Select(s => s.Text).ToList();
            if ((attributes & 0x400) != 0) stops.Add("set to use offline");   // PRINTER_ATTRIBUTE_WORK_OFFLINE
            return stops.Count > 0
                ? new JsonObject { ["ok"] = false, ["text"] = string.Join(", ", stops) }
                : new JsonObject { ["ok"] = true, ["text"] = (status & 0x400) != 0 ? "printing" : "ready" };
        }
        catch (Exception ex) { return new JsonObject { ["text"] = "status not readable: " + ex.Message }; }
    }
}
