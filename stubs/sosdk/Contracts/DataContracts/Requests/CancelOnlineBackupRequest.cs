// Stand-in for the Infrascale agent SDK (SOS.SDK.dll, not served by any registry): SOS.SDK.Contracts.DataContracts.Requests.CancelOnlineBackupRequest.
// Cancels the account's running online backup.
using SOS.SDK.Contracts.DataContracts;

namespace SOS.SDK.Contracts.DataContracts.Requests
{
    public class CancelOnlineBackupRequest
    {
        public IdentityContract Identity { get; set; }
    }
}
