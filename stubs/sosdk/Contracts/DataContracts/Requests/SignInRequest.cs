// Stand-in for the Infrascale agent SDK (SOS.SDK.dll, not served by any registry): SOS.SDK.Contracts.DataContracts.Requests.SignInRequest.
// Signs an account in.
using SOS.SDK.Contracts.DataContracts;

namespace SOS.SDK.Contracts.DataContracts.Requests
{
    public class SignInRequest
    {
        public CredentialsContract Credentials { get; set; }
    }
}
