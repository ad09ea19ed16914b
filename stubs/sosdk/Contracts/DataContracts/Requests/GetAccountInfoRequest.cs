// Stand-in for the Infrascale agent SDK (SOS.SDK.dll, not served by any registry): SOS.SDK.Contracts.DataContracts.Requests.GetAccountInfoRequest.
// Asks for the account's information.
using SOS.SDK.Contracts.DataContracts;

namespace SOS.SDK.Contracts.DataContracts.Requests
{
    public class GetAccountInfoRequest
    {
        public IdentityContract Identity { get; set; }

        public bool Refresh { get; set; }
    }
}
