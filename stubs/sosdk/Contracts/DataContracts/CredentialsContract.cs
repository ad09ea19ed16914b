// Stand-in for the Infrascale agent SDK (SOS.SDK.dll, not served by any registry): SOS.SDK.Contracts.DataContracts.CredentialsContract.
// Account login and the token the backup server gave for it.

namespace SOS.SDK.Contracts.DataContracts
{
    public class CredentialsContract
    {
        public string Login { get; set; }

        public string ServerAuthToken { get; set; }
    }
}
