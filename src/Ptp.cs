/*
 * Holds the response codes the camera class checks and renders any code as text. Known codes get a
 * short phrase and the rest their four-digit hex, so messages read like "Shutter: camera busy".
 */
using System.Buffers.Binary;

namespace ZendeNo;

/// <summary>
/// Shared PTP vocabulary: response codes per ISO 15740, hex rendering for diagnostics.
/// Operation and event codes stay with the class that actually speaks them.
/// </summary>
public static class Ptp
{
    public const ushort RC_OK = 0x2001;
    public const ushort RC_GeneralError = 0x2002;
    public const ushort RC_DeviceBusy = 0x2019;
    public const ushort RC_CANON_NotReady = 0xA102;

    public static string Describe(ushort code) => code switch
    {
        RC_OK => "OK",
        RC_GeneralError => "general error",
        0x2003 => "session not open",
        0x2005 => "operation not supported",
        RC_DeviceBusy => "camera busy",
        RC_CANON_NotReady => "camera not ready",
        0x200F => "access denied",
        _ => $"0x{code:X4}"
    };
}

public sealed class PtpException : Exception
{
    public ushort Code { get; }
    /// <summary>
    /// Code keeps the raw response, so callers can branch on it while the message stays readable.
    /// </summary>
    public PtpException(string what, ushort code) : base($"{what}: {Ptp.Describe(code)}") => Code = code;
}
