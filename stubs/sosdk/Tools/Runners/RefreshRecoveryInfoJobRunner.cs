// Stand-in for the Infrascale agent SDK (SOS.SDK.dll, not served by any registry):
// SOS.SDK.Tools.Runners.RefreshRecoveryInfoJobRunner. Reloads the list of backed-up items; for the local
// store (see SOS.SDK.Classes.LocalBackupStore) that is reading its index again, which also checks it.
using SOS.SDK.Classes;
using SOS.SDK.Contracts.DataContracts;
using SOS.SDK.Contracts.DataContracts.Enums;
using SOS.SDK.Contracts.DataContracts.Jobs;
using SOS.SDK.Contracts.DataContracts.Jobs.Recovery;
using System;
using System.Threading;

namespace SOS.SDK.Tools.Runners
{
    public class RefreshRecoveryInfoJobRunner
    {
        private readonly IInfrascaleClient _client;
        private readonly Action<RefreshRecoveryInfoJobSessionContract> _started;
        private readonly Action<RefreshRecoveryInfoJobSessionContract> _progress;
        private readonly Action<JobEventsContract> _events;
        private readonly Action<RefreshRecoveryInfoJobSessionContract> _completed;

        public RefreshRecoveryInfoJobRunner(IInfrascaleClient client, Action<RefreshRecoveryInfoJobSessionContract> started, Action<RefreshRecoveryInfoJobSessionContract> progress, Action<JobEventsContract> events, Action<RefreshRecoveryInfoJobSessionContract> completed)
        {
            _client = client;
            _started = started;
            _progress = progress;
            _events = events;
            _completed = completed;
        }

        public void Run(IdentityContract identity, TimeSpan timeout, CancellationToken cancellationToken)
        {
            if (!_client.IsConnected)
            {
                _client.Connect();
            }
            var login = LocalBackupStore.LoginOf(identity);
            var session = new RefreshRecoveryInfoJobSessionContract { JobId = Guid.NewGuid().ToString(), State = SessionStateContract.New };
            JobCallbacks.Raise(_started, session);
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                session.State = SessionStateContract.InProgress;
                var count = LocalBackupStore.ReadIndex(login).Count;
                JobCallbacks.Raise(_progress, session);
                JobCallbacks.Raise(_events, new JobEventsContract
                {
                    JobId = session.JobId,
                    State = session.State,
                    ProgressPercentage = 100,
                    Events = new[] { JobCallbacks.Event(JobEventMessageTypeContract.Information, count + " stored versions listed.") }
                });
                session.State = SessionStateContract.Completed;
            }
            catch (OperationCanceledException)
            {
                session.State = SessionStateContract.Canceled;
            }
            catch (Exception ex)
            {
                session.State = SessionStateContract.Failure;
                session.ErrorMessage = ex.Message;
            }
            JobCallbacks.Raise(_completed, session);
        }
    }
}
