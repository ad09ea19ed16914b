// Stand-in for the Infrascale agent SDK (SOS.SDK.dll, not served by any registry): SOS.SDK.Contracts.DataContracts.Responses.GetAccountInfoResponse.
// The account's information.
using SOS.SDK.Contracts.DataContracts;

namespace SOS.SDK.Contracts.DataContracts.Responses
{
    public class GetAccountInfoResponse
    {
        public AccountInfoContract AccountInfo { get; set; }
    }
}
