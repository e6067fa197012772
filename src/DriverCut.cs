/*
 * Finds, through the Windows Print Ticket API, a driver feature that looks like a 2-inch cut and
 * sets its on or off option in a print job's DEVMODE, but only after the driver has merged and
 * validated the change. Find reads the driver's capabilities once per printer and keeps the chosen
 * feature and option names in Cache under Gate. Probe, Apply, HasCut and VerifyCut all depend on
 * that cached choice. Apply turns the job DEVMODE into a ticket, merges in a one-feature delta,
 * converts the result back and loads it into the PrinterSettings and PageSettings. Captured and
 * Ready read the saved per-printer DEVMODE file, and UserDefault swaps the per-user printer
 * default and later restores it.
 */
using System.Drawing;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace ZendeNo;

/// <summary>Turns the printer driver's own "2inch cut" option on or off for a job, validated by
/// the driver: it edits the job's DEVMODE through the driver's print tickets.</summary>
public static partial class DriverCut
{
    /// <summary>
    /// Applied is true only once the merged DEVMODE has been loaded into the job. Devmode holds the
    /// converted bytes as soon as conversion succeeded, even if a later step failed. Applied false
    /// with an empty Feature and an empty Error means the driver has no usable cut.
    /// </summary>
    public sealed record Result(bool Applied, string Feature, string Option, byte[]? Devmode, string Error);
    /// <summary>
    /// Feature is the capabilities element chosen as the cut, or null when nothing usable was
    /// found. On and Off are option names, empty when not found. Root is the whole capabilities
    /// document, whose namespace declarations Apply copies into its delta.
    /// </summary>
    private record Caps(XElement Feature, string On, string Off, XElement Root);

    /// <summary>Scope and base type the Print Ticket calls below pass.</summary>
    private const int JobScope = 2;
    private const int UserDefaultDevmode = 0;
    /// <summary>
    /// DocumentProperties mode bits: OUT writes the result DEVMODE to the output buffer, IN_BUFFER
    /// merges the input DEVMODE first, and IN_PROMPT shows the driver dialog.
    /// </summary>
    private const int DM_OUT_BUFFER = 2;
    private const int DM_IN_PROMPT = 4;
    private const int DM_IN_BUFFER = 8;

    /// <summary>
    /// Every ticket and capabilities lookup uses this namespace, so elements in any other namespace
    /// are never matched.
    /// </summary>
    private static readonly XNamespace Psf = "http://schemas.microsoft.com/windows/2003/08/printing/printschemaframework";
    /// <summary>
    /// Keyed by printer name. A null value records a printer whose provider could not be opened or
    /// failed, and a Caps with a null Feature records a printer without a usable cut. Entries are
    /// only added, never removed, in this class.
    /// </summary>
    private static readonly Dictionary<string, Caps?> Cache = new();
    /// <summary>
    /// Guards both Cache and ReadyCache. Find runs its capability query outside the lock, so two
    /// threads may both query a printer and the later write is the one kept.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>
    /// Matches the option's name and display name against words for off. For example, "NoCut"
    /// matches through no\s*cut, case-insensitively. Find also uses this test to keep off options
    /// out of the on candidates.
    /// </summary>
    internal static bool IsOffOption(XElement o) => System.Text.RegularExpressions.Regex.IsMatch(Label(o), "disable|\\boff\\b|\\bno\\b|none|false|without|no\\s*cut|uncut", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    /// <summary>
    /// ok is true only for state "ready", and sig defaults to empty.
    /// </summary>
    internal static System.Text.Json.Nodes.JsonObject StateReply(string state, string sig = "") => new() { ["ok"] = state == "ready", ["state"] = state, ["sig"] = sig };

    #region Win32

    [DllImport("ole32.dll")]
    private static extern int CoInitializeEx(IntPtr reserved, int coinit);
    [DllImport("ole32.dll")]
    private static extern int CreateStreamOnHGlobal(IntPtr hGlobal, bool deleteOnRelease, out System.Runtime.InteropServices.ComTypes.IStream stream);

    [DllImport("prntvpt.dll", CharSet = CharSet.Unicode)]
    private static extern int PTOpenProvider(string printer, int version, out IntPtr provider);
    [DllImport("prntvpt.dll")]
    private static extern int PTCloseProvider(IntPtr provider);
    [DllImport("prntvpt.dll")]
    private static extern int PTReleaseMemory(IntPtr p);
    [DllImport("prntvpt.dll")]
    private static extern int PTGetPrintCapabilities(IntPtr provider, System.Runtime.InteropServices.ComTypes.IStream? ticket,
        System.Runtime.InteropServices.ComTypes.IStream caps, [MarshalAs(UnmanagedType.BStr)] out string err);
    [DllImport("prntvpt.dll")]
    private static extern int PTConvertDevModeToPrintTicket(IntPtr provider, uint cb, IntPtr devmode, int scope, System.Runtime.InteropServices.ComTypes.IStream ticket);
    [DllImport("prntvpt.dll")]
    private static extern int PTMergeAndValidatePrintTicket(IntPtr provider, System.Runtime.InteropServices.ComTypes.IStream baseTicket,
        System.Runtime.InteropServices.ComTypes.IStream delta, int scope, System.Runtime.InteropServices.ComTypes.IStream result,
        [MarshalAs(UnmanagedType.BStr)] out string err);
    [DllImport("prntvpt.dll")]
    private static extern int PTConvertPrintTicketToDevMode(IntPtr provider, System.Runtime.InteropServices.ComTypes.IStream ticket, int baseType,
        int scope, out uint cb, out IntPtr devmode, [MarshalAs(UnmanagedType.BStr)] out string err);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GlobalLock(IntPtr h);
    [DllImport("kernel32.dll")]
    private static extern bool GlobalUnlock(IntPtr h);
    [DllImport("kernel32.dll")]
    private static extern IntPtr GlobalAlloc(uint flags, nuint bytes);   // GMEM_MOVEABLE
    [DllImport("kernel32.dll")]
    private static extern IntPtr GlobalFree(IntPtr h);

    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "OpenPrinterW")]
    private static extern bool OpenPrinterRaw(string name, out IntPtr h, IntPtr defaults);
    [DllImport("winspool.drv", EntryPoint = "ClosePrinter")]
    private static extern bool ClosePrinterRaw(IntPtr h);
    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "DocumentPropertiesW")]
    private static extern int DocumentProperties(IntPtr hwnd, IntPtr hPrinter, string device, IntPtr outMode, IntPtr inMode, int mode);

    #endregion

    #region xml / stream helpers

    private static System.Runtime.InteropServices.ComTypes.IStream NewStream()
    {
        // A zero handle with deleteOnRelease true makes the stream allocate its own memory, which
        // is freed when the stream is released.
        Marshal.ThrowExceptionForHR(CreateStreamOnHGlobal(IntPtr.Zero, true, out var s));
        return s;
    }

    /// <summary>
    /// Seek origin 0 is the stream start. A stream must be rewound before it is read back after
    /// being written.
    /// </summary>
    private static void Rewind(System.Runtime.InteropServices.ComTypes.IStream s)
    { s.Seek(0, 0, IntPtr.Zero); }

    private static System.Runtime.InteropServices.ComTypes.IStream FromBytes(byte[] b)
    {
        var s = NewStream();
        // Rewinds after writing so the Print Ticket call reads the delta from its first byte.
        s.Write(b, b.Length, IntPtr.Zero); Rewind(s);
        return s;
    }

    private static byte[] ToBytes(System.Runtime.InteropServices.ComTypes.IStream s)
    {
        Rewind(s);
        using var ms = new MemoryStream();
        var buf = new byte[16 * 1024];
        // IStream.Read reports the count of bytes read through this 4-byte cell. The loop stops at
        // the first read that returns 0.
        var pRead = Marshal.AllocHGlobal(4);
        try
        {
            while (true) { s.Read(buf, buf.Length, pRead); var n = Marshal.ReadInt32(pRead); if (n <= 0) break; ms.Write(buf, 0, n); }
        }
        finally { Marshal.FreeHGlobal(pRead); }
        return ms.ToArray();
    }

    /// <summary>
    /// UTF8.GetString keeps a leading byte-order mark as U+FEFF. Trimming it lets parsing start at
    /// the XML declaration.
    /// </summary>
    private static XElement Xml(System.Runtime.InteropServices.ComTypes.IStream s)
        => XDocument.Parse(System.Text.Encoding.UTF8.GetString(ToBytes(s)).TrimStart('\uFEFF')).Root!;

    /// <summary>
    /// A negative HRESULT means failure. For example, hr = -2147024809 is formatted with X8 as
    /// 80070057, followed by the API's error text.
    /// </summary>
    private static void Check(int hr, string what, string? err = null)
    { if (hr < 0) throw new InvalidOperationException($"{what} 0x{hr:X8} {err}"); }

    /// <summary>Full DEVMODE size: dmSize at DEVMODEW+68 plus dmDriverExtra at +70.</summary>
    private static uint DevmodeSize(IntPtr p) => (uint)(Marshal.ReadInt16(p, 68) & 0xFFFF) + (uint)(Marshal.ReadInt16(p, 70) & 0xFFFF);

    #endregion

    #region parsing

    /// <summary>
    /// Property names are qualified, such as a prefix followed by ":DisplayName", so EndsWith
    /// matches whatever the prefix is. Returns "" when there is no display name.
    /// </summary>
    private static string Disp(XElement e) => e.Elements(Psf + "Property").FirstOrDefault(p =>
        ((string?)p.Attribute("name") ?? "").EndsWith("DisplayName"))?.Element(Psf + "Value")?.Value ?? "";

    /// <summary>
    /// Combines the qualified name and the display text so the regexes can match either one. For
    /// example, name "ns:Cut" with display "2inch cut" gives "ns:Cut 2inch cut".
    /// </summary>
    private static string Label(XElement e) => ((string?)e.Attribute("name") + " " + Disp(e)).Trim();

    /// <summary>
    /// Returns the cached choice or builds one. It is never null from this method itself; an
    /// unusable feature comes back as a Caps with a null Feature.
    /// </summary>
    private static Caps? Find(IntPtr provider, string printer)
    {
        // A hit returns straight away, including a null cached by Probe after a failure.
        lock (Gate) if (Cache.TryGetValue(printer, out var c)) return c;

        var capsStream = NewStream();
        // A null input ticket asks for the capabilities under the printer's default settings.
        Check(PTGetPrintCapabilities(provider, null, capsStream, out var err), "PTGetPrintCapabilities", err);
        var root = Xml(capsStream);
        var features = root.Descendants(Psf + "Feature").ToList();

        // Full map into the log first, so a missed detection shows why.
        Log.Info("print.caps", printer + ": " + string.Join(" | ",
            features.Select(f => Label(f) + " [" + string.Join(", ", f.Elements(Psf + "Option").Select(Label)) + "]")));

        // Leaves out the standard paper, bin, orientation, copies and collation features by name,
        // so a MediaSize feature labelled "2x6" is never taken as the cut.
        bool notPaper(XElement f) => !System.Text.RegularExpressions.Regex.IsMatch(
            (string?)f.Attribute("name") ?? "", "MediaSize|MediaType|OutputBin|InputBin|Orientation|Copies|Collat",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        var cand = features.Where(notPaper).ToList();
        // The first pass looks for size wording (2 inch, 2in, 2x6, strip). Only when no feature
        // matches does the first feature whose label contains "cut" win. Ties go to document
        // order.
        var hit = cand.FirstOrDefault(f => System.Text.RegularExpressions.Regex.IsMatch(
            Label(f), "2\\s*-?\\s*inch|2\\s*in\\b|2\\s*[x×]\\s*6|strip", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            ?? cand.FirstOrDefault(f => System.Text.RegularExpressions.Regex.IsMatch(
                Label(f), "cut", System.Text.RegularExpressions.RegexOptions.IgnoreCase));

        var feature = hit;
        string on = "", off = "";
        if (feature is not null)
        {
            var opts = feature.Elements(Psf + "Option").ToList();
            // Takes the first off-like option. If there are several, the later ones are ignored.
            XElement? offEl = opts.FirstOrDefault(IsOffOption);
            // Prefers an on-worded option that is not off-like. Otherwise, with exactly two
            // options of which one is off, the other one counts as on. For example, "Disable" and
            // "Mode1" give on = "Mode1".
            var onEl = opts.FirstOrDefault(o => !IsOffOption(o) && System.Text.RegularExpressions.Regex.IsMatch(Label(o), "enable|\\bon\\b|yes|true|2\\s*-?\\s*inch|cut", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                ?? (offEl is not null && opts.Count == 2 ? opts.First(o => !ReferenceEquals(o, offEl)) : null);
            on = (string?)onEl?.Attribute("name") ?? "";
            off = (string?)offEl?.Attribute("name") ?? "";
            Log.Info("print.caps", $"{printer}: cut feature '{Label(feature)}' on='{on}' off='{off}' options: " +
                string.Join(", ", opts.Select(Label)));
            if (on.Length == 0) feature = null; // found but unusable -> behave as not supported
        }

        // Feature may be null here and the ! only silences the nullable warning. The result is
        // cached either way, so capability detection runs once per printer.
        var caps = new Caps(feature!, on, off, root);
        lock (Gate) Cache[printer] = caps;
        return caps;
    }

    #endregion

    #region probe / apply

    /// <summary>'option:feature=on-option' when the driver has a usable cut option,
    /// else '' — so the page shows/hides the control without printing anything.</summary>
    public static string Probe(string printer)
    {
        var provider = IntPtr.Zero;
        try
        {
            // A cached answer skips COM and the provider. Output looks like "option:ns:Cut=ns:On".
            lock (Gate) if (Cache.TryGetValue(printer, out var cc)) return cc?.Feature is null ? "" : "option:" + (string?)cc.Feature.Attribute("name") + "=" + cc.On;
            // The HRESULT is ignored, so a thread that COM has already initialised just carries
            // on.
            CoInitializeEx(IntPtr.Zero, 0);
            // The failure is cached as null, so later Probe, Find and CapsOf calls answer without
            // opening the provider again.
            if (PTOpenProvider(printer, 1, out provider) < 0) { lock (Gate) Cache[printer] = null; return ""; }
            var c = Find(provider, printer);
            return c?.Feature is null ? "" : "option:" + (string?)c.Feature.Attribute("name") + "=" + c.On;
        }
        catch (Exception ex) { Log.Error("print.caps", ex); lock (Gate) Cache[printer] = null; return ""; }
        finally { if (provider != IntPtr.Zero) PTCloseProvider(provider); }
    }

    /// <summary>Put the driver's cut option into the job's DEVMODE. <paramref name="on"/>=false
    /// sets the driver's off option.</summary>
    public static Result Apply(PrinterSettings ps, PageSettings pg, bool on)
    {
        // Each handle is released in finally: outMem through PTReleaseMemory, inHdevmode through
        // GlobalFree, and the provider through PTCloseProvider.
        IntPtr provider = IntPtr.Zero, inHdevmode = IntPtr.Zero, outMem = IntPtr.Zero;
        string feature = "", option = "";
        byte[]? converted = null;
        try
        {
            CoInitializeEx(IntPtr.Zero, 0);
            if (PTOpenProvider(ps.PrinterName, 1, out provider) < 0)
                return new(false, "", "", null, "PTOpenProvider failed");

            var caps = Find(provider, ps.PrinterName);
            if (caps?.Feature is null) return new(false, "", "", null, "");   // driver has no cut option: not supported
            feature = (string?)caps.Feature.Attribute("name")!;
            option = on ? caps.On : caps.Off;
            // Only reachable with on false, because a Caps with no on option already has a null
            // Feature.
            if (option.Length == 0) return new(false, feature, "", null, "no off option");

            // 1) job devmode -> base ticket
            inHdevmode = ps.GetHdevmode(pg);
            var p = GlobalLock(inHdevmode);
            var baseTicket = NewStream();
            // Passes the full size, including driver-extra bytes, so the driver's private settings
            // reach the base ticket.
            try { Check(PTConvertDevModeToPrintTicket(provider, DevmodeSize(p), p, JobScope, baseTicket), "PTConvertDevModeToPrintTicket", null); }
            finally { GlobalUnlock(inHdevmode); }

            // 2) delta = state with just our feature/option
            var root = new XElement(Psf + "PrintTicket", new XAttribute("version", "1"));
            // Copies the namespace declarations so the prefixed feature and option names in the
            // delta resolve as they do in the capabilities.
            foreach (var a in caps.Root.Attributes().Where(a => a.IsNamespaceDeclaration)) root.Add(new XAttribute(a));
            root.Add(new XElement(Psf + "Feature", new XAttribute("name", feature),
                              new XElement(Psf + "Option", new XAttribute("name", option))));
            // Serialised without formatting behind an explicit UTF-8 declaration, since the API
            // reads raw bytes from the stream.
            var deltaStream = FromBytes(System.Text.Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + root.ToString(SaveOptions.DisableFormatting)));

            // 3) merge against the printer's own base ticket, validate per driver rules
            Rewind(baseTicket);
            var merged = NewStream();
            // The driver may change other options, or drop ours, to satisfy its constraints. With
            // on false, the merged result is used even if the off option did not survive.
            Check(PTMergeAndValidatePrintTicket(provider, baseTicket, deltaStream, JobScope, merged, out var valErr),
                  "PTMergeAndValidatePrintTicket", valErr);

            // Did the driver keep the cut for this settings combination? If not, apply nothing.
            if (on && !Has(Xml(merged), feature, option))
                return new(false, feature, option, null, "validation removed the cut (driver constraint)");

            // 4) ticket -> devmode
            Rewind(merged);
            // The returned memory belongs to the provider and is released in finally after it has
            // been copied.
            Check(PTConvertPrintTicketToDevMode(provider, merged, UserDefaultDevmode, JobScope, out var outSize, out outMem, out var err2),
                  "PTConvertPrintTicketToDevMode", err2);

            converted = new byte[(int)outSize];
            // The managed copy lets Result.Devmode outlive the provider memory.
            Marshal.Copy(outMem, converted, 0, (int)outSize);

            // Into the job devmode; the paper size is kept as it was.
            IntPtr outHdevmode = GlobalAlloc(0x0002, outSize);
            // Even on this failure the converted bytes are returned to the caller.
            if (outHdevmode == IntPtr.Zero) return new(false, feature, option, converted, "GlobalAlloc failed");
            try
            {
                var op = GlobalLock(outHdevmode);
                Marshal.Copy(converted, 0, op, (int)outSize);
                // The block is unlocked before SetHdevmode reads it.
                GlobalUnlock(outHdevmode);

                var sizeBefore = pg.PaperSize;
                ps.SetHdevmode(outHdevmode);
                pg.SetHdevmode(outHdevmode);
                // Compares by PaperName only, and puts back the previous PaperSize when the new
                // DEVMODE changed it.
                if (pg.PaperSize.PaperName != sizeBefore.PaperName) pg.PaperSize = sizeBefore;
            }
            finally { GlobalFree(outHdevmode); }

            // Only the on case is logged.
            if (on) Log.Info("print.cut", $"{ps.PrinterName}: driver cut '{feature}'='{option}' set in the job");
            return new(true, feature, option, converted, "");
        }
        catch (Exception ex) { Log.Error("print.cut", ex); return new(false, feature, option, converted, ex.GetType().Name + ": " + ex.Message); }
        finally
        {
            if (outMem != IntPtr.Zero) PTReleaseMemory(outMem);
            if (inHdevmode != IntPtr.Zero) GlobalFree(inHdevmode);
            if (provider != IntPtr.Zero) PTCloseProvider(provider);
        }
    }

    #endregion

    #region persisted strip settings

    private static string CapPath(string printer) =>
        Path.Combine(Paths.Dir(Path.Combine(Paths.Data, "store")), "strip-devmode-" + Paths.Safe(printer) + ".bin");

    public static byte[]? Captured(string printer)
    {
        try
        {
            var p = CapPath(printer);
            if (!File.Exists(p)) return null;
            var b = File.ReadAllBytes(p);
            // A file shorter than 220 bytes or 1 MiB (1 << 20 = 1,048,576 bytes) or longer is
            // treated as absent.
            return b.Length >= 220 && b.Length < 1 << 20 ? b : null;
        }
        catch (Exception ex) { Log.Error("print.setup", ex); return null; }
    }

    /// <summary>The printer's cut capabilities (cached); null = unknown.</summary>
    private static Caps? CapsOf(string printer)
    {
        // Shares Cache with Find, so a printer already probed costs no provider call.
        lock (Gate) if (Cache.TryGetValue(printer, out var c)) return c;
        IntPtr provider = IntPtr.Zero;
        // Returns null when the provider cannot be opened. Unlike Probe, it does not cache that
        // failure.
        try { CoInitializeEx(IntPtr.Zero, 0); return PTOpenProvider(printer, 1, out provider) < 0 ? null : Find(provider, printer); }
        catch (Exception ex) { Log.Error("print.caps", ex); return null; }
        finally { if (provider != IntPtr.Zero) PTCloseProvider(provider); }
    }

    /// <summary>
    /// Returns null when the printer has no usable cut or a step fails. Otherwise it returns true
    /// only if the ticket built from the DEVMODE carries the on option; an off or any other option
    /// gives false.
    /// </summary>
    public static bool? HasCut(string printer, byte[] devmode)
    {
        var c = CapsOf(printer);
        if (c?.Feature is null) return null;
        IntPtr provider = IntPtr.Zero, buf = IntPtr.Zero;
        try
        {
            CoInitializeEx(IntPtr.Zero, 0);
            if (PTOpenProvider(printer, 1, out provider) < 0) return null;
            // The Print Ticket API takes a pointer, so the bytes are copied to unmanaged memory.
            // The array length, not the DEVMODE header, gives the size.
            buf = Marshal.AllocHGlobal(devmode.Length);
            Marshal.Copy(devmode, 0, buf, devmode.Length);
            var ticket = NewStream();
            Check(PTConvertDevModeToPrintTicket(provider, (uint)devmode.Length, buf, JobScope, ticket), "PTConvertDevModeToPrintTicket");
            return Has(Xml(ticket), (string?)c.Feature.Attribute("name")!, c.On);
        }
        catch (Exception ex) { Log.Error("print.setup", ex); return null; }
        finally { if (buf != IntPtr.Zero) Marshal.FreeHGlobal(buf); if (provider != IntPtr.Zero) PTCloseProvider(provider); }
    }

    /// <summary>True when saved strip settings exist for this printer and the driver does not
    /// report the cut in them as off. Memoized against the file's timestamp.</summary>
    private static readonly Dictionary<string, (DateTime Stamp, bool Result)> ReadyCache = new();

    public static bool Ready(string printer)
    {
        var p = CapPath(printer);
        // A missing file returns false without touching ReadyCache.
        if (!File.Exists(p)) return false;
        var stamp = File.GetLastWriteTimeUtc(p);
        // A hit is valid only while the file's last write time is unchanged, so rewriting the file
        // forces a recheck.
        lock (Gate) if (ReadyCache.TryGetValue(printer, out var hit) && hit.Stamp == stamp) return hit.Result;

        var b = Captured(printer);
        // An unknown answer (null) counts as ready; only an explicit false from the driver does
        // not.
        var ok = b is not null && HasCut(printer, b) != false;
        lock (Gate) ReadyCache[printer] = (stamp, ok);
        return ok;
    }

    /// <summary>Apply a DEVMODE (e.g. exported from another machine's printer) to the job.</summary>
    public static bool Load(PrinterSettings ps, PageSettings pg, byte[] devmode)
    {
        // The same moveable flag as Apply. The bytes go in unchecked and are freed after both
        // settings objects have read them.
        IntPtr h = GlobalAlloc(0x0002, (uint)devmode.Length);
        if (h == IntPtr.Zero) return false;
        try
        {
            var p = GlobalLock(h);
            Marshal.Copy(devmode, 0, p, devmode.Length);
            GlobalUnlock(h);
            ps.SetHdevmode(h);
            pg.SetHdevmode(h);
            return true;
        }
        catch (Exception ex) { Log.Error("print.cut", ex); return false; }
        finally { GlobalFree(h); }
    }

    /// <summary>Re-reads the job's settings and checks that the cut option is on; null = unknown.</summary>
    public static bool? VerifyCut(PrinterSettings ps, PageSettings pg)
    {
        var c = CapsOf(ps.PrinterName);
        // Checks for the on option under the cached feature name. Returns null when the printer
        // has no usable cut.
        return c?.Feature is null ? null : Verify(ps, pg, (string?)c.Feature.Attribute("name")!, c.On);
    }

    #endregion

    /// <summary>Per-user printer default (PRINTER_INFO_9 holds the per-user DEVMODE): Push puts
    /// a DEVMODE in and keeps the old one, Restore puts the old one back.</summary>
    public sealed class UserDefault
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PRINTER_DEFAULTS
        {
            /// <summary>
            /// The field order follows the winspool PRINTER_DEFAULTS layout, with datatype and
            /// devmode left null.
            /// </summary>
            public IntPtr pDatatype, pDevMode;
            public int DesiredAccess;
        }

        private const int PRINTER_ACCESS_USE = 0x00000008;

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string name, out IntPtr h, ref PRINTER_DEFAULTS d);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr h);
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetPrinter(IntPtr h, int level, IntPtr buf, int cb, out int need);
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetPrinter(IntPtr h, int level, IntPtr buf, int cmd);

        private readonly string _name;
        private readonly byte[]? _old;
        /// <summary>
        /// _old is null when the printer had no per-user DEVMODE before Push.
        /// </summary>
        private UserDefault(string name, byte[]? old) { _name = name; _old = old; }

        private static IntPtr Open(string name)
        {
            var pd = new PRINTER_DEFAULTS { DesiredAccess = PRINTER_ACCESS_USE };
            return OpenPrinter(name, out var h, ref pd) ? h : IntPtr.Zero;
        }

        /// <summary>
        /// The PRINTER_INFO_9 buffer holds one pointer, to the DEVMODE. A null or empty dm writes a
        /// null pointer, which is how Restore hands back "no own default".
        /// </summary>
        private static bool Set(IntPtr h, byte[]? dm)
        {
            IntPtr p = IntPtr.Zero, info = Marshal.AllocHGlobal(IntPtr.Size);
            try
            {
                if (dm is { Length: > 0 })
                {
                    p = Marshal.AllocHGlobal(dm.Length);
                    Marshal.Copy(dm, 0, p, dm.Length);
                }
                Marshal.WriteIntPtr(info, p);
                // Level 9 is the per-user DEVMODE, and command 0 sets it.
                return SetPrinter(h, 9, info, 0);
            }
            finally
            {
                // The unmanaged copies are freed right after SetPrinter returns.
                if (p != IntPtr.Zero) Marshal.FreeHGlobal(p);
                Marshal.FreeHGlobal(info);
            }
        }

        public static UserDefault? Push(string name, byte[] devmode)
        {
            IntPtr h = Open(name);
            if (h == IntPtr.Zero) { Log.Info("print.cut", $"{name}: OpenPrinter failed {Marshal.GetLastWin32Error()}"); return null; }
            try
            {
                byte[]? old = null;
                // The first call only reports the required size in need. Its result is ignored,
                // because it fails for lack of a buffer.
                GetPrinter(h, 9, IntPtr.Zero, 0, out var need);
                if (need > 0)
                {
                    IntPtr buf = Marshal.AllocHGlobal(need);
                    try
                    {
                        if (GetPrinter(h, 9, buf, need, out _))
                        {
                            var dm = Marshal.ReadIntPtr(buf);
                            // PRINTER_INFO_9 carries no length, so the size comes from the DEVMODE
                            // header.
                            if (dm != IntPtr.Zero) { var sz = (int)DevmodeSize(dm); old = new byte[sz]; Marshal.Copy(dm, old, 0, sz); }
                        }
                    }
                    finally { Marshal.FreeHGlobal(buf); }
                }
                // On failure it returns null and does not call SetPrinter again to restore the old
                // default.
                if (!Set(h, devmode)) { Log.Info("print.cut", $"{name}: SetPrinter 9 failed {Marshal.GetLastWin32Error()}"); return null; }
                Log.Info("print.cut", $"{name}: cut put in the user printer default for this job (had own default: {old != null})");
                // The caller keeps this object and calls Restore after the job to put the saved
                // default back.
                return new UserDefault(name, old);
            }
            catch (Exception ex) { Log.Error("print.cut", ex); return null; }
            finally { ClosePrinter(h); }
        }

        public void Restore()
        {
            IntPtr h = Open(_name);
            // If the printer cannot be opened, nothing is restored and nothing is logged.
            if (h == IntPtr.Zero) return;
            try
            {
                if (!Set(h, _old)) Log.Info("print.cut", $"{_name}: restore of the user printer default failed {Marshal.GetLastWin32Error()}");
            }
            catch (Exception ex) { Log.Error("print.cut", ex); }
            finally { ClosePrinter(h); }
        }
    }

}
