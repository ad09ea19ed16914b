// Stand-in for the Infrascale agent SDK (SOS.SDK.dll, not served by any registry): SOS.SDK.Contracts.DataContracts.Jobs.Recovery.RecoveryJobSessionContract.
// One report of a recovery job.
using SOS.SDK.Contracts.DataContracts.Enums;

namespace SOS.SDK.Contracts.DataContracts.Jobs.Recovery
{
    public class RecoveryJobSessionContract
    {
        public string JobId { get; set; }

        public SessionStateContract State { get; set; }

        public double ProgressPercentage { get; set; }

        public RecoveryJobProgressContract Progress { get; set; }

        public string ErrorMessage { get; set; }
    }
}
