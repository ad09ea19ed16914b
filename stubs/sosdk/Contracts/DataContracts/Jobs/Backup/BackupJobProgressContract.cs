// Stand-in for the Infrascale agent SDK (SOS.SDK.dll, not served by any registry): SOS.SDK.Contracts.DataContracts.Jobs.Backup.BackupJobProgressContract.
// Counters of an online backup job.
using SOS.SDK.Contracts.DataContracts;

namespace SOS.SDK.Contracts.DataContracts.Jobs.Backup
{
    public class BackupJobProgressContract
    {
        public CountAndSizeContract BackupSet { get; set; }

        public CountAndSizeContract Total { get; set; }

        public CountAndSizeContract Uploaded { get; set; }

        public CountAndSizeContract Modified { get; set; }

        public CountAndSizeContract Unchanged { get; set; }

        public CountAndSizeContract Failed { get; set; }

        public FileStateContract[] FileStates { get; set; }
    }
}
