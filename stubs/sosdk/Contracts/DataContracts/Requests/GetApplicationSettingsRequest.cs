// Stand-in for the Infrascale agent SDK (SOS.SDK.dll, not served by any registry): SOS.SDK.Contracts.DataContracts.Requests.GetApplicationSettingsRequest.
// Asks for the agent's settings.
using SOS.SDK.Contracts.DataContracts;

namespace SOS.SDK.Contracts.DataContracts.Requests
{
    public class GetApplicationSettingsRequest
    {
        public IdentityContract Identity { get; set; }
    }
}
