// The DSLR job: DslrService and CanonEos driven through a PTP camera stand-in, the capture through
// MainForm's DslrCapture.
using System.Buffers.Binary;

namespace ZendeNo.Tests;

/// <summary>
/// PTP camera stand-in (WPD is Windows-only): answers the Canon operations as an EOS body does:
/// remote and event mode, property writes, live-view frames as a type-1 block, an ObjectAddedEx
/// event after a shutter press and the picture in parts.
/// </summary>
sealed class FakeEos : IPtpTransport
{
    public string Name => "Canon EOS Fake";
    public ISet<ushort> VendorOpcodes { get; } = new HashSet<ushort>();   // empty: every opcode tried
    public byte[] Picture = Jpeg(1_500_000);
    public bool NeverShoots, Remote, Events, Disposed;
    public int Busy;
    public readonly HashSet<uint> Refuse = new();
    public readonly List<(uint, uint)> Props = new();
    public readonly List<ushort> Ops = new();
    bool _shot, _lv;
    byte _n;

    public static byte[] Jpeg(int n) { var b = new byte[n]; b[0] = b[2] = b[n - 2] = 0xFF; b[1] = 0xD8; b[n - 1] = 0xD9; return b; }
    static PtpResult R(ushort code = Ptp.RC_OK, byte[]? data = null) => new(code, Array.Empty<uint>(), data ?? Array.Empty<byte>());
    public static byte[] Block(uint type, params byte[] body)
    {
        var b = new byte[8 + body.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(b, (uint)b.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(4), type);
        body.CopyTo(b, 8);
        return b;
    }

    public PtpResult Execute(ushort op, uint[] a, byte[]? dataOut = null, bool readData = false)
    {
        lock (Ops) Ops.Add(op);
        if (!Remote && op != CanonEos.OP_SetRemoteMode) return R(0x2003);
        switch (op)
        {
            case CanonEos.OP_SetRemoteMode: Remote = a[0] == 1; return R();
            case CanonEos.OP_SetEventMode: Events = a[0] == 1; return R();
            case CanonEos.OP_SetDevicePropValueEx:
                uint prop = BinaryPrimitives.ReadUInt32LittleEndian(dataOut.AsSpan(4)), v = BinaryPrimitives.ReadUInt32LittleEndian(dataOut.AsSpan(8));
                if (Refuse.Contains(prop)) return R(0x200F);
                lock (Props) Props.Add((prop, v));
                if (prop == CanonEos.PR_EVFOutputDevice) _lv = v == 2;
                return R();
            case CanonEos.OP_GetViewFinderData:
                if (!_lv) return R(Ptp.RC_CANON_NotReady);
                var f = Jpeg(64); f[10] = ++_n;
                return R(data: Block(1, f));
            case CanonEos.OP_RemoteReleaseOn:
                if (Busy > 0) { Busy--; return R(Ptp.RC_DeviceBusy); }
                _shot |= !NeverShoots;
                return R();
            case CanonEos.OP_GetEvent:
                if (!Events || !_shot) return R(data: new byte[8]);
                _shot = false;
                var ev = new byte[16];   // handle at 8, size at 20 of the record; the list's end follows
                BinaryPrimitives.WriteUInt32LittleEndian(ev, 0x9001);
                BinaryPrimitives.WriteUInt32LittleEndian(ev.AsSpan(12), (uint)Picture.Length);
                return R(data: Block(CanonEos.EV_ObjectAddedEx, ev).Concat(new byte[8]).ToArray());
            case CanonEos.OP_GetPartialObject:
                return a[0] == 0x9001 ? R(data: Picture.AsSpan((int)a[1], (int)Math.Min(a[2], Picture.Length - a[1])).ToArray()) : R(0x2009);
            case CanonEos.OP_RemoteReleaseOff: case CanonEos.OP_TransferComplete: case CanonEos.OP_KeepDeviceOn:
            case CanonEos.OP_DoAf: case CanonEos.OP_SetPCHDDCapacity:
                return R();
            default: return R(0x2005);
        }
    }

    public void Dispose() => Disposed = true;
}

public class DslrTests
{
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
        Assert.True((bool)s["open"]! && (bool)s["liveView"]! && f.Remote && f.Events);
        Assert.Equal("Canon EOS Fake", (string?)s["name"]);
        Assert.True(SpinWait.SpinUntil(() => d.Frame().epoch >= 3, 5000));
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, d.Frame().frame!.Take(2));
    }

    [Fact]
    public async Task CaptureThroughTheBridgeSavesTheOriginal()
    {
        var f = new FakeEos();
        using var d = await Open(f);
        Booth.Set("_dslr", d);
        int released = 0;
        d.Released += () => Interlocked.Increment(ref released);
        var path = (string)Booth.Call("DslrCapture", new JsonObject { ["event"] = "Dslr Test" })!["path"]!;
        Assert.Equal("_originals", Path.GetFileName(Path.GetDirectoryName(path)));
        Assert.Equal(f.Picture, File.ReadAllBytes(path));
        Assert.Equal(1, released);
        var epoch = d.Frame().epoch;   // live view runs again after the shot
        Assert.True(SpinWait.SpinUntil(() => d.Frame().epoch > epoch, 5000));
    }

    [Fact]
    public async Task Autofocus()
    {
        var f = new FakeEos();
        using var d = await Open(f);
        Assert.True(await d.Autofocus());
        Assert.Contains(CanonEos.OP_DoAf, f.Ops);
    }

    [Fact]
    public async Task ManualExposureWritesThePicksAndNamesARefusal()
    {
        var f = new FakeEos();
        f.Refuse.Add(CanonEos.PR_ShutterSpeed);
        using var d = await Open(f);
        var r = await d.SetExposure(true, 2, 1, 0, 4);
        Assert.Equal(new[] { "shutter" }, r["refused"]!.AsArray().Select(x => (string)x!));
        lock (f.Props)
            Assert.Subset(new HashSet<(uint, uint)>(f.Props), new HashSet<(uint, uint)> { (CanonEos.PR_ISO, 88), (CanonEos.PR_Aperture, 40), (CanonEos.PR_WhiteBalance, 6) });
    }

    [Fact]
    public async Task CloseReleasesTheCamera()
    {
        var f = new FakeEos();
        var d = await Open(f);
        d.Close();
        Assert.False((bool)d.Status()["open"]!);
        Assert.Null(d.Frame().frame);
        Assert.True(SpinWait.SpinUntil(() => f.Disposed, 5000));
        Assert.False(f.Remote || f.Events);
    }

    [Fact]
    public void ListAndCameraDiagLeaveWpdAloneOffWindows()
    {
        Assert.Empty(DslrService.ListCameras());   // COM activation would abort the process here
        var diag = Booth.Call("CameraDiag")!;
        Assert.Empty(diag["devices"]!.AsArray());
        Assert.Equal("WPD (portable devices) is Windows-only", (string?)diag["wpdError"]);
        Assert.False((bool)diag["denied"]!);
        Assert.NotNull(diag["dslr"]!["open"]);
    }

    [Fact]
    public async Task CaptureWithNoCameraOpenSaysSo()
    {
        var e = await Assert.ThrowsAsync<InvalidOperationException>(() => new DslrService((id, name) => new FakeEos()).Capture());
        Assert.StartsWith("No camera open", e.Message);
    }

    [Fact]
    public async Task ARawFileAsksForJpeg()
    {
        var f = new FakeEos { Picture = System.Text.Encoding.ASCII.GetBytes("II*\0 CR2 raw") };
        using var d = await Open(f);
        var e = await Assert.ThrowsAsync<PtpException>(() => d.Capture());
        Assert.Contains("set image quality to JPEG", e.Message);
    }

    [Fact]
    public async Task ABusyBodyIsRetried()
    {
        var f = new FakeEos { Busy = 5 };
        using var d = await Open(f);
        Assert.Equal(f.Picture, await d.Capture());
    }

    [Fact]
    public async Task ABodyThatNeverReportsThePictureTimesOut()
    {
        var f = new FakeEos { NeverShoots = true };
        using var d = await Open(f);
        var e = await Assert.ThrowsAsync<PtpException>(() => d.Capture());
        Assert.StartsWith("The camera did not take the picture", e.Message);
    }
}
