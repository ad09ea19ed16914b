// Stand-in for the Infrascale agent SDK (SOS.SDK.dll, not served by any registry): SOS.SDK.Contracts.DataContracts.Jobs.Recovery.FileVersionContract.
// One stored version of a file.
using System;

namespace SOS.SDK.Contracts.DataContracts.Jobs.Recovery
{
    public class FileVersionContract
    {
        public DateTime CreatedAt { get; set; }

        public long SizeBytes { get; set; }

        public long FileId { get; set; }

        public long DeltaId { get; set; }
    }
}
