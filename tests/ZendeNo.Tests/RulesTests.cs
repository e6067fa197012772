// The rules the jobs rest on: settings sanitizing, folder names, the log tail, safe saves, Canon
// frame and event parsing, and the paper names that decide strip printing.
namespace ZendeNo.Tests;

public class RulesTests
{
    [Fact]
    public void SettingsAreSanitizedOnLoad()
    {
        var f = Path.Combine(Paths.Data, "settings.json");
        // Every value here is out of range or of the wrong kind; the footer holds two spaces and
        // 90 x characters.
        File.WriteAllText(f, """{"countdown":0,"stripShots":9,"maxPrints":-1,"idleSeconds":5,"adminPin":"12345","layout":"grid","photoOn":false,"stripOn":false,"eventName":null,"footerText":"  """ + new string('x', 90) + "\"}");
        var s = Settings.Load();
        // Expected: countdown 0 becomes 1, stripShots 9 becomes 4, maxPrints -1 becomes 1,
        // idleSeconds 5 becomes 15, the five-digit PIN becomes 123456, the unknown layout becomes
        // photo, photoOn comes back true, a null event name becomes "", and the footer is cut to
        // 80 characters.
        Assert.Equal((1, 4, 1, 15, "123456", "photo", true, "", 80), (s.Countdown, s.StripShots, s.MaxPrints, s.IdleSeconds, s.AdminPin, s.Layout, s.PhotoOn, s.EventName, s.FooterText.Length));
        File.WriteAllText(f, "{ not json");
        // A file that is not JSON loads the defaults.
        Assert.Equal("Magic Events", Settings.Load().EventName);
        // Deleted so later loads in other tests start from defaults.
        File.Delete(f);
    }

    [Fact]
    public void SafeFolderNames()
    {
        Assert.Equal("Event", Paths.Safe("   "));
        Assert.Equal("Event", Paths.Safe(null!));
        Assert.Equal("a_b", Paths.Safe(" a/b "));
        // Names longer than 60 characters are cut to 60.
        Assert.Equal(60, Paths.Safe(new string('y', 70)).Length);
    }

    [Fact]
    public void LogTailKeepsMatchingLinesInOrderWithinTheBudget()
    {
        var tag = "tail" + Guid.NewGuid().ToString("N")[..6];
        Log.Info("camera", tag + " one");
        Log.Info("print", tag + " skipped");
        Log.Info("camera", tag + " two");
        // The pattern is a regex, so only the two camera lines with this run's tag match; the
        // 10000 budget fits both.
        var t = Log.Tail("camera.*" + tag, 10000).Split('\n');
        Assert.Equal(2, t.Length);
        Assert.EndsWith(tag + " one", t[0]);
        Assert.EndsWith(tag + " two", t[1]);
        // A budget of 5 leaves room for a single line only.
        Assert.Single(Log.Tail("camera.*" + tag, 5).Split('\n'));
        // An unparsable pattern gives an error text instead of throwing.
        Assert.StartsWith("log not readable", Log.Tail("(", 100));
    }

    [Fact]
    public void SafeFileReplacesTheTarget()
    {
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        var target = Path.Combine(dir, "t.json");
        File.WriteAllText(target, "old");
        File.WriteAllText(target + ".tmp", "new");
        SafeFile.Replace(target + ".tmp", target, "test");
        Assert.Equal("new", File.ReadAllText(target));
        // The .tmp file is moved onto the target, not copied.
        Assert.False(File.Exists(target + ".tmp"));
        File.WriteAllText(target + ".tmp", "kept");
        Assert.Throws<DirectoryNotFoundException>(() => SafeFile.Replace(target + ".tmp", Path.Combine(dir, "missing", "t.json"), "test"));   // cannot move: the .tmp stays
        Assert.True(File.Exists(target + ".tmp"));
    }

    [Fact]
    public void CanonFramesAndEvents()
    {
        var jpeg = new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 0xFF, 0xD9 };
        // ExtractJpeg is expected to skip the block of type 2 and return the payload of the type-1
        // block.
        Assert.Equal(jpeg, CanonEos.ExtractJpeg(FakeEos.Block(2, 9, 9, 9).Concat(FakeEos.Block(1, jpeg)).ToArray()));
        Assert.Equal(jpeg, CanonEos.ExtractJpeg(new byte[] { 0, 1 }.Concat(jpeg).Concat(new byte[] { 7 }).ToArray()));   // no blocks: the markers
        // A type-1 block without JPEG markers gives null.
        Assert.Null(CanonEos.ExtractJpeg(FakeEos.Block(1, 1, 2, 3)));

        // ObjectAddedEx payload: the handle goes at byte 0 and the size at byte 12, both written
        // by BitConverter in the machine's byte order.
        var added = new byte[16];
        BitConverter.GetBytes(0x1234u).CopyTo(added, 0);
        BitConverter.GetBytes(5000u).CopyTo(added, 12);
        // An unrelated event, then an object-added event, then the type-0 end record, then a
        // second object-added event that must be ignored.
        var ev = CanonEos.ParseEvents(FakeEos.Block(0xC189, 1, 2, 3, 4).Concat(FakeEos.Block(CanonEos.EV_ObjectAddedEx, added)).Concat(FakeEos.Block(0)).Concat(FakeEos.Block(CanonEos.EV_ObjectAddedEx, added)).ToArray());
        Assert.Equal(2, ev.Count);   // the end record stops the walk
        // An event that is not ObjectAddedEx reports handle and size as 0.
        Assert.Equal((0xC189u, 0u, 0u), (ev[0].Type, ev[0].Handle, ev[0].Size));
        Assert.Equal((CanonEos.EV_ObjectAddedEx, 0x1234u, 5000u), (ev[1].Type, ev[1].Handle, ev[1].Size));
    }

    [Fact]
    public void PaperNamesDecideStripAndMultiUp()
    {
        Assert.True(PrintService.IsStripPaper("PC 2x6"));
        // "(2 cut)" marks strip paper even on a 4x6 sheet.
        Assert.True(PrintService.IsStripPaper("4x6 (2 cut)"));
        Assert.False(PrintService.IsStripPaper("4x6"));
        Assert.True(PrintService.IsMultiUpPaper("(4x6) x2"));
        // The multi-up form needs the "(4x6) x2" shape; a bare size does not count.
        Assert.False(PrintService.IsMultiUpPaper("6x4"));
        Assert.True(PrintService.IsCutPaper("4x6 cut"));
        // "no cut" and "uncut" both count as not cut.
        Assert.False(PrintService.IsCutPaper("4x6 no cut"));
        Assert.False(PrintService.IsCutPaper("uncut 4x6"));
        Assert.False(PrintService.IsCutPaper("Executive"));   // a word that only holds "cut"
    }
}
