// Stand-in for the Infrascale agent SDK (SOS.SDK.dll, not served by any registry): SOS.SDK.Contracts.DataContracts.Requests.SetInternetSettingsRequest.
// Sets the proxy settings.
using SOS.SDK.Contracts.DataContracts;

namespace SOS.SDK.Contracts.DataContracts.Requests
{
    public class SetInternetSettingsRequest
    {
        public IdentityContract Identity { get; set; }

        public InternetSettingsContract InternetSettings { get; set; }
    }
}
