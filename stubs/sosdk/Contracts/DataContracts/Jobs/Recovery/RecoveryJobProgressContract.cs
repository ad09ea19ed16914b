// Stand-in for the Infrascale agent SDK (SOS.SDK.dll, not served by any registry): SOS.SDK.Contracts.DataContracts.Jobs.Recovery.RecoveryJobProgressContract.
// Counters of a recovery job.
using SOS.SDK.Contracts.DataContracts;

namespace SOS.SDK.Contracts.DataContracts.Jobs.Recovery
{
    public class RecoveryJobProgressContract
    {
        public CountAndSizeContract Total { get; set; }

        public CountAndSizeContract Completed { get; set; }

        public CountAndSizeContract InProgress { get; set; }

        public CountAndSizeContract Failed { get; set; }

        public FileStateContract[] FileStates { get; set; }
    }
}
