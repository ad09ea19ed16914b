// Stand-in for the Infrascale agent SDK (SOS.SDK.dll, not served by any registry): SOS.SDK.Contracts.IInfrascaleSdk.
// The calls the backup agent serves; only those the backup and restore clients make.
using SOS.SDK.Contracts.DataContracts.Requests;
using SOS.SDK.Contracts.DataContracts.Responses;

namespace SOS.SDK.Contracts
{
    public interface IInfrascaleSdk
    {
        SignInResponse SignIn(SignInRequest request);

        void SignOut(SignOutRequest request);

        void UpdateServerAuthToken(UpdateServerAuthTokenRequest request);

        GetAccountInfoResponse GetAccountInfo(GetAccountInfoRequest request);

        void CancelOnlineBackup(CancelOnlineBackupRequest request);

        void CancelJob(CancelJobRequest request);

        void SetInternetSettings(SetInternetSettingsRequest request);

        GetApplicationSettingsResponse GetApplicationSettings(GetApplicationSettingsRequest request);

        GetRecoveryItemsResponse GetRecoveryItems(GetRecoveryItemsRequest request);
    }
}
