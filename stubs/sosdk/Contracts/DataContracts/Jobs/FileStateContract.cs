// Stand-in for the Infrascale agent SDK (SOS.SDK.dll, not served by any registry): SOS.SDK.Contracts.DataContracts.Jobs.FileStateContract.
// The file a job is working on.

namespace SOS.SDK.Contracts.DataContracts.Jobs
{
    public class FileStateContract
    {
        public string Name { get; set; }

        public string Status { get; set; }

        public long TotalSizeBytes { get; set; }

        public long CompletedSizeBytes { get; set; }
    }
}
