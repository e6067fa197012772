using System;
using System.Collections.Generic;

namespace ZendeNo
{
    /// <summary>
    /// Pluggable transport for PTP commands.
    /// </summary>
    public interface IPtpTransport : IDisposable
    {
        /// <summary>Human-readable transport name for logging.</summary>
        string Name { get; }
        /// <summary>Issue a PTP operation and return the parsed response.</summary>
        PtpResult Execute(ushort opcode, uint[] args, byte[]? dataOut = null, bool readData = false);

        /// <summary>
        /// Set of vendor PTP operation codes this transport knows how to send.
        /// </summary>
        ISet<ushort> VendorOpcodes { get; }
    }
}
