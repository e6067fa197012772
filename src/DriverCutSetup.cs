/*
 * Produces the per-printer strip DEVMODE that Captured and Ready read, by one of two routes. Setup
 * shows the driver's own dialog on an STA thread, seeded with the previously saved bytes, and
 * stores the confirmed DEVMODE unless HasCut reports the cut off. Auto picks a shipped template by
 * the model key from Sig, has the driver merge it through DocumentProperties without a dialog, and
 * stores it only when HasCut confirms the cut. Both routes write through a temp file and clear
 * ReadyCache. Export yields the default and strip bytes plus the key a template is filed under.
 */
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace ZendeNo;

/// <summary>Setup assistant (cut part): opens the printer driver's own settings dialog with the
/// saved strip settings as its input and stores the confirmed DEVMODE per printer, or takes the
/// settings from a shipped per-model template.</summary>
public static partial class DriverCut
{
    /// <returns>state 'ready', 'cancel', 'notset' or 'error', with a message in text</returns>
    public static Task<JsonObject> Setup(nint owner, string printer)
    {
        // The driver dialog runs on its own STA thread; the result comes back through a
        // TaskCompletionSource, so no caller blocks on it.
        var tcs = new TaskCompletionSource<JsonObject>();
        // Every exception inside the thread becomes an "error" reply, so the returned task always
        // completes and never faults.
        var t = new Thread(() =>
        {
            try { tcs.SetResult(SetupCore(owner, printer)); }
            catch (Exception ex)
            {
                Log.Error("print.setup", ex);
                tcs.SetResult(new() { ["ok"] = false, ["state"] = "error", ["text"] = ex.Message });
            }
        });
        // The driver dialog is shown on this thread and needs a single-threaded apartment.
        t.SetApartmentState(ApartmentState.STA);
        // As a background thread, a dialog left open does not keep the process alive.
        t.IsBackground = true;
        t.Start();
        return tcs.Task;
    }

    private static JsonObject SetupCore(nint owner, string printer)
    {
        if (!OpenPrinterRaw(printer, out var ph, IntPtr.Zero)) throw new InvalidOperationException("Printer not found: " + printer);
        IntPtr pIn = IntPtr.Zero, pOut = IntPtr.Zero;
        try
        {
            // Mode 0 with no buffers returns the size of the driver's DEVMODE.
            var sz = DocumentProperties(IntPtr.Zero, ph, printer, IntPtr.Zero, IntPtr.Zero, 0);
            if (sz <= 0) throw new InvalidOperationException("The printer driver gave no settings");
            // Both buffers get 8192 spare bytes beyond the reported size.
            pIn = Marshal.AllocHGlobal(sz + 8192);
            pOut = Marshal.AllocHGlobal(sz + 8192);
            // Fills pIn with the driver's current settings, so there is valid input when nothing
            // was saved before.
            if (DocumentProperties(IntPtr.Zero, ph, printer, pIn, IntPtr.Zero, DM_OUT_BUFFER) < 0)
                throw new InvalidOperationException("The printer driver gave no settings");

            var cap = Captured(printer);
            // Saved settings replace them only if they fit in the driver's reported size. A larger
            // saved blob is ignored.
            if (cap is not null && cap.Length <= sz) Marshal.Copy(cap, 0, pIn, cap.Length);

            // Combines the OUT, IN_BUFFER and IN_PROMPT bits. Any return other than 1 (the OK
            // button), error included, is reported as cancel.
            if (DocumentProperties(owner, ph, printer, pOut, pIn, DM_OUT_BUFFER | DM_IN_BUFFER | DM_IN_PROMPT) != 1)
                return new() { ["ok"] = false, ["state"] = "cancel", ["text"] = "" };

            var size = (int)DevmodeSize(pOut);
            // A size outside 220 to the allocated length rejects the result.
            if (size < 220 || size > sz + 8192) throw new InvalidOperationException("Unexpected settings size " + size);
            var ours = new byte[size];
            Marshal.Copy(pOut, ours, 0, size);

            // Ask the driver whether the confirmed settings carry the cut before storing them:
            // a confirm with the cut off is not stored, and the old settings are parked.
            var cut = HasCut(printer, ours);
            var path = CapPath(printer);
            // Only an explicit false stops saving. A null (unknown) answer is saved and logged as
            // "not checked".
            if (cut == false)
            {
                try
                {
                    // Park the previously saved settings as .off.
                    var saved = path + ".off";
                    // Overwrites any earlier .off file. Failures here are swallowed so the notset
                    // reply still reaches the user.
                    if (File.Exists(path)) File.Move(path, saved, true);
                }
                catch { }
                // Once the file has moved, Ready reads false from the missing file. Removing the
                // entry also clears the memoised value.
                lock (Gate) ReadyCache.Remove(printer);
                Log.Info("print.setup", printer + ": confirmed without the cut option");
                return new() { ["ok"] = false, ["state"] = "notset",
                    ["text"] = "“2inch cut” was still Disable in the settings you confirmed. Press Set up again, open Advanced…, set it to Enable, then OK." };
            }

            // Writes to .tmp first, then SafeFile.Replace swaps it into place.
            File.WriteAllBytes(path + ".tmp", ours);
            SafeFile.Replace(path + ".tmp", path, "strip settings");
            lock (Gate) ReadyCache.Remove(printer);
            Log.Info("print.setup", $"{printer}: strip settings saved ({size} bytes, cut {(cut == true ? "confirmed" : "not checked")})");
            return new() { ["ok"] = true, ["state"] = "ready", ["text"] = "" };
        }
        finally
        {
            if (pIn != IntPtr.Zero) Marshal.FreeHGlobal(pIn);
            if (pOut != IntPtr.Zero) Marshal.FreeHGlobal(pOut);
            ClosePrinterRaw(ph);
        }
    }

    /// <param name="merge"><c>null</c> = the printer's current per-user DEVMODE (Export);
    /// otherwise this DEVMODE is merged over it — nothing shown, nothing persisted (Auto).</param>
    private static byte[]? Devmode(string printer, byte[]? merge = null)
    {
        // Returns null on every failure, so Export and Auto only need a null check.
        if (!OpenPrinterRaw(printer, out var ph, IntPtr.Zero)) return null;
        IntPtr pIn = IntPtr.Zero, pOut = IntPtr.Zero;
        try
        {
            var sz = DocumentProperties(IntPtr.Zero, ph, printer, IntPtr.Zero, IntPtr.Zero, 0);
            if (sz <= 0) return null;
            // Sized for the larger of the driver's DEVMODE and the merge input, plus 8192 spare
            // bytes.
            var cells = Math.Max(sz, merge?.Length ?? 0) + 8192;
            pOut = Marshal.AllocHGlobal(cells);
            if (merge is not null)
            {
                pIn = Marshal.AllocHGlobal(cells);
                Marshal.Copy(merge, 0, pIn, merge.Length);
            }
            // OUT_BUFFER alone reads the printer's current DEVMODE. With IN_BUFFER the driver merges
            // the given bytes over it, with no prompt.
            if (DocumentProperties(IntPtr.Zero, ph, printer, pOut, pIn, merge is null ? DM_OUT_BUFFER : DM_OUT_BUFFER | DM_IN_BUFFER) < 0) return null;
            var size = (int)DevmodeSize(pOut);
            // Rejects a header size below 220 or beyond the buffer.
            if (size < 220 || size > cells) return null;
            var b = new byte[size];
            Marshal.Copy(pOut, b, 0, size);
            return b;
        }
        catch (Exception ex) { Log.Error("print.setup", ex); return null; }
        finally
        {
            if (pIn != IntPtr.Zero) Marshal.FreeHGlobal(pIn);
            if (pOut != IntPtr.Zero) Marshal.FreeHGlobal(pOut);
            ClosePrinterRaw(ph);
        }
    }

    /// <summary>Stable printer-model key: normalised driver name + the DEVMODE words at 66/68/70.</summary>
    private static string Sig(string driver, byte[] dm) => string.Concat(
        System.Text.RegularExpressions.Regex.Replace(driver.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-'),
        $"_{BitConverter.ToUInt16(dm, 66)}_{BitConverter.ToUInt16(dm, 68)}_{BitConverter.ToUInt16(dm, 70)}");

    /// <summary>Export of the printer's default and saved strip settings, with the driver
    /// name and the model key.</summary>
    public static JsonObject Export(string printer)
    {
        // Both parts are required. A printer without saved strip settings gives only ok false.
        var def = Devmode(printer);
        var strip = Captured(printer);
        if (def is null || strip is null) return new() { ["ok"] = false };
        var driver = DriverName(printer);
        return new()
        {
            ["ok"] = true,
            ["sig"]    = Sig(driver, strip),
            ["driver"] = driver,
            ["def"]    = Convert.ToBase64String(def),
            ["strip"]  = Convert.ToBase64String(strip),
        };
    }

    /// <summary>When no strip settings are saved, takes the shipped template for this printer
    /// model, lets the driver merge it and stores the result if the cut survives.</summary>
    public static JsonObject Auto(string printer)
    {
        try
        {
            // Existing strip settings that the driver does not report as cut-off take precedence
            // over any template.
            if (Ready(printer)) return StateReply("ready");
            if (CapsOf(printer)?.Feature is null) return StateReply("n/a");
            var def = Devmode(printer);
            if (def is null) return StateReply("error");

            // For example, driver "Photo Printer X1" gives "photo-printer-x1_" followed by the
            // three words, joined by underscores.
            var sig = Sig(DriverName(printer), def);
            var path = Path.Combine(Paths.WebRoot, "strip-templates", sig + ".bin");
            if (!File.Exists(path)) { Log.Info("print.setup", printer + ": no strip template for driver " + sig); return StateReply("none", sig); }

            var template = File.ReadAllBytes(path);
            if (template.Length != def.Length) return StateReply("none", sig);   // not this model's blob size
            Array.Copy(def, 0, template, 0, 64);                          // keep the device name

            // Runs the template through the driver with the merge mode, so only settings the
            // driver accepts come back.
            var merged = Devmode(printer, template);
            if (merged is null || HasCut(printer, merged) != true)         // merge decides: driver's constraints win
            {
                Log.Info("print.setup", printer + ": strip template " + sig + " not accepted by the driver");
                return StateReply("rejected", sig);
            }

            var stripPath = CapPath(printer);   // same per-printer file as Setup
            File.WriteAllBytes(stripPath + ".tmp", merged);
            SafeFile.Replace(stripPath + ".tmp", stripPath, "strip settings");
            lock (Gate) ReadyCache.Remove(printer);   // strip-ready cache: stale without this
            Log.Info("print.setup", $"{printer}: strip settings taken from the template {sig} ({merged.Length} bytes)");
            return StateReply("ready", sig);
        }
        catch (Exception ex) { Log.Error("print.setup", ex); return StateReply("error"); }
    }

    /// <summary>
    /// Compares the name strings literally, prefix included, so a match needs the same prefix as
    /// the capabilities use.
    /// </summary>
    private static bool Has(XElement ticket, string feature, string option)
        => ticket.Descendants(Psf + "Feature").Any(f =>
            (string?)f.Attribute("name") == feature &&
            f.Elements(Psf + "Option").Any(o => (string?)o.Attribute("name") == option));

    /// <summary>Whether the job's current DEVMODE carries the given feature option; null = unknown.</summary>
    public static bool? Verify(PrinterSettings ps, PageSettings pg, string feature, string option)
    {
        IntPtr provider = IntPtr.Zero, cur = IntPtr.Zero;
        try
        {
            CoInitializeEx(IntPtr.Zero, 0);
            if (PTOpenProvider(ps.PrinterName, 1, out provider) < 0) return null;
            // GetHdevmode hands over a new handle, which is freed in finally.
            cur = ps.GetHdevmode(pg);
            var p = GlobalLock(cur);
            var ticket = NewStream();
            // The lock is released even when conversion throws, before the finally frees the
            // handle.
            try { Check(PTConvertDevModeToPrintTicket(provider, DevmodeSize(p), p, JobScope, ticket), "PTConvertDevModeToPrintTicket"); }
            finally { GlobalUnlock(cur); }
            return Has(Xml(ticket), feature, option);
        }
        catch (Exception ex) { Log.Error("print.verify", ex); return null; }
        finally { if (cur != IntPtr.Zero) GlobalFree(cur); if (provider != IntPtr.Zero) PTCloseProvider(provider); }
    }
}
