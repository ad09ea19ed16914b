// Stand-in for the Infrascale agent SDK (SOS.SDK.dll, not served by any registry): SOS.SDK.InfrascaleClient.
// The real client reaches the agent over the named pipe given; this one does the agent's work itself in a
// local store folder (see SOS.SDK.Classes.LocalBackupStore), so the address is only kept for the logs.
// With autoConnect true, a call on a client that is not connected connects it first.
using SOS.SDK.Classes;
using SOS.SDK.Contracts.DataContracts;
using SOS.SDK.Contracts.DataContracts.Requests;
using SOS.SDK.Contracts.DataContracts.Responses;
using System;
using System.IO;
using System.ServiceModel;

namespace SOS.SDK
{
    public class InfrascaleClient : IInfrascaleClient
    {
        private readonly string _endpointAddress;
        private readonly bool _autoConnect;

        public InfrascaleClient(string endpointAddress, bool autoConnect)
        {
            _endpointAddress = endpointAddress;
            _autoConnect = autoConnect;
        }

        // The local store's tokens do not expire, so this is never raised.
#pragma warning disable 67
        public event Action<IdentityContract> ServerAuthTokenExpired;
#pragma warning restore 67

        public bool IsConnected { get; private set; }

        public void Connect()
        {
            LocalBackupStore.Open();
            IsConnected = true;
        }

        public void Disconnect()
        {
            IsConnected = false;
        }

        public SignInResponse SignIn(SignInRequest request)
        {
            EnsureConnected();
            var identity = LocalBackupStore.SignIn(request.Credentials);
            return new SignInResponse { Identity = identity, ServerAuthToken = request.Credentials.ServerAuthToken };
        }

        public void SignOut(SignOutRequest request)
        {
            EnsureConnected();
            LocalBackupStore.SignOut(request.Identity);
        }

        public void UpdateServerAuthToken(UpdateServerAuthTokenRequest request)
        {
            EnsureConnected();
            LocalBackupStore.UpdateServerAuthToken(request.AccountLogin, request.NewServerAuthToken);
        }

        public GetAccountInfoResponse GetAccountInfo(GetAccountInfoRequest request)
        {
            EnsureConnected();
            var login = LocalBackupStore.LoginOf(request.Identity);
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(LocalBackupStore.StoreFolder)));
            var used = LocalBackupStore.UsedSpace(login);
            return new GetAccountInfoResponse
            {
                AccountInfo = new AccountInfoContract
                {
                    Login = login,
                    SecurityType = "Standard",
                    AccountSize = used + drive.AvailableFreeSpace,
                    UsedSpace = used,
                    IsBackupBlockedDueToAccountOverQuota = drive.AvailableFreeSpace == 0,
                    CurrentBackupServerName = Environment.MachineName,
                    CurrentUploadServerName = Environment.MachineName
                }
            };
        }

        public void CancelOnlineBackup(CancelOnlineBackupRequest request)
        {
            EnsureConnected();
            var login = LocalBackupStore.LoginOf(request.Identity);
            LocalBackupStore.CancelJobs((id, job) => job.IsBackup && job.Login == login);
        }

        public void CancelJob(CancelJobRequest request)
        {
            EnsureConnected();
            var login = LocalBackupStore.LoginOf(request.Identity);
            LocalBackupStore.CancelJobs((id, job) => id == request.JobId && job.Login == login);
        }

        public void SetInternetSettings(SetInternetSettingsRequest request)
        {
            EnsureConnected();
            LocalBackupStore.SetInternetSettings(LocalBackupStore.LoginOf(request.Identity), request.InternetSettings);
        }

        public GetApplicationSettingsResponse GetApplicationSettings(GetApplicationSettingsRequest request)
        {
            EnsureConnected();
            return new GetApplicationSettingsResponse { InternetSettings = LocalBackupStore.GetInternetSettings(LocalBackupStore.LoginOf(request.Identity)) };
        }

        public GetRecoveryItemsResponse GetRecoveryItems(GetRecoveryItemsRequest request)
        {
            EnsureConnected();
            var login = LocalBackupStore.LoginOf(request.Identity);
            return new GetRecoveryItemsResponse { Items = LocalBackupStore.List(login, request.Path, request.LoadVersions) };
        }

        internal void EnsureConnected()
        {
            if (IsConnected)
            {
                return;
            }
            if (!_autoConnect)
            {
                throw new CommunicationObjectFaultedException("The client is not connected to the backup agent at " + _endpointAddress + ".");
            }
            Connect();
        }
    }
}
