namespace Jalvivik.ObjectModule.Restore
{
    /// <summary>
    /// A restore to run with its policy, like Backup.BackupRequest for a backup. The policy is held
    /// by reference.
    /// </summary>
    public class RestoreRequest
    {
        /// <summary>
        /// Public field holding the caller's policy, so later changes to that policy show through
        /// this request.
        /// </summary>
        public RestorePolicy _policy = null;

        public RestoreRequest(RestorePolicy policy)
        {
            this._policy = policy;
        }
    }
}
