// Stand-in for the Infrascale agent SDK (SOS.SDK.dll, not served by any registry): SOS.SDK.Contracts.DataContracts.Jobs.Recovery.RefreshRecoveryInfoJobSessionContract.
// One report of a job that reloads the list of backed-up items.
using SOS.SDK.Contracts.DataContracts.Enums;

namespace SOS.SDK.Contracts.DataContracts.Jobs.Recovery
{
    public class RefreshRecoveryInfoJobSessionContract
    {
        public string JobId { get; set; }

        public SessionStateContract State { get; set; }

        public string ErrorMessage { get; set; }
    }
}
