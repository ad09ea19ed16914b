// Stand-in for the Infrascale agent SDK (SOS.SDK.dll, not served by any registry): SOS.SDK.Contracts.DataContracts.Requests.CancelJobRequest.
// Cancels a job by its id.
using SOS.SDK.Contracts.DataContracts;

namespace SOS.SDK.Contracts.DataContracts.Requests
{
    public class CancelJobRequest
    {
        public IdentityContract Identity { get; set; }

        public string JobId { get; set; }
    }
}
