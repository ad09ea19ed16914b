// Stand-in for the Infrascale agent SDK (SOS.SDK.dll, not served by any registry): SOS.SDK.Contracts.DataContracts.Requests.GetRecoveryItemsRequest.
// Lists the backed-up items under a recovery path ("" for the top).
using SOS.SDK.Contracts.DataContracts;

namespace SOS.SDK.Contracts.DataContracts.Requests
{
    public class GetRecoveryItemsRequest
    {
        public IdentityContract Identity { get; set; }

        public string Path { get; set; }

        public bool LoadVersions { get; set; }
    }
}
