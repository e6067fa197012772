// The DSLR job: DslrService and CanonEos driven through the camera stand-in (stubs/EosStandIn.cs),
// as ZENDENO_CAMERA has the booth open it, the capture through MainForm's DslrCapture.
using System.Buffers.Binary;

namespace ZendeNo.Tests;

/// <summary>
/// The camera stand-in (stubs/EosStandIn.cs) with what a body may also do: answer busy, never
/// shoot, refuse a setting, or shoot RAW; it records the operations and property writes.
/// </summary>
sealed class FakeEos : EosStandIn
{
    /// <summary>
    /// NeverShoots makes the release succeed without any picture; Disposed records the Dispose
    /// call.
    /// </summary>
    public bool NeverShoots, Disposed;
    /// <summary>
    /// How many release attempts are answered DeviceBusy before the body lets one through; each
    /// busy answer takes one off.
    /// </summary>
    public int Busy;
    /// <summary>
    /// When set, these bytes replace the picture the base takes, to model a body set to RAW.
    /// </summary>
    public byte[]? Raw;
    /// <summary>
    /// Property ids whose writes are refused; a refused write is not recorded in Props.
    /// </summary>
    public readonly HashSet<uint> Refuse = new();
    /// <summary>
    /// Accepted property writes as (property, value) pairs, in the order they came.
    /// </summary>
    public readonly List<(uint, uint)> Props = new();
    /// <summary>
    /// Every opcode received, including ones refused or answered busy below.
    /// </summary>
    public readonly List<ushort> Ops = new();
    public byte[]? Picture => Shot;
    /// <summary>
    /// True while either the base's Remote or Events flag is set.
    /// </summary>
    public bool InSession => Remote || Events;

    public override PtpResult Execute(ushort op, uint[] a, byte[]? dataOut = null, bool readData = false)
    {
        lock (Ops) Ops.Add(op);
        if (op == CanonEos.OP_SetDevicePropValueEx)
        {
            // The write's data block carries the property id at byte 4 and the value at byte 8,
            // both little-endian.
            uint prop = BinaryPrimitives.ReadUInt32LittleEndian(dataOut.AsSpan(4)), v = BinaryPrimitives.ReadUInt32LittleEndian(dataOut.AsSpan(8));
            // Returns before the write reaches the base, so a refused setting never changes state.
            if (Refuse.Contains(prop)) return R(0x200F);
            lock (Props) Props.Add((prop, v));
        }
        // Answered busy before the base runs, so no picture is taken on this attempt.
        if (op == CanonEos.OP_RemoteReleaseOn && Busy > 0) { Busy--; return R(Ptp.RC_DeviceBusy); }
        // An empty result with no picture, so the service waits for a shot that never comes.
        if (op == CanonEos.OP_RemoteReleaseOn && NeverShoots) return R();
        var r = base.Execute(op, a, dataOut, readData);
        // Set after the base has run so the RAW bytes overwrite the picture it just took.
        if (op == CanonEos.OP_RemoteReleaseOn && Raw != null) Shot = Raw;
        return r;
    }

    /// <summary>
    /// Only records the call; the base's Dispose is not run.
    /// </summary>
    public override void Dispose() => Disposed = true;
}

public class DslrTests
{
    /// <summary>
    /// The opener delegate ignores the id and name it is given and always hands back the same fake,
    /// so the test can inspect what the service sent to it.
    /// </summary>
    static async Task<DslrService> Open(FakeEos f)
    {
        var d = new DslrService((id, name) => f);
        Assert.True(await d.Open("usb#1", "Canon EOS Fake"));
        return d;
    }

    [Fact]
    public async Task OpenGivesStatusAndLiveFrames()
    {
        var f = new FakeEos();
        using var d = await Open(f);
        var s = d.Status();
        // Opening is expected to start live view and a camera session together.
        Assert.True((bool)s["open"]! && (bool)s["liveView"]! && f.InSession);
        Assert.Equal(EosStandIn.Model, (string?)s["name"]);
        // epoch counts live-view frames; waiting for 1 and then 3 proves frames keep arriving.
        Assert.True(SpinWait.SpinUntil(() => d.Frame().epoch >= 1, 5000));
        var first = d.Frame().frame!;
        Assert.True(SpinWait.SpinUntil(() => d.Frame().epoch >= 3, 5000));
        // FF D8 is the JPEG start-of-image marker.
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, d.Frame().frame!.Take(2));
        // A later frame is a different array from the first one.
        Assert.NotEqual(first, d.Frame().frame);
    }

    [Fact]
    public void ZendenoCameraListsTheStandInThatTheBoothOpensAndShootsWith()
    {
        // The booth's own service, so this test exercises the path MainForm uses.
        var d = (DslrService)Booth.Get("_dslr")!;
        // With ZENDENO_CAMERA set, ListCameras is expected to list the EosStandIn device.
        Environment.SetEnvironmentVariable("ZENDENO_CAMERA", "1");
        try
        {
            Assert.Equal(EosStandIn.Id, (string?)DslrService.ListCameras().Single()!["id"]);
            Assert.True((bool)Booth.Call("DslrOpen", null, null)!["ok"]!);   // the first one listed, through the default opener
            int released = 0;
            // Counts Released events; the test expects exactly one per capture.
            d.Released += () => Interlocked.Increment(ref released);
            var path = (string)Booth.Call("DslrCapture", new JsonObject { ["event"] = "Dslr Test" })!["path"]!;
            // The capture is expected to be saved in an _originals folder.
            Assert.Equal("_originals", Path.GetFileName(Path.GetDirectoryName(path)));
            // The saved file must decode as an image 3000 pixels wide.
            using (var photo = System.Drawing.Image.FromFile(path)) Assert.Equal(3000, photo.Width);
            Assert.Equal(1, released);
            var epoch = d.Frame().epoch;   // live view runs again after the shot
            // Waits up to five seconds for a frame newer than the one seen right after the shot.
            Assert.True(SpinWait.SpinUntil(() => d.Frame().epoch > epoch, 5000));
        }
        finally { d.Close(); Environment.SetEnvironmentVariable("ZENDENO_CAMERA", null); }
    }

    [Fact]
    public async Task Autofocus()
    {
        var f = new FakeEos();
        using var d = await Open(f);
        Assert.True(await d.Autofocus());
        // Autofocus must send DoAf to the body.
        Assert.Contains(CanonEos.OP_DoAf, f.Ops);
    }

    [Fact]
    public async Task ManualExposureWritesThePicksAndNamesARefusal()
    {
        var f = new FakeEos();
        // Every write of the shutter speed property will be refused.
        f.Refuse.Add(CanonEos.PR_ShutterSpeed);
        using var d = await Open(f);
        var r = await d.SetExposure(true, 2, 1, 0, 4);
        // Only the refused setting is named; the other writes are expected to go through.
        Assert.Equal(new[] { "shutter" }, r["refused"]!.AsArray().Select(x => (string)x!));
        // Locked on the same list Execute locks when it records a write; Subset allows other
        // writes besides these three.
        lock (f.Props)
            Assert.Subset(new HashSet<(uint, uint)>(f.Props), new HashSet<(uint, uint)> { (CanonEos.PR_ISO, 88), (CanonEos.PR_Aperture, 40), (CanonEos.PR_WhiteBalance, 4) });
    }

    [Fact]
    public async Task CloseReleasesTheCamera()
    {
        var f = new FakeEos();
        var d = await Open(f);
        d.Close();
        Assert.False((bool)d.Status()["open"]!);
        Assert.Null(d.Frame().frame);
        // Dispose can come after Close returns, so the test waits up to five seconds for it.
        Assert.True(SpinWait.SpinUntil(() => f.Disposed, 5000));
        // Close is expected to have ended the camera session.
        Assert.False(f.InSession);
    }

    [Fact]
    public void ListAndCameraDiagLeaveWpdAloneOffWindows()
    {
        Assert.Empty(DslrService.ListCameras());   // COM activation would abort the process here
        var diag = Booth.Call("CameraDiag")!;
        Assert.Empty(diag["devices"]!.AsArray());
        // Off Windows the diagnostics report this fixed error instead of touching WPD.
        Assert.Equal("WPD (portable devices) is Windows-only", (string?)diag["wpdError"]);
        Assert.False((bool)diag["denied"]!);
        // The DSLR section is still filled in.
        Assert.NotNull(diag["dslr"]!["open"]);
    }

    [Fact]
    public async Task CaptureWithNoCameraOpenSaysSo()
    {
        // Capture is called before any Open.
        var e = await Assert.ThrowsAsync<InvalidOperationException>(() => new DslrService((id, name) => new FakeEos()).Capture());
        Assert.StartsWith("No camera open", e.Message);
    }

    [Fact]
    public async Task ARawFileAsksForJpeg()
    {
        // These bytes do not start with FF D8, so they are not a JPEG.
        var f = new FakeEos { Raw = System.Text.Encoding.ASCII.GetBytes("II*\0 CR2 raw") };
        using var d = await Open(f);
        // The error is expected to tell the user to switch the camera to JPEG.
        var e = await Assert.ThrowsAsync<PtpException>(() => d.Capture());
        Assert.Contains("set image quality to JPEG", e.Message);
    }

    [Fact]
    public async Task ABusyBodyIsRetried()
    {
        // Five busy answers come first; Capture is expected to keep retrying until the sixth
        // attempt shoots.
        var f = new FakeEos { Busy = 5 };
        using var d = await Open(f);
        var photo = await d.Capture();
        Assert.Equal(f.Picture, photo);
    }

    [Fact]
    public async Task ABodyThatNeverReportsThePictureTimesOut()
    {
        // The release is accepted, but no picture ever turns up.
        var f = new FakeEos { NeverShoots = true };
        using var d = await Open(f);
        var e = await Assert.ThrowsAsync<PtpException>(() => d.Capture());
        // Capture gives up with this message instead of waiting forever.
        Assert.StartsWith("The camera did not take the picture", e.Message);
    }
}
