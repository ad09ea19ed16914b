// Stand-in for the Infrascale agent SDK (SOS.SDK.dll, not served by any registry): SOS.SDK.Contracts.DataContracts.InternetSettingsContract.
// Proxy settings the agent uses to reach its server.

namespace SOS.SDK.Contracts.DataContracts
{
    public class InternetSettingsContract
    {
        public bool ProxyEnable { get; set; }

        public string Address { get; set; }

        public ushort Port { get; set; }

        public string User { get; set; }

        public string Password { get; set; }
    }
}
