// Stand-in for the Infrascale agent SDK (SOS.SDK.dll, not served by any registry): SOS.SDK.Contracts.DataContracts.Jobs.Recovery.RecoveryFileContract.
// A backed-up file and its version.

namespace SOS.SDK.Contracts.DataContracts.Jobs.Recovery
{
    public class RecoveryFileContract : RecoveryItemContract
    {
        public FileVersionContract FileVersion { get; set; }
    }
}
