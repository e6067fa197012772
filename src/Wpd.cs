/*
 * Lists portable devices and sends picture-transfer-protocol operations to one of them through the
 * platform's COM device API. List asks the manager for device IDs in two calls: the first gets the
 * count and the second fills a buffer. It then reads three text properties per device in the same
 * way. Transport opens one device by its ID, reads its vendor opcodes once, and runs each
 * operation through SendCommand. A no-data operation takes one command; a data operation takes a
 * start command, one or more data commands sharing the returned context string, and an end command
 * that carries the response.
 */
using System.Runtime.InteropServices;
using System.IO;

namespace ZendeNo;

/// <summary>
/// PTP tunnelled through IPortableDevice (WPD).
///
/// SendCommand carries any opcode (vendor ones included) with 32-bit parameters and
/// data in or out by transfer context.
/// </summary>
public static class Wpd
{
    // ── MTP Guids ──────────────────────────────────────────────────────────
    private static readonly Guid MtpExt = new("4D545058-1A2E-4106-A357-771E0819FC56");
    private static readonly Guid Common = new("F0422A9C-5DC8-4440-B5BD-5DF28835658A");
    private static readonly Guid Client = new("204D9F0C-2292-4080-9F42-40664E70F859");

    /// <summary>
    /// Category and ID together select the command that SendCommand runs, and Send reads
    /// CMD_HRESULT back from each result.
    /// </summary>
    public static readonly PropertyKey CMD_CATEGORY = K(Common, 1001);
    public static readonly PropertyKey CMD_ID       = K(Common, 1002);
    public static readonly PropertyKey CMD_HRESULT  = K(Common, 1003);

    /// <summary>
    /// These keys carry the opcode and parameters in, the response code and parameters out, and the
    /// context, sizes and bytes of each data phase.
    /// </summary>
    public static readonly PropertyKey OP_CODE      = K(MtpExt, 1001);
    public static readonly PropertyKey OP_PARAMS    = K(MtpExt, 1002);
    public static readonly PropertyKey RESP_CODE    = K(MtpExt, 1003);
    public static readonly PropertyKey RESP_PARAMS  = K(MtpExt, 1004);
    public static readonly PropertyKey VENDOR_OPS   = K(MtpExt, 1005);
    public static readonly PropertyKey XFER_CONTEXT = K(MtpExt, 1006);
    public static readonly PropertyKey XFER_TOTAL   = K(MtpExt, 1007);
    public static readonly PropertyKey XFER_TO_READ = K(MtpExt, 1008);
    public static readonly PropertyKey XFER_READ    = K(MtpExt, 1009);
    public static readonly PropertyKey XFER_TO_WRITE = K(MtpExt, 1010);
    public static readonly PropertyKey XFER_WRITTEN = K(MtpExt, 1011);
    public static readonly PropertyKey XFER_DATA    = K(MtpExt, 1012);
    public static readonly PropertyKey XFER_OPTIMAL = K(MtpExt, 1013);

    /// <summary>
    /// These keys are only set in the Transport constructor, on the client information passed to
    /// Open.
    /// </summary>
    private static readonly PropertyKey CLIENT_NAME   = K(Client, 2);
    private static readonly PropertyKey CLIENT_MAJOR  = K(Client, 3);
    private static readonly PropertyKey CLIENT_MINOR  = K(Client, 4);
    private static readonly PropertyKey CLIENT_REV    = K(Client, 5);
    private static readonly PropertyKey CLIENT_QOS    = K(Client, 8);
    private static readonly PropertyKey CLIENT_ACCESS = K(Client, 9);

    /// <summary>
    /// Create instantiates these classes; the one behind CLSID_DeviceFTM provides the
    /// IPortableDevice that Transport opens.
    /// </summary>
    private static readonly Guid CLSID_Manager = new("0af10cec-2ecd-4b92-9581-34f6ae0637f3");
    private static readonly Guid CLSID_DeviceFTM = new("f7c0039a-4762-488a-b4b3-760ef9a1ba9b");
    private static readonly Guid CLSID_Values = new("0c15d503-d017-47ce-9016-7b3f978721cc");
    private static readonly Guid CLSID_PropVarColl = new("08a99e2f-6d6d-4b80-af5a-baf2bcbe4cb9");

    private const ushort VT_UI4 = 19;
    /// <summary>
    /// These command IDs are sent under the MtpExt category. Execute picks NoData, DataToWrite or
    /// DataToRead by its arguments, then uses Read, Write and End for the data phase.
    /// </summary>
    public const uint ID_GET_VENDOR_OPCODES = 11;
    public const uint ID_NO_DATA = 12;
    public const uint ID_DATA_TO_READ = 13;
    public const uint ID_DATA_TO_WRITE = 14;
    public const uint ID_READ = 15;
    public const uint ID_WRITE = 16;
    public const uint ID_END = 17;

    /// <summary>
    /// Passed by ref straight into COM, so the field order must stay GUID then 32-bit ID.
    /// </summary>
    public struct PropertyKey { public Guid fmtid; public uint pid; public PropertyKey(Guid g, uint p) { fmtid = g; pid = p; } }

    private static PropertyKey K(Guid g, uint p) => new(g, p);

    /// <summary>
    /// With throwOnError set to true, a class ID that is not registered throws here rather than
    /// returning null.
    /// </summary>
    private static T Create<T>(Guid clsid) where T : class
        => (T)Activator.CreateInstance(Type.GetTypeFromCLSID(clsid, true)!)!;

    /// <summary>
    /// Any HRESULT with the top bit set is negative and counts as failure. The X8 format prints its
    /// two's-complement bits as eight hex digits.
    /// </summary>
    private static void Check(int hr, string what)
    {
        if (hr < 0) throw new InvalidOperationException($"{what} failed (0x{hr:X8})");
    }

    /// <summary>Devices visible through WPD.</summary>
    public static List<DeviceInfo> List()
    {
        var list = new List<DeviceInfo>();
        var mgr = Create<IPortableDeviceManager>(CLSID_Manager);
        try
        {
            // Refreshing first lets devices plugged in since the last call show up; the return
            // value is ignored.
            mgr.RefreshDeviceList();
            uint count = 0;
            // A zero pointer asks only for the number of devices, which is written into count.
            Check(mgr.GetDevices(IntPtr.Zero, ref count), "GetDevices");
            if (count == 0) return list;
            // One pointer-sized slot for each device ID string.
            var slots = Marshal.AllocCoTaskMem((int)count * IntPtr.Size);
            var ids = new List<string>();
            try
            {
                // Slots start as zero so that slots the second call leaves unfilled are skipped at
                // the null check below.
                for (int i = 0; i < count; i++) Marshal.WriteIntPtr(slots, i * IntPtr.Size, IntPtr.Zero);
                // allocated keeps the slot count, because the second call may change count. Math.Min
                // then keeps the loop inside the buffer.
                uint allocated = count;
                Check(mgr.GetDevices(slots, ref count), "GetDevices");
                for (int i = 0; i < Math.Min(count, allocated); i++)
                {
                    var p = Marshal.ReadIntPtr(slots, i * IntPtr.Size);
                    // Each ID string is copied into managed memory, then its native block is
                    // freed.
                    if (p != IntPtr.Zero) { ids.Add(Marshal.PtrToStringUni(p) ?? ""); Marshal.FreeCoTaskMem(p); }
                }
            }
            finally { Marshal.FreeCoTaskMem(slots); }

            foreach (var id in ids)
            {
                // Uses the same two-call pattern as the ID list. A null buffer returns the needed
                // length in characters, and a length of 0 or over 4096 gives an empty string. The
                // buffer holds need+1 UTF-16 characters, so a need of 12 gives 26 bytes. At most
                // capacity characters are read and trailing nulls are trimmed. Any exception also
                // yields an empty string, so one bad device does not stop the listing.
                string Str(StrGetter fn)
                {
                    try
                    {
                        uint need = 0;
                        fn(id, IntPtr.Zero, ref need);
                        if (need == 0 || need > 4096) return "";
                        var buf = Marshal.AllocCoTaskMem(((int)need + 1) * 2);
                        try
                        {
                            uint capacity = need;
                            var hr = fn(id, buf, ref need);
                            if (hr < 0) return "";
                            var s = Marshal.PtrToStringUni(buf, (int)Math.Min(need, capacity)) ?? "";
                            return s.TrimEnd('\0');
                        }
                        finally { Marshal.FreeCoTaskMem(buf); }
                    }
                    catch { return ""; }
                }
                // Each manager method converts to a StrGetter delegate bound to mgr, so Str can
                // call all three getters the same way.
                list.Add(new DeviceInfo(id, Str(mgr.GetDeviceFriendlyName), Str(mgr.GetDeviceManufacturer), Str(mgr.GetDeviceDescription)));
            }
        }
        finally { Marshal.ReleaseComObject(mgr); }
        // The list is empty when no device is reported, and entries keep the manager's order.
        return list;
    }

    /// <summary>
    /// Id is the device ID string that the Transport constructor passes to Open.
    /// </summary>
    public sealed record DeviceInfo(string Id, string Name, string Manufacturer, string Description);
    /// <summary>
    /// Matches the manager's three string getters: device ID, caller buffer or zero, and length in
    /// characters.
    /// </summary>
    private delegate int StrGetter(string id, IntPtr buf, ref uint len);

    public sealed class Transport : IPtpTransport, IDisposable
    {
        public string Name { get; }
        public ISet<ushort> VendorOpcodes { get; }
        /// <summary>
        /// The Transport owns this device object; Dispose closes and releases it.
        /// </summary>
        private readonly IPortableDevice _dev;

        public Transport(string pnpId, string name)
        {
            Name = name;
            _dev = Create<IPortableDevice>(CLSID_DeviceFTM);
            var clientInfo = Create<IPortableDeviceValues>(CLSID_Values);
            // The return codes of these client-information setters are not checked; only Open is.
            var k = CLIENT_NAME;
            clientInfo.SetStringValue(ref k, "ZendeNo");
            k = CLIENT_MAJOR;
            clientInfo.SetUnsignedIntegerValue(ref k, 1);
            k = CLIENT_MINOR;
            clientInfo.SetUnsignedIntegerValue(ref k, 0);
            k = CLIENT_REV;
            clientInfo.SetUnsignedIntegerValue(ref k, 0);
            k = CLIENT_QOS;
            clientInfo.SetUnsignedIntegerValue(ref k, 0x00020000);
            k = CLIENT_ACCESS;
            clientInfo.SetUnsignedIntegerValue(ref k, 0xC0000000);
            // A failed Open throws from the constructor, so no Transport is returned.
            Check(_dev.Open(pnpId, clientInfo), "Open camera");
            // Read once here, and left empty if the query fails.
            VendorOpcodes = ReadVendorOps();
        }

        /// <summary>
        /// Builds a fresh values bag for each command. The GUID is copied to a local because the
        /// setter needs a ref, which a readonly field cannot give.
        /// </summary>
        private IPortableDeviceValues Cmd(uint id)
        {
            var p = Create<IPortableDeviceValues>(CLSID_Values);
            var k = CMD_CATEGORY;
            var g = MtpExt;
            p.SetGuidValue(ref k, ref g);
            k = CMD_ID;
            p.SetUnsignedIntegerValue(ref k, id);
            return p;
        }

        /// <summary>
        /// Checks two levels of failure: the HRESULT of SendCommand, then CMD_HRESULT inside the
        /// results. If the results lack that key, the command counts as successful.
        /// </summary>
        private IPortableDeviceValues Send(IPortableDeviceValues p, string what)
        {
            Check(_dev.SendCommand(0, p, out var res), what);
            var k = CMD_HRESULT;
            if (res.GetErrorValue(ref k, out int hr) >= 0 && hr < 0)
                throw new InvalidOperationException($"{what} failed (0x{hr:X8})");
            return res;
        }

        /// <summary>
        /// Each returned value is cut to 16 bits, and the set drops duplicates. Any failure is
        /// logged and gives back the codes gathered so far, possibly none.
        /// </summary>
        private HashSet<ushort> ReadVendorOps()
        {
            var set = new HashSet<ushort>();
            try
            {
                var res = Send(Cmd(ID_GET_VENDOR_OPCODES), "vendor opcodes");
                var k = VENDOR_OPS;
                if (res.GetIPortableDevicePropVariantCollectionValue(ref k, out var coll) >= 0)
                {
                    uint n = 0;
                    coll.GetCount(ref n);
                    for (uint i = 0; i < n; i++)
                    {
                        PropVariant pv = default;
                        if (coll.GetAt(i, ref pv) >= 0) set.Add((ushort)pv.ulVal);
                    }
                }
            }
            catch (Exception ex) { Log.Error("wpd.vendorops", ex); }
            return set;
        }

        /// <summary>
        /// The opcode is widened to 32 bits. Parameters go in a collection typed VT_UI4 before the
        /// first Add; an empty args array gives an empty collection.
        /// </summary>
        private void SetOp(IPortableDeviceValues v, ushort op, uint[] args)
        {
            var k = OP_CODE;
            v.SetUnsignedIntegerValue(ref k, op);
            var coll = Create<IPortableDevicePropVariantCollection>(CLSID_PropVarColl);
            coll.ChangeType(VT_UI4);
            foreach (var a in args)
            {
                var pv = new PropVariant { vt = VT_UI4, ulVal = a };
                coll.Add(ref pv);
            }
            k = OP_PARAMS;
            v.SetIPortableDevicePropVariantCollectionValue(ref k, coll);
        }

        /// <summary>
        /// The response code is cut to 16 bits. Response parameters are optional, and a missing or
        /// null collection gives an empty array.
        /// </summary>
        private static PtpResult Response(IPortableDeviceValues r, byte[] data)
        {
            var k = RESP_CODE;
            r.GetUnsignedIntegerValue(ref k, out uint code);
            var pars = new List<uint>();
            k = RESP_PARAMS;
            if (r.GetIPortableDevicePropVariantCollectionValue(ref k, out var coll) >= 0 && coll != null)
            {
                uint n = 0;
                coll.GetCount(ref n);
                for (uint i = 0; i < n; i++)
                {
                    PropVariant pv = default;
                    if (coll.GetAt(i, ref pv) >= 0) pars.Add(pv.ulVal);
                }
            }
            return new PtpResult((ushort)code, pars.ToArray(), data);
        }

        /// <summary>
        /// A non-null dataOut takes precedence over readData, so passing both runs a write and
        /// reads nothing.
        /// </summary>
        public PtpResult Execute(ushort opcode, uint[] args, byte[]? dataOut = null, bool readData = false)
        {
            // Command without a data transfer → NoData
            if (dataOut == null && !readData)
            {
                var p = Cmd(ID_NO_DATA);
                SetOp(p, opcode, args);
                return Response(Send(p, $"PTP 0x{opcode:X4}"), Array.Empty<byte>());
            }

            if (dataOut != null)
            {
                // The full length goes out as a 64-bit total on the start command and as a 32-bit
                // count on the single write command.
                var total = dataOut.Length;
                var p = Cmd(ID_DATA_TO_WRITE);
                SetOp(p, opcode, args);
                var k = XFER_TOTAL;
                p.SetUnsignedLargeIntegerValue(ref k, (ulong)total);
                var res = Send(p, $"PTP 0x{opcode:X4} (write)");
                k = XFER_CONTEXT;
                Check(res.GetStringValue(ref k, out var ctxp), "transfer context");
                // The context string is copied and its native memory freed. The same string then
                // ties the write and the end command to this transfer.
                var ctx = Marshal.PtrToStringUni(ctxp) ?? "";
                Marshal.FreeCoTaskMem(ctxp);

                var w = Cmd(ID_WRITE);
                k = XFER_CONTEXT;
                w.SetStringValue(ref k, ctx);
                k = XFER_TO_WRITE;
                w.SetUnsignedIntegerValue(ref k, (uint)total);
                // The whole payload goes in one Write command; it is not split into chunks.
                SetBuffer(w, XFER_DATA, dataOut);
                Send(w, $"PTP 0x{opcode:X4} write data");
                return End(ctx, opcode, Array.Empty<byte>());
            }
            else
            {
                // The start command sends opcode and parameters; its result gives the context and
                // the total byte count the device will send.
                var p = Cmd(ID_DATA_TO_READ);
                SetOp(p, opcode, args);
                var res = Send(p, $"PTP 0x{opcode:X4} (read)");
                var k = XFER_CONTEXT;
                Check(res.GetStringValue(ref k, out var ctxp), "transfer context");
                var ctx = Marshal.PtrToStringUni(ctxp) ?? "";
                Marshal.FreeCoTaskMem(ctxp);
                k = XFER_TOTAL;
                // With a total of 0 the loop is skipped, and End still closes the transfer with
                // empty data.
                res.GetUnsignedLargeIntegerValue(ref k, out ulong total);

                // Initial capacity is the total capped at 64UL << 20, which is 67,108,864 bytes;
                // larger transfers still grow the stream.
                using var ms = new MemoryStream((int)Math.Min(total, 64UL << 20));
                while ((ulong)ms.Length < total)
                {
                    // Reads go in chunks of at most 4u << 20 bytes. A 10 MiB total is read as 4, 4
                    // and 2 MiB.
                    var want = (uint)Math.Min(total - (ulong)ms.Length, 4u << 20);
                    var r = Cmd(ID_READ);
                    k = XFER_CONTEXT;
                    r.SetStringValue(ref k, ctx);
                    k = XFER_TO_READ;
                    r.SetUnsignedIntegerValue(ref k, want);
                    // A buffer of the wanted size goes in with the Read command; the bytes
                    // returned are taken from the result bag.
                    var buf = new byte[(int)want];
                    SetBuffer(r, XFER_DATA, buf);
                    var rr = Send(r, $"PTP 0x{opcode:X4} read data");
                    k = XFER_DATA;
                    // Stops early if the result has no buffer or it is empty, so the returned data
                    // can be shorter than total.
                    if (rr.GetBufferValue(ref k, out var ptr, out uint got) < 0 || got == 0) break;
                    var chunk = new byte[(int)got];
                    Marshal.Copy(ptr, chunk, 0, (int)got);
                    Marshal.FreeCoTaskMem(ptr);
                    k = XFER_READ;
                    // Keeps the bytes reported as read, capped at the buffer length; if that key
                    // is missing, the whole buffer is kept.
                    uint written = rr.GetUnsignedIntegerValue(ref k, out uint w) >= 0 ? Math.Min(w, got) : got;
                    ms.Write(chunk, 0, (int)written);
                    // A chunk with zero bytes kept ends the loop, which would otherwise repeat the
                    // same request forever.
                    if (written == 0) break;
                }
                // End runs even after an early stop, so the transfer context is always closed on
                // this path.
                return End(ctx, opcode, ms.ToArray());
            }
        }

        /// <summary>
        /// The response code and parameters for a data operation come from this end command's
        /// result, not from the start command.
        /// </summary>
        private PtpResult End(string ctx, ushort opcode, byte[] data)
        {
            var p = Cmd(ID_END);
            var k = XFER_CONTEXT;
            p.SetStringValue(ref k, ctx);
            return Response(Send(p, $"PTP 0x{opcode:X4} end"), data);
        }

        /// <summary>
        /// The array is pinned only during the call, so the garbage collector cannot move it while
        /// native code holds its address.
        /// </summary>
        private static void SetBuffer(IPortableDeviceValues v, PropertyKey key, byte[] data)
        {
            var h = GCHandle.Alloc(data, GCHandleType.Pinned);
            try { v.SetBufferValue(ref key, h.AddrOfPinnedObject(), (uint)data.Length); }
            finally { h.Free(); }
        }

        public void Dispose()
        {
            // Close and release each sit in their own try, so a failing Close still lets the
            // release run. All errors are ignored.
            try { _dev.Close(); } catch { }
            try { Marshal.ReleaseComObject(_dev); } catch { }
        }
    }

    // ── COM interfaces (PortableDeviceFTM; subset) ────────────────────

    [ComImport, Guid("a1567595-4c2f-4574-a6fa-ecef917b9a40"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPortableDeviceManager
    {
        /// <summary>
        /// PreserveSig returns raw HRESULTs instead of throwing. Methods must stay in vtable order,
        /// because COM calls them by position.
        /// </summary>
        [PreserveSig] int GetDevices(IntPtr pPnPDeviceIDs, ref uint pcPnPDeviceIDs);
        [PreserveSig] int RefreshDeviceList();
        [PreserveSig] int GetDeviceFriendlyName([MarshalAs(UnmanagedType.LPWStr)] string id, IntPtr name, ref uint len);
        [PreserveSig] int GetDeviceDescription([MarshalAs(UnmanagedType.LPWStr)] string id, IntPtr desc, ref uint len);
        [PreserveSig] int GetDeviceManufacturer([MarshalAs(UnmanagedType.LPWStr)] string id, IntPtr man, ref uint len);
    }

    [ComImport, Guid("625e2df8-6392-4cf0-9ad1-3cfa5f17775c"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPortableDevice
    {
        /// <summary>
        /// Slot order has to follow the COM interface exactly; reordering these declarations would
        /// make each call land on the wrong method.
        /// </summary>
        [PreserveSig] int Open([MarshalAs(UnmanagedType.LPWStr)] string id, IPortableDeviceValues clientInfo);
        [PreserveSig] int SendCommand(uint flags, IPortableDeviceValues parameters, out IPortableDeviceValues results);
        [PreserveSig] int Content(out IntPtr content);
        [PreserveSig] int Capabilities(out IntPtr caps);
        [PreserveSig] int Cancel();
        [PreserveSig] int Close();
    }

    [ComImport, Guid("89b2e422-4f1b-4316-bcef-a44afea83eb3"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPortableDevicePropVariantCollection
    {
        [PreserveSig] int GetCount(ref uint c);
        [PreserveSig] int GetAt(uint i, ref PropVariant v);
        [PreserveSig] int Add(ref PropVariant v);
        [PreserveSig] int GetVarType(out ushort vt);
        [PreserveSig] int ChangeType(ushort vt);
        [PreserveSig] int Clear();
        [PreserveSig] int RemoveAt(uint i);
    }

    [ComImport, Guid("6848f6f2-3155-4f86-b6f5-263eeeab3143"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPortableDeviceValues
    {
        /// <summary>
        /// Declared in full vtable order up to the collection accessors, so every method used here
        /// hits the right slot.
        /// </summary>
        [PreserveSig] int GetCount(out uint c);
        [PreserveSig] int GetAt(uint i, IntPtr key, IntPtr value);
        [PreserveSig] int SetValue(ref PropertyKey key, ref PropVariant v);
        [PreserveSig] int GetValue(ref PropertyKey key, out PropVariant v);
        [PreserveSig] int SetStringValue(ref PropertyKey key, [MarshalAs(UnmanagedType.LPWStr)] string v);
        [PreserveSig] int GetStringValue(ref PropertyKey key, out IntPtr v);
        [PreserveSig] int SetUnsignedIntegerValue(ref PropertyKey key, uint v);
        [PreserveSig] int GetUnsignedIntegerValue(ref PropertyKey key, out uint v);
        [PreserveSig] int SetSignedIntegerValue(ref PropertyKey key, int v);
        [PreserveSig] int GetSignedIntegerValue(ref PropertyKey key, out int v);
        [PreserveSig] int SetUnsignedLargeIntegerValue(ref PropertyKey key, ulong v);
        [PreserveSig] int GetUnsignedLargeIntegerValue(ref PropertyKey key, out ulong v);
        [PreserveSig] int SetSignedLargeIntegerValue(ref PropertyKey key, long v);
        [PreserveSig] int GetSignedLargeIntegerValue(ref PropertyKey key, out long v);
        [PreserveSig] int SetFloatValue(ref PropertyKey key, float v);
        [PreserveSig] int GetFloatValue(ref PropertyKey key, out float v);
        [PreserveSig] int SetErrorValue(ref PropertyKey key, int v);
        [PreserveSig] int GetErrorValue(ref PropertyKey key, out int v);
        [PreserveSig] int SetKeyValue(ref PropertyKey key, ref PropertyKey v);
        [PreserveSig] int GetKeyValue(ref PropertyKey key, out PropertyKey v);
        [PreserveSig] int SetBoolValue(ref PropertyKey key, int v);
        [PreserveSig] int GetBoolValue(ref PropertyKey key, out int v);
        [PreserveSig] int SetIUnknownValue(ref PropertyKey key, IntPtr v);
        [PreserveSig] int GetIUnknownValue(ref PropertyKey key, out IntPtr v);
        [PreserveSig] int SetGuidValue(ref PropertyKey key, ref Guid v);
        [PreserveSig] int GetGuidValue(ref PropertyKey key, out Guid v);
        [PreserveSig] int SetBufferValue(ref PropertyKey key, IntPtr v, uint cb);
        [PreserveSig] int GetBufferValue(ref PropertyKey key, out IntPtr v, out uint cb);
        [PreserveSig] int SetIPortableDeviceValuesValue(ref PropertyKey key, IPortableDeviceValues v);
        [PreserveSig] int GetIPortableDeviceValuesValue(ref PropertyKey key, out IPortableDeviceValues v);
        [PreserveSig] int SetIPortableDevicePropVariantCollectionValue(ref PropertyKey key, IPortableDevicePropVariantCollection v);
        [PreserveSig] int GetIPortableDevicePropVariantCollectionValue(ref PropertyKey key, out IPortableDevicePropVariantCollection v);
    }

    /// <summary>
    /// Explicit 24-byte layout: the type tag is at offset 0 and the value union at offset 8. ulVal
    /// and ptr overlap there.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    public struct PropVariant
    {
        [FieldOffset(0)] public ushort vt;
        /// <summary>
        /// The only field read here, both for vendor opcodes and for response parameters.
        /// </summary>
        [FieldOffset(8)] public uint ulVal;
        [FieldOffset(8)] public IntPtr ptr;
    }
}
