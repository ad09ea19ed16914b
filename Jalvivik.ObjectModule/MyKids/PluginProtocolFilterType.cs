using System;

namespace Jalvivik.ObjectModule.MyKids
{
    /// <summary>
    /// Bit flags of the web filter plugin's HTTP/HTTPS filtering; the ProtocolFilterType_None bit
    /// switches the protocol's filtering off while the other bits are kept.
    /// </summary>
    [Flags]
    public enum PluginProtocolFilterType
    {
        /// <summary>
        /// Each value is a single bit so they combine; a new member needs the next power of two.
        /// </summary>
        ProtocolFilterType_BrowserProcesses = 1,
        ProtocolFilterType_AllApplications = 2,
        ProtocolFilterType_None = 4
    }
}
