// Stand-in for the Infrascale agent SDK (SOS.SDK.dll, not served by any registry): SOS.SDK.Contracts.DataContracts.Responses.GetApplicationSettingsResponse.
// The agent's settings.
using SOS.SDK.Contracts.DataContracts;

namespace SOS.SDK.Contracts.DataContracts.Responses
{
    public class GetApplicationSettingsResponse
    {
        public InternetSettingsContract InternetSettings { get; set; }
    }
}
