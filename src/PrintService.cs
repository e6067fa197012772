/*
 * Builds the list of installed printers with their papers, cut support and status, and prints one
 * booth photo as a background job. Print copies its arguments into a PrintJob and runs it on the
 * thread pool. PrintJob.Run checks the printer, picks the paper (a strip paper, the paper named in
 * Settings, or an automatic 4x6), applies saved driver cut settings when no strip paper applies,
 * and sets the orientation. PrintJob.Run then hands one PageRenderer to PrintDocument, which calls
 * PrintPage once per copy. PrintJob and PageRenderer share the bitmap, the copy count and the
 * boost value.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace ZendeNo;

public static partial class PrintService
{
    /// <summary>The user's system default Windows printer, best effort (empty if it cannot be read).</summary>
    public static string DefaultName()
    {
        // Constructing PrinterSettings without a name reads the default printer, so any failure
        // while reading it yields an empty name.
        try { return new PrinterSettings().PrinterName; } catch { return ""; }
    }

    /// <summary>Every installed printer with its papers, how it cuts strips ("paper:..." or the driver's option), whether that
    /// option is ready, and its status.</summary>
    public static JsonArray Printers()
    {
        // Each lookup below has its own try, so a driver that fails on papers or cut probing still
        // appears, with an empty list, empty cutBy or false cutReady. If enumeration itself fails,
        // the error is logged and the printers gathered so far are returned.
        var list = new JsonArray();
        try
        {
            var def = DefaultName();
            foreach (string name in PrinterSettings.InstalledPrinters)
            {
                var ps = new PrinterSettings { PrinterName = name };
                var papers = new JsonArray();
                try { foreach (PaperSize p in ps.PaperSizes) papers.Add(p.PaperName); } catch { }
                var cutBy = "";
                // A named strip or cut paper is preferred, and is reported as "paper:" plus its
                // name. Only when the printer has none is the driver asked for a cut option.
                try { var strip = StripPaper(ps); cutBy = strip != null ? "paper:" + strip.PaperName : DriverCut.Probe(name); } catch { }
                var cutReady = false;
                // Readiness is checked only for driver options, marked by the "option:" prefix, so
                // printers that cut by paper always report false here.
                try { cutReady = cutBy.StartsWith("option:") && DriverCut.Ready(name); } catch { }
                list.Add(new JsonObject { ["name"] = name, ["default"] = name == def, ["papers"] = papers, ["cutBy"] = cutBy, ["cutReady"] = cutReady, ["status"] = Status(name) });
            }
        }
        catch (Exception ex) { Log.Error("print.list", ex); }
        return list;
    }

    /// <summary>
    /// Some patterns, such as "split" and "2 prints", also match IsStripPaper, so such a paper
    /// counts as both strip and multi-up.
    /// </summary>
    internal static bool IsMultiUpPaper(string n) { return Regex.IsMatch(n, @"split|2 ?up|combo|for 6x4|3up|2 prints|^\s*PR\b|\)\s*[x×]\s*[2-9N]", RegexOptions.IgnoreCase); }
    internal static bool IsStripPaper(string n) { return Regex.IsMatch(n, @"2\s*[x×]\s*6|\(2 ?cut\)|2 ?inch|split|strip|2 prints", RegexOptions.IgnoreCase); }
    internal static bool IsCutPaper(string n) { return Regex.IsMatch(n, @"(?<![a-z])cut", RegexOptions.IgnoreCase) && !Regex.IsMatch(n, @"no ?cut|uncut", RegexOptions.IgnoreCase); }

    /// <summary>The single-photo 4x6 size for a printer: short edge 3.90..4.30 in, long edge 5.90..6.35 in. With cut the
    /// printer's strip paper wins when it has one.</summary>
    public static PaperSize? Auto4x6(PrinterSettings ps, bool cut)
    {
        // PaperSize sizes are in hundredths of an inch, so 390..430 by 590..635 is the stated inch
        // range. For example, 400x600 passes and 400x640 fails on the long edge.
        bool is4x6(PaperSize p) { var s = Math.Min(p.Width, p.Height); var l = Math.Max(p.Width, p.Height); return s >= 390 && s <= 430 && l >= 590 && !(l > 635); }
        var all = ps.PaperSizes.Cast<PaperSize>().Where(is4x6).ToList();
        // With cut, any strip paper is returned even if it is not 4x6 sized. The 4x6 list is used
        // only when no strip paper is found, and the result is null when no paper fits.
        if (cut) { var v = StripPaper(ps); if (v != null) return v; }
        // a paper named 6x4/4x6 first, then any other; papers that print several photos per page (2up/3up) are never picked
        return all.FirstOrDefault(p => !IsMultiUpPaper(p.PaperName) && Regex.IsMatch(p.PaperName, @"^\s*\(?\s*(6x4|4x6)\b", RegexOptions.IgnoreCase))
               ?? all.FirstOrDefault(p => !IsMultiUpPaper(p.PaperName));
    }

    /// <summary>The printer's strip paper: one named as a 2x6, 2inch, strip or split paper, else any paper named with a cut
    /// (not 'no cut' or 'uncut').</summary>
    public static PaperSize? StripPaper(PrinterSettings ps)
    {
        var all = ps.PaperSizes.Cast<PaperSize>().ToList();
        // All strip-named papers are tried before any paper that is merely cut-named, whatever
        // their order in the driver's list.
        return all.FirstOrDefault(p => IsStripPaper(p.PaperName)) ?? all.FirstOrDefault(p => IsCutPaper(p.PaperName));
    }

    // A chosen paper whose name marks a cut or strip size.
    private static bool CutPaperName(string paper) => Regex.IsMatch(paper, @"2\s*[x×]\s*6|(?<![a-z])cut|split|strip|2 ?inch", RegexOptions.IgnoreCase);

    /// <param name="paper">optional paper name chosen in Settings; empty picks a 4x6 (or strip) paper automatically</param>
    /// <param name="cut">print as a strip: the printer's cut paper, else the driver's saved cut settings</param>
    /// <param name="boost">software brightness, 0 = none, 1..5 each lift the image gamma a step</param>
    /// <returns>a report of the job: printer, paper, orientation, image size, copies and how it was cut</returns>
    public static Task<string> Print(string imagePath, string? printer, string? paper, int copies, bool cut = false, int boost = 0)
        => Task.Run(() => { var job = new PrintJob(); job.imagePath = imagePath; job.printer = printer; job.copies = copies; job.cut = cut; job.paper = paper; job.boost = boost; return job.Run(); });

    /// <summary>
    /// The copy count is clamped inside Run, before PageRenderer reads it to stop paging.
    /// </summary>
    private sealed class PrintJob { public string imagePath; public string? printer; public int copies; public bool cut; public string? paper; public int boost;
        internal string Run()
        {
            var renderer = new PageRenderer();
            renderer.Job = this;
            using var raw = Image.FromFile(imagePath);
            // Only this copy is drawn and disposed in the finally block. The file image stays open
            // until Run returns.
            renderer.img = new Bitmap(raw);
            try
            {
                using var doc = new PrintDocument();
                doc.DocumentName = "ZendeNo " + Path.GetFileNameWithoutExtension(imagePath);
                if (!string.IsNullOrWhiteSpace(printer)) doc.PrinterSettings.PrinterName = printer;
                if (!doc.PrinterSettings.IsValid) throw new InvalidOperationException("Printer not found: " + printer);
                var name = doc.PrinterSettings.PrinterName;
                var st = Status(name);
                // Only an explicit false in "ok" stops the job. A missing or non-boolean status
                // lets printing go ahead.
                if (st["ok"]?.GetValue<bool>() == false) throw new InvalidOperationException("Printer " + name + ": " + st["text"]);

                copies = Math.Clamp(copies, 1, 10);
                // The driver always prints one copy, because copies are produced as separate pages
                // by PageRenderer.
                doc.PrinterSettings.Copies = 1;

                var cutPaper = cut ? StripPaper(doc.PrinterSettings) : null;
                var chosenCut = !string.IsNullOrWhiteSpace(paper) && CutPaperName(paper);
                var cutNote = cut ? "" : "off";
                DriverCut.UserDefault? userDefault = null;
                // The strip paper overrides a chosen paper only when the chosen name is not itself
                // a cut paper. A chosen cut paper is kept and reported as the cut.
                if (cutPaper != null && !chosenCut) { doc.DefaultPageSettings.PaperSize = cutPaper; cutNote = "paper '" + cutPaper.PaperName + "'"; Log.Info("print.cut", name + ": strip on '" + cutPaper.PaperName + "'" + " (asked '" + paper + "')"); }
                else if (!string.IsNullOrWhiteSpace(paper)) { PaperSize? keep = null; foreach (PaperSize p in doc.PrinterSettings.PaperSizes) if (p.PaperName == paper) { keep = p; break; } if (keep == null) throw new InvalidOperationException("Paper \"" + paper + "\" not found on " + name + ". Choose the paper again in Settings."); doc.DefaultPageSettings.PaperSize = keep; if (chosenCut) cutNote = "paper '" + paper + "'"; }
                else { var size = Auto4x6(doc.PrinterSettings, cut); if (size != null) doc.DefaultPageSettings.PaperSize = size; }

                // no strip paper: the cut has to come from the driver's own settings, saved from its dialog
                var driverCut = cut && cutPaper == null && !chosenCut;
                // Saved settings are looked up only when cut was asked for and neither a strip
                // paper nor a chosen cut paper applies.
                var saved = driverCut ? DriverCut.Captured(name) : null;
                if (saved != null)
                {
                    var before = doc.DefaultPageSettings.PaperSize;
                    var loaded = DriverCut.Load(doc.PrinterSettings, doc.DefaultPageSettings, saved);
                    // The loaded settings could carry their own copy count and paper, so copies
                    // are forced back to 1. Below, the paper already picked is restored if the
                    // load changed it.
                    doc.PrinterSettings.Copies = 1;
                    if (doc.DefaultPageSettings.PaperSize.PaperName != before.PaperName) doc.DefaultPageSettings.PaperSize = before;
                    // The check is a tri-state: true means the cut is in the job, false means it
                    // is missing, and null means it could not be checked. A failed load counts as
                    // false.
                    bool? verified = loaded ? DriverCut.VerifyCut(doc.PrinterSettings, doc.DefaultPageSettings) : false;
                    cutNote = loaded
                        ? "driver dialog settings (2inch cut " + (verified == true ? "in the job)" : verified == false ? "NOT in the job · set up again)" : "not checked)")
                        : "NO CUT: saved strip settings not accepted by the driver · set up again";
                }
                else if (driverCut)
                {
                    // With nothing saved, the cut option is written directly. The note records
                    // whether the driver had an option at all and whether it was kept.
                    var r = DriverCut.Apply(doc.PrinterSettings, doc.DefaultPageSettings, true);
                    cutNote = "STRIP CUT NOT SET UP in the driver dialog · " + (r.Feature.Length == 0 ? r.Error.Length > 0 ? r.Error : "the driver has no cut paper and no cut option" : "option " + r.Option + (r.Applied ? " written by code (the DNP driver ignores it)" : " not kept · " + r.Error));
                }
                if (cut) Log.Info("print.cut", name + ": " + cutNote);

                var img = renderer.img;
                var pNow = doc.DefaultPageSettings.PaperSize;
                // Landscape is set when the image and the paper disagree in orientation, and never
                // on square paper. For example, a 1800x1200 image on 400x600 paper gives landscape
                // true.
                doc.DefaultPageSettings.Landscape = (img.Width > img.Height) != (pNow.Width > pNow.Height) && pNow.Width != pNow.Height;
                doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
                doc.OriginAtMargins = false;
                // The page counter is reset so that the copy count starts from the first page of
                // this job.
                renderer.page = 0;
                doc.PrintPage += renderer.PrintPage;
                try { doc.Print(); }
                finally { userDefault?.Restore(); }
                var report = "'" + name + "' paper '" + pNow.PaperName + "' " + pNow.Width + "x" + pNow.Height + " landscape=" + doc.DefaultPageSettings.Landscape + " image " + renderer.img.Width + "x" + renderer.img.Height + " x" + copies + " " + (cut ? "strip" : "photo") + " · cut: " + cutNote;
                Log.Info("print", Path.GetFileName(imagePath) + " " + report);
                return report;
            }
            finally { renderer.img?.Dispose(); }
        }
    }
    private sealed class PageRenderer { public Bitmap img; public int page; public PrintJob Job;
        internal void PrintPage(object sender, PrintPageEventArgs e)
        {
            Graphics g = e.Graphics;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic; g.PixelOffsetMode = PixelOffsetMode.HighQuality; g.CompositingQuality = CompositingQuality.HighQuality;
            // Shifting by the hard margins puts the origin at the physical corner of the sheet, so
            // PageBounds can be drawn edge to edge.
            g.TranslateTransform(-e.PageSettings.HardMarginX, -e.PageSettings.HardMarginY);
            var b = e.PageBounds;
            Image draw = img;
            Bitmap rot = null;
            // Rotation is done on a copy, so the shared bitmap keeps its orientation for the next
            // copies and for the report.
            if ((img.Width > img.Height) != (b.Width > b.Height) && b.Width != b.Height) { rot = new Bitmap(img); rot.RotateFlip(RotateFlipType.Rotate90FlipNone); draw = rot; }
            // Taking the larger ratio fills the whole page and crops the overflow evenly. For
            // example, a 1800x1000 image on 600x400 bounds gives scale max(0.333, 0.4) = 0.4, a
            // 720x400 draw, and x = -60.
            var scale = Math.Max((float)b.Width / draw.Width, (float)b.Height / draw.Height);
            var w = draw.Width * scale; var h = draw.Height * scale;
            using var ia = new ImageAttributes();
            // Mirrored tiling gives bicubic sampling at the image edges real pixels to read, so no
            // pale fringe appears on the borders.
            ia.SetWrapMode(WrapMode.TileFlipXY);
            // A gamma below 1 brightens the image. Boost 1 gives 1/1.08 ≈ 0.93, and boost 5 (or
            // anything higher, after clamping) gives 1/1.4 ≈ 0.71.
            if (Job.boost > 0) ia.SetGamma(1f / (1f + 0.08f * Math.Clamp(Job.boost, 0, 5)), ColorAdjustType.Bitmap);
            var dst = new Rectangle((int)Math.Round(b.X + (b.Width - w) / 2), (int)Math.Round(b.Y + (b.Height - h) / 2), (int)Math.Round(w), (int)Math.Round(h));
            g.DrawImage(draw, dst, 0, 0, draw.Width, draw.Height, GraphicsUnit.Pixel, ia);
            rot?.Dispose();
            // Each call prints one copy. With 3 copies, pages 1 and 2 ask for more and page 3 ends
            // the job.
            e.HasMorePages = ++page < Job.copies;
        }
    }
}
