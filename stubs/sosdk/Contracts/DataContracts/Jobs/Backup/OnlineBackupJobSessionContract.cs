// Stand-in for the Infrascale agent SDK (SOS.SDK.dll, not served by any registry): SOS.SDK.Contracts.DataContracts.Jobs.Backup.OnlineBackupJobSessionContract.
// One report of an online backup job.
using SOS.SDK.Contracts.DataContracts.Enums;

namespace SOS.SDK.Contracts.DataContracts.Jobs.Backup
{
    public class OnlineBackupJobSessionContract
    {
        public string JobId { get; set; }

        public SessionStateContract State { get; set; }

        public BackupStatesContract BackupState { get; set; }

        public double ProgressPercentage { get; set; }

        public BackupJobProgressContract Progress { get; set; }

        public BackupFaultReasonResultContract FaultReason { get; set; }

        public string ErrorMessage { get; set; }
    }
}
