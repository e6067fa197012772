/*
 * Stand-in for a Canon EOS body on USB, a device that is not on this machine, nor is WPD, the
 * Windows transport that reaches it. Compiled into the program off Windows only: when the
 * environment variable ZENDENO_CAMERA is set (non-empty), DslrService lists it as one camera and
 * its default opener builds it for that id. It answers the PTP operations CanonEos sends as a body
 * does: remote and event mode, property writes (exposure values are accepted), live-view frames as
 * a type-1 block while the EVF output is on, and after a shutter press an ObjectAddedEx event with
 * the picture's handle and size, the picture then served in parts. Frames and pictures are real
 * JPEGs drawn with System.Drawing, with a counter and the time on them.
 */
using System.Buffers.Binary;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text.Json.Nodes;

namespace ZendeNo;

public partial class DslrService
{
    static bool StandInOn => !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ZENDENO_CAMERA"));

    static partial void ListStandIn(JsonArray cameras)
    {
        if (StandInOn) cameras.Add(new JsonObject { ["id"] = EosStandIn.Id, ["name"] = EosStandIn.Model });
    }

    static partial void OpenStandIn(string id, ref IPtpTransport? camera)
    {
        if (StandInOn && id == EosStandIn.Id) camera = new EosStandIn();
    }
}

public class EosStandIn : IPtpTransport
{
    public const string Id = "usb#canon-eos-stand-in", Model = "Canon EOS stand-in";
    const uint Handle = 0x9001;

    public string Name => Model;
    public ISet<ushort> VendorOpcodes { get; } = new HashSet<ushort>();   // empty: every opcode tried
    protected bool Remote, Events;
    /// <summary>The picture of the last shutter press.</summary>
    protected byte[]? Shot;
    bool _liveView, _pending;
    int _frames, _shots;

    protected static PtpResult R(ushort code = Ptp.RC_OK, byte[]? data = null) => new(code, Array.Empty<uint>(), data ?? Array.Empty<byte>());

    /// <summary>A Canon data block: its length, its type, then the body.</summary>
    public static byte[] Block(uint type, params byte[] body)
    {
        var b = new byte[8 + body.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(b, (uint)b.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(4), type);
        body.CopyTo(b, 8);
        return b;
    }

    static byte[] Jpeg(int w, int h, string text, int n)
    {
        using var bmp = new Bitmap(w, h);
        using (var g = Graphics.FromImage(bmp))
        using (var font = new Font(FontFamily.GenericSansSerif, h / 14f))
        {
            g.Clear(Color.FromArgb(30, 50, 80));
            g.FillEllipse(Brushes.Orange, n * w / 40 % w, h / 3, h / 3, h / 3);
            g.DrawString($"{text} {n}\n{DateTime.Now:HH:mm:ss.fff}", font, Brushes.White, h / 20f, h / 20f);
        }
        using var ms = new MemoryStream();
        bmp.Save(ms, ImageFormat.Jpeg);
        return ms.ToArray();
    }

    public virtual PtpResult Execute(ushort op, uint[] a, byte[]? dataOut = null, bool readData = false)
    {
        if (!Remote && op != CanonEos.OP_SetRemoteMode) return R(0x2003);   // session not open
        switch (op)
        {
            case CanonEos.OP_SetRemoteMode: Remote = a[0] == 1; return R();
            case CanonEos.OP_SetEventMode: Events = a[0] == 1; return R();
            case CanonEos.OP_SetDevicePropValueEx:
                if (BinaryPrimitives.ReadUInt32LittleEndian(dataOut.AsSpan(4)) == CanonEos.PR_EVFOutputDevice)
                    _liveView = BinaryPrimitives.ReadUInt32LittleEndian(dataOut.AsSpan(8)) == 2;
                return R();
            case CanonEos.OP_GetViewFinderData:
                return _liveView ? R(data: Block(1, Jpeg(640, 424, "live view", ++_frames))) : R(Ptp.RC_CANON_NotReady);
            case CanonEos.OP_RemoteReleaseOn:
                Shot = Jpeg(3000, 2000, "photo", ++_shots);
                _pending = true;
                return R();
            case CanonEos.OP_GetEvent:
                if (!Events || !_pending) return R(data: new byte[8]);
                _pending = false;
                var ev = new byte[16];   // handle at 8, size at 20 of the record; the list's end follows
                BinaryPrimitives.WriteUInt32LittleEndian(ev, Handle);
                BinaryPrimitives.WriteUInt32LittleEndian(ev.AsSpan(12), (uint)Shot!.Length);
                return R(data: Block(CanonEos.EV_ObjectAddedEx, ev).Concat(new byte[8]).ToArray());
            case CanonEos.OP_GetPartialObject:
                if (a[0] != Handle || Shot == null) return R(0x2009);   // invalid object handle
                return R(data: Shot.AsSpan((int)a[1], (int)Math.Min(a[2], Shot.Length - a[1])).ToArray());
            case CanonEos.OP_RemoteReleaseOff: case CanonEos.OP_TransferComplete: case CanonEos.OP_KeepDeviceOn:
            case CanonEos.OP_DoAf: case CanonEos.OP_SetPCHDDCapacity:
                return R();
            default: return R(0x2005);   // operation not supported
        }
    }

    public virtual void Dispose() { }
}
