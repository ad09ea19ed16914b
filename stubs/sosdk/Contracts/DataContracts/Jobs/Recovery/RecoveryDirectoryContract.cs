// Stand-in for the Infrascale agent SDK (SOS.SDK.dll, not served by any registry): SOS.SDK.Contracts.DataContracts.Jobs.Recovery.RecoveryDirectoryContract.
// A backed-up folder, its content and the number and size of the files under it.
using SOS.SDK.Contracts.DataContracts;

namespace SOS.SDK.Contracts.DataContracts.Jobs.Recovery
{
    public class RecoveryDirectoryContract : RecoveryItemContract
    {
        public RecoveryItemContract[] Children { get; set; }

        public CountAndSizeContract FilesInfo { get; set; }
    }
}
