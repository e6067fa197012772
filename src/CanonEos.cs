/*
 * Drives a Canon EOS body over a PTP transport. Every request passes through one locked helper, so
 * the caller's commands, the event polls and the closing steps never interleave. Start enters
 * remote and event mode and drains stale events. LiveView frames, exposure writes and autofocus
 * are then single requests. Capture presses the shutter and polls events until an object notice
 * with a handle arrives, then downloads that object whole or in parts. Dispose leaves both modes
 * and disposes the transport.
 */
using System.Buffers.Binary;

namespace ZendeNo;

/// <summary>Outcome of one PTP request.</summary>
public sealed record PtpResult(ushort Code, uint[] Params, byte[] Data)
{
    public bool Ok => Code == Ptp.RC_OK;
}

/// <summary>
/// Canon EOS, the subset a booth needs: shutter, events (the new file lands),
/// full-size download, and LiveView.
/// </summary>
public sealed class CanonEos : IDisposable
{
    public const ushort OP_GetObject      = 0x1009;
    public const ushort OP_GetDeviceInfo  = 0x1001;
    public const ushort OP_SetDevicePropValueEx = 0x9110;
    public const ushort OP_SetRemoteMode = 0x9114;
    public const ushort OP_SetEventMode  = 0x9115;
    public const ushort OP_GetEvent      = 0x9116;
    public const ushort OP_TransferComplete = 0x9117;
    public const ushort OP_GetPartialObject = 0x9107;
    public const ushort OP_RemoteRelease    = 0x910F;
    public const ushort OP_GetViewFinderData = 0x9153;
    public const ushort OP_KeepDeviceOn      = 0x911D;  // stops the body sleeping under LiveView
    public const ushort OP_SetPCHDDCapacity  = 0x911A;
    public const ushort OP_DoAf              = 0x9154;

    public const uint EV_ObjectAddedEx = 0xC181;
    public const uint EV_ObjectAddedEx64 = 0xC1A7;  // a second form of the same notice

    // Press and release of the shutter, where the photo is saved, and the
    // EVF settings for LiveView.
    public const ushort OP_RemoteReleaseOn  = 0x9128;
    public const ushort OP_RemoteReleaseOff = 0x9129;
    public const uint PR_CaptureDestination = 0xD11C;
    public const uint PR_EVFOutputDevice    = 0xD1B0;
    public const uint PR_EVFMode = 0xD1B3;
    /// <summary>
    /// Treated like the two object-added notices: ParseEvents reads a handle and size from it, and
    /// WaitForPicture downloads on it.
    /// </summary>
    public const uint EV_RequestObjectTransfer = 0xC186;

    /// <summary>
    /// Owned by this instance: Dispose disposes it after the closing session commands.
    /// </summary>
    readonly IPtpTransport _t;
    public string Name => _t.Name;
    public string? LastError { get; private set; }

    // One transaction at a time between the caller, the event polls and the
    // drain on the way out. SendAndReceive is not reentrant: GetEvents()
    // issued while a Capture() was mid-transaction would swap in its own
    // result, and the losing side would slice bytes that were not its own.
    readonly object _io = new();

    public CanonEos(IPtpTransport t) { _t = t; }

    /// <summary>Whether the body offers this opcode; an empty list means it is not known, so everything is tried.</summary>
    public bool Supports(ushort op) => _t.VendorOpcodes.Count == 0 || _t.VendorOpcodes.Contains(op);

    /// <summary>
    /// Holds _io for the whole Execute call, so no other thread's request can split a request from
    /// its response. Callers pass read: true wherever they go on to use the returned Data.
    /// </summary>
    private PtpResult Execute(ushort op, uint[] args, byte[]? dataOut = null, bool read = false)
    {
        lock (_io) return _t.Execute(op, args, dataOut, read);
    }
    // Exposure properties.
    public const uint PR_Aperture = 0xD101, PR_ShutterSpeed = 0xD102,
                      PR_ISO      = 0xD103, PR_WhiteBalance  = 0xD109;

    /// <summary>One write per property, so a refusal loses only that one.
    /// A busy camera is not treated as a refusal.</summary>
    public void SetProp(uint prop, uint value)
    {
        // The data phase is one 12-byte little-endian record: its own length, then the property
        // code, then the value. For example, PR_ISO = 72 sends 0C 00 00 00, 03 D1 00 00, 48 00 00
        // 00.
        var b = new byte[12];
        BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(0), 12);
        BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(4), prop);
        BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(8), value);
        var r = Execute(OP_SetDevicePropValueEx, Array.Empty<uint>(), b);
        // DeviceBusy is the only non-OK code that returns without throwing. Every other code
        // throws with the property in hex, e.g. "SetProp 0xD103=72: access denied".
        if (!r.Ok && r.Code != Ptp.RC_DeviceBusy) throw new PtpException($"SetProp 0x{prop:X4}={value}", r.Code);
    }

    // Camera property values, in the order the exposure pickers offer them.
    public static readonly uint[] IsoCodes      = { 72, 80, 88, 96, 104, 112, 120 };
    public static readonly uint[] ApertureCodes = { 37, 40, 43, 48, 51, 56, 64 };
    public static readonly uint[] ShutterCodes  = { 104, 107, 109, 112, 115, 117 };

    /// <summary>White balance values in picker order.</summary>
    public static readonly uint[] WhiteBalanceCodes = { 0, 1, 8, 3, 4 };               // auto, daylight, shade, tungsten, fluorescent

    /// <summary>
    /// Out-of-range picker indexes are clamped to the ends instead of throwing: with IsoCodes,
    /// index -1 gives 72 and index 9 gives 120.
    /// </summary>
    static uint Pick(uint[] a, int i) => a[Math.Clamp(i, 0, a.Length - 1)];

    /// <summary>Automatic resets ISO and white balance; manual writes ISO,
    /// aperture, shutter and white balance from the picker indexes.
    /// Returns the names of the settings the camera refused.</summary>
    public List<string> SetExposure(bool manual, int iso, int ap, int sh, int wb)
    {
        var bad = new List<string>();
        // Each write runs in its own try, so a refused setting is logged and collected while the
        // remaining ones are still attempted.
        void Try(string n, uint p, uint v) { try { SetProp(p, v); Log.Info("ptp", $"exposure {n}=0x{v:X2}"); }
                                             catch (Exception e) { bad.Add(n); Log.Info("ptp", $"exposure {n}=0x{v:X2} refused: {e.Message}"); } }
        if (!manual)
        {
            // Automatic mode writes only ISO and white balance, both as 0; aperture and shutter
            // stay as the camera has them.
            Try("iso", PR_ISO, 0);// 0 AUTO
            Try("white balance", PR_WhiteBalance, 0);
            return bad;
        }
        // Writes go in the order ISO, aperture, shutter, white balance, each index through Pick;
        // for example ap = 2 writes 43.
        Try("iso", PR_ISO, Pick(IsoCodes, iso));
        Try("aperture", PR_Aperture, Pick(ApertureCodes, ap));
        Try("shutter", PR_ShutterSpeed, Pick(ShutterCodes, sh));
        Try("white balance", PR_WhiteBalance, Pick(WhiteBalanceCodes, wb));
        return bad;
    }

    public void Start()
    {
        // Remote mode is entered before event mode. Either refusal throws and skips everything
        // after it, including the drain.
        var r = Execute(OP_SetRemoteMode, new uint[] { 1 });
        if (!r.Ok) throw new PtpException("SetRemoteMode", r.Code);
        r = Execute(OP_SetEventMode, new uint[] { 1 });
        if (!r.Ok) throw new PtpException("SetEventMode", r.Code);
        // Polls until one poll returns no events, at most five times, so a camera that keeps
        // reporting cannot stall Start.
        for (int i = 0; i < 5 && PollEvents().Count > 0; i++) { }  // drain anything queued
        // Saving to the computer instead of the card is what hands the photo
        // to this process. A refusal here is only logged: Capture sets it again.
        try { PrepareHostCapture(); } catch (Exception e) { Log.Info("ptp", "host capture setup at start: " + e.Message); }
    }

    /// <summary>The one setting a photo booth needs before the body takes a
    /// photo at all: save it to the computer, not the card. Where the body
    /// offers it, the host's free space is announced as well, so the camera
    /// accepts saving there.</summary>
    public void PrepareHostCapture()
    {
        // A refusal throws through SetProp; Start only logs it, while Capture lets it reach its
        // own caller.
        SetProp(PR_CaptureDestination, 0x00000004);
        if (Supports(OP_SetPCHDDCapacity))
        {
            // The response code is only logged, so a refusal here does not stop the rest of the
            // setup.
            var w = Execute(OP_SetPCHDDCapacity, new uint[] { 0x0FFFFFFF, 0x00001000, 1 });
            Log.Info("ptp", $"SetPCHDDCapacity → 0x{w.Code:X4}");
        }
    }

    /// <summary>LiveView for the kiosk preview.</summary>
    public void StartLiveView()
    {
        // The EVF mode is optional; the output device switch is required.
        try
        {
            SetProp(PR_EVFMode, 1);
        }
        catch (PtpException)
        {
            // Accepted refusal: the camera takes no EVF mode switching.
        }

        // Not wrapped, so a refusal here throws out of StartLiveView after the EVF mode write has
        // already been tried.
        SetProp(PR_EVFOutputDevice, 0x0002);
    }

    /// <summary>Tells the body to stay awake. Returns the response code, or 0
    /// where the body does not offer the command.</summary>
    public ushort KeepOn()
        => !Supports(OP_KeepDeviceOn) ? (ushort)0 : Execute(OP_KeepDeviceOn, Array.Empty<uint>()).Code;

    public void StopLiveView()
    {
        // Switching it off again keeps the camera's screen usable.
        try { SetProp(PR_EVFOutputDevice, 0x0000); }
        catch (Exception) { /* mirrors start */ }
    }

    public byte[]? LiveViewFrame()
    {
        // Busy and not-ready both give null, so a preview loop can simply skip that tick. Other
        // codes throw. A reply with no JPEG in it also gives null through ExtractJpeg.
        var r = Execute(OP_GetViewFinderData, new uint[] { 0x0020_0000, 0, 0 }, null, read: true);
        if (r.Code == Ptp.RC_DeviceBusy || r.Code == Ptp.RC_CANON_NotReady) return null;
        if (!r.Ok) throw new PtpException("GetViewFinderData", r.Code);
        return ExtractJpeg(r.Data);
    }

    /// <summary>Canon frames: size-prefixed blocks of 4-byte size, 4-byte type (1 = JPEG picture) and the data.</summary>
    public static byte[]? ExtractJpeg(byte[] data)
    {
        // size-prefixed blocks: size, type, data
        int p = 0;
        // Walks blocks by their length field. A block shorter than its own 8-byte header, or one
        // running past the buffer, ends the walk. Example: a 20-byte block of type 1 with FF D8 at
        // p+8 returns its 12 data bytes.
        while (p + 8 <= data.Length)
        {
            int len = (int)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(p));
            uint type = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(p + 4));
            if (len < 8 || p + len > data.Length) break;
            // len > 10 keeps the two marker bytes checked at p+8 and p+9 inside the block.
            if (type == 1 && len > 10 && data[p + 8] == 0xFF && data[p + 9] == 0xD8)
                return data.AsSpan(p + 8, len - 8).ToArray();
            p += len;
        }
        // fallback: JPEG delimiters straight from the stream
        int s = data.AsSpan().IndexOf(new byte[] { 0xFF, 0xD8, 0xFF });
        if (s >= 0)
        {
            // Takes the first FF D8 FF as the start and the last FF D9 as the end, both end bytes
            // included: start 4 and end 100 copy 98 bytes.
            int e = data.AsSpan().LastIndexOf(new byte[] { 0xFF, 0xD9 });
            if (e > s) return data.AsSpan(s, e + 2 - s).ToArray();
        }
        // Null when neither the block walk nor the marker search finds a picture.
        return null;
    }

    /// <summary>One Canon event record out of the poll's byte chain.</summary>
    public record EosEvent(uint Type, uint Handle, uint Size, byte[] Raw);

    /// <summary>The pending Canon events. Object notices of at least 24 bytes
    /// carry the handle at 8 and the size at 20.</summary>
    public List<EosEvent> PollEvents()
    {
        // A non-OK reply counts as no events, so the drain loops in Start and Capture stop on an
        // error just as on an empty queue.
        var r = Execute(OP_GetEvent, Array.Empty<uint>(), null, read: true);
        if (!r.Ok) return new();
        return ParseEvents(r.Data);
    }

    public static List<EosEvent> ParseEvents(byte[] d)
    {
        var outEv = new List<EosEvent>();
        int p = 0;
        while (p + 8 <= d.Length)
        {
            int len = (int)BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(p));
            uint type = BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(p + 4));
            // An 8-byte record of type 0 marks the end of the list; broken lengths end the walk as
            // in ExtractJpeg.
            if (len < 8 || p + len > d.Length || (len == 8 && type == 0)) break;
            uint h = 0, sz = 0;
            // Handle and size are read only for the three object notices, and only when the record
            // has at least 24 bytes. Every other record keeps 0 for both, which WaitForPicture
            // ignores.
            if ((type == EV_ObjectAddedEx || type == EV_ObjectAddedEx64 || type == EV_RequestObjectTransfer) && len >= 24)
            { h = BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(p + 8)); sz = BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(p + 20)); }
            // Raw keeps the whole record, header included.
            outEv.Add(new EosEvent(type, h, sz, d.AsSpan(p, len).ToArray()));
            p += len;
        }
        return outEv;
    }

    /// <summary>DoAf, 0x9154, no parameters. False where the body does not
    /// offer it or refuses.</summary>
    public bool Autofocus()
    {
        if (!Supports(OP_DoAf)) { Log.Info("ptp", "DoAf not offered by this body"); return false; }
        var r = Execute(OP_DoAf, Array.Empty<uint>());
        Log.Info("ptp", $"0x9154 DoAf → 0x{r.Code:X4}");
        return r.Ok;
    }

    /// <summary>
    /// One capture. Returns the JPEG as the camera wrote it. Any `released` runs
    /// once, when the picture arrives or the capture ends.
    /// </summary>
    public byte[]? Capture(TimeSpan timeout, Action? released = null, bool prefocused = false)
    {
        // Runs before the try, so a refusal here throws without ever calling released.
        PrepareHostCapture();// the SaveTo switch belongs on the shot, not on the warm-up poll
        // Anything still queued from a previous shot would make us believe the
        // new one already landed.
        for (int i = 0; i < 3 && PollEvents().Count > 0; i++) { }
        // The deadline counts from here, so the presses below use up part of timeout, and the
        // final wait gets what is left.
        var deadline = DateTime.UtcNow + timeout;
        // seen gathers event types across every wait for the timeout log. fired is shared with
        // WaitForPicture so released runs once.
        var seen = new HashSet<string>();
        bool fired = false;
        // Exceptions from released are swallowed so the callback cannot abort a capture in
        // progress. The finally below makes sure it runs even when the capture throws.
        void FireReleased() { if (fired) return; fired = true; if (released != null) { try { released(); } catch { } } }
        try
        {
            if (Supports(OP_RemoteReleaseOn))
            {
                // With prefocus the press is taken without AF first. Otherwise
                // the press focuses; when no picture comes, DoAf and press once
                // more without AF. Every press is followed by release off.
                if (prefocused)
                {
                    Release(OP_RemoteReleaseOn, 3, 1);
                    // Each press gets 2.5 s of event polling. Release off is sent whether or not a
                    // picture came, and a picture returns at once.
                    var r1 = WaitForPicture(TimeSpan.FromMilliseconds(2500), seen, ref fired, FireReleased);
                    ReleaseOff();
                    if (r1 != null) return r1;
                    Log.Info("ptp", "no picture after the prefocused press, press with AF");
                }
                Release(OP_RemoteReleaseOn, 3, 0);
                var r = WaitForPicture(TimeSpan.FromMilliseconds(2500), seen, ref fired, FireReleased);
                ReleaseOff();
                if (r != null) return r;
                Log.Info("ptp", "no picture after the AF press: DoAf, then press without AF");
                // The one-second pause runs only when DoAf reported success.
                if (Autofocus()) Thread.Sleep(1000);
                byte[]? r2 = null;
                // A PtpException from this last press is logged and absorbed, so the final wait
                // below still runs.
                try { Release(OP_RemoteReleaseOn, 3, 1); r2 = WaitForPicture(TimeSpan.FromMilliseconds(1500), seen, ref fired, FireReleased); }
                catch (PtpException e) { Log.Info("ptp", "non-AF press: " + e.Message); }
                ReleaseOff();
                if (r2 != null) return r2;
            }
            else
            {
                // Bodies without the press and release pair get one RemoteRelease, and the picture
                // is then awaited below.
                var r = Execute(OP_RemoteRelease, Array.Empty<uint>());
                if (!r.Ok) throw new PtpException("RemoteRelease", r.Code);
            }

            // Wait out the rest of the timeout, at least 1.5 s, for the
            // picture event; list the events seen when none comes.
            var remaining = deadline - DateTime.UtcNow;
            // Example: a 10 s timeout with 7 s spent leaves a 3 s wait; with 9.5 s spent, the wait
            // is still 1.5 s and runs past the deadline.
            var spin = remaining > TimeSpan.FromMilliseconds(1500) ? remaining : TimeSpan.FromMilliseconds(1500);
            var p = WaitForPicture(spin, seen, ref fired, FireReleased);
            if (p != null) return p;
            Log.Info("ptp", "capture timeout, events seen: " + (seen.Count == 0 ? "none" : string.Join(',', seen)));
            throw new PtpException("The camera did not take the picture. Set the lens switch to MF (or point at something with contrast), the dial on P/Av/M, then Retry", Ptp.RC_GeneralError);
        }
        finally { FireReleased(); }
    }

    /// <summary>Sends a shutter command, with the busy wait the camera asks for.</summary>
    void Release(ushort op, uint p, uint? p2 = null)
    {
        // Up to 20 tries 50 ms apart, about one second of busy replies, before giving up with a
        // busy exception. Any other non-OK code throws at once.
        for (int i = 0; i < 20; i++)
        {
            var r = Execute(op, p2 == null ? new[] { p } : new[] { p, p2.Value });
            Log.Info("ptp", $"0x{op:X4}({p}) → 0x{r.Code:X4}");
            if (r.Ok) return;
            if (r.Code != Ptp.RC_DeviceBusy) throw new PtpException("Shutter", r.Code);
            Thread.Sleep(50);
        }
        throw new PtpException("Shutter (camera busy)", Ptp.RC_DeviceBusy);
    }

    /// <summary>Waits up to `span` for a transfer or a picture event; null on timeout. A file that is not a JPEG ends in a readable exception.</summary>
    private byte[]? WaitForPicture(TimeSpan span, HashSet<string> seen, ref bool fired, Action release)
    {
        // Polls every 60 ms until span runs out. The first object notice with a nonzero handle
        // ends the wait, and released runs before the download starts.
        var until = DateTime.UtcNow + span;
        while (DateTime.UtcNow < until)
        {
            foreach (var ev in PollEvents())
            {
                if (ev.Type != 0) seen.Add($"0x{ev.Type:X4}");
                if ((ev.Type == EV_ObjectAddedEx || ev.Type == EV_RequestObjectTransfer || ev.Type == EV_ObjectAddedEx64) && ev.Handle != 0)
                {
                    release(); fired = true;
                    var jpg = Download(ev.Handle, ev.Size);
                    // Only the first two bytes are checked for the FF D8 start marker. Anything
                    // else throws instead of returning null, so no further press follows it.
                    if (jpg.Length > 3 && jpg[0] == 0xFF && jpg[1] == 0xD8) return jpg;
                    throw new PtpException("The camera sent a RAW file: set image quality to JPEG (L) on the camera", Ptp.RC_GeneralError);
                }
            }
            Thread.Sleep(60);
        }
        return null;
    }

    void ReleaseOff()
    {
        // Failures are logged and swallowed, so a failed release off cannot discard a picture that
        // has already arrived.
        try { Release(OP_RemoteReleaseOff, 3); }
        catch (PtpException e) { Log.Info("ptp", "release off: " + e.Message); }
    }

    /// <summary>Download the picture file; in 1 MiB parts via GetPartialObject where the body offers it.</summary>
    public byte[] Download(uint handle, uint size)
    {
        byte[] jpg;
        // A partial transfer needs a known size. Size 0, or a body without GetPartialObject, falls
        // back to one GetObject.
        if (size > 0 && Supports(OP_GetPartialObject))
        {
            using var ms = new System.IO.MemoryStream((int)size);
            uint offset = 0;
            while (offset < size)
            {
                // Example: size 2,500,000 is read in parts of 1,048,576, 1,048,576 and 402,848
                // bytes at offsets 0, 1,048,576 and 2,097,152.
                uint want = Math.Min(1024 * 1024, size - offset);
                var part = Execute(OP_GetPartialObject, new[] { handle, offset, want }, null, read: true);
                if (!part.Ok) throw new PtpException("GetPartialObject", part.Code);
                // An empty part ends the loop so a camera that stops sending cannot spin it
                // forever; the result is then shorter than size.
                if (part.Data.Length == 0) break;
                ms.Write(part.Data);
                // Advances by what actually arrived, not by want, so a short reply is continued
                // from the right offset.
                offset += (uint)part.Data.Length;
            }
            jpg = ms.ToArray();
        }
        else
        {
            var r = Execute(OP_GetObject, new[] { handle }, null, read: true);
            if (!r.Ok) throw new PtpException("GetObject", r.Code);
            jpg = r.Data;
        }
        // Sent on both paths; its code and any exception are ignored, and the bytes are returned
        // regardless.
        try { Execute(OP_TransferComplete, new[] { handle }); } catch (Exception) { }
        return jpg;
    }

    /// <summary>
    /// End the booth session: LiveView off (or the camera shows its own image again),
    /// remote mode and event mode released, so the dial is usable as a normal
    /// camera dial again afterwards. Every step is best-effort; the camera can already be gone.
    /// </summary>
    public void Dispose()
    {
        try { StopLiveView(); } catch (Exception) { }
        // Event mode is released before remote mode, the reverse of Start. Both share one try, so
        // if the first throws the second is skipped.
        try { Execute(OP_SetEventMode, new uint[] { 0 }); Execute(OP_SetRemoteMode, new uint[] { 0 }); } catch (Exception) { }
        // Disposed last and outside any try, so an exception from the transport reaches the
        // caller.
        _t.Dispose();
    }
}
