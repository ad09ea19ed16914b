// Stand-in for the Infrascale agent SDK (SOS.SDK.dll, not served by any registry): SOS.SDK.Contracts.DataContracts.Responses.GetRecoveryItemsResponse.
// The backed-up items under the requested path.
using SOS.SDK.Contracts.DataContracts.Jobs.Recovery;

namespace SOS.SDK.Contracts.DataContracts.Responses
{
    public class GetRecoveryItemsResponse
    {
        public RecoveryItemContract[] Items { get; set; }
    }
}
