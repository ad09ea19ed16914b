// Stand-in for the Infrascale agent SDK (SOS.SDK.dll, not served by any registry): SOS.SDK.Contracts.DataContracts.IdentityContract.
// A signed-in session of one backup account; passed back on every call.

namespace SOS.SDK.Contracts.DataContracts
{
    public class IdentityContract
    {
        public string Login { get; set; }

        public string SessionToken { get; set; }
    }
}
