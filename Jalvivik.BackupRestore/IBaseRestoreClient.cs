using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Restore;

namespace Jalvivik.BackupRestore
{
    /// <summary>
    /// Interface to Base Restore Client 
    /// </summary>
    public interface IBaseRestoreClient : IBaseProduct
    {
        ///<summary>
        /// Main entry point of scan now to the restore.This call may not return until scan is complete.
        /// </summary>
        /// <param name="policy">The <see cref="RestorePolicy"/> of restore client.</param>
        /// <param name="request">The request packet sent to restore</param>
        /// <param name="jidErr">Error ID that is returned by restore.</param>
        /// <returns>True if scan completes successfully else false.</returns>
        bool ScanNow(RestorePolicy policy, RestoreRequestPacket request, out string jidErr);

        /// <summary>
        /// Call to cancel the scan.
        /// </summary>
        /// <param name="channelid">channel id for the operation.</param>
        /// <returns>True if successfully cancels else False</returns>
        bool CancelScanNow(string channelid);

        /// <summary>
        /// Gets the recovery items from requested path
        /// </summary>
        /// <param name="requestedPath">path on which recovery items needs to be fetched</param>
        string GetRecoveryItems(string requestedPath);
        /// <summary>
        /// Check whether the SDKjob running 
        /// </summary>
        /// <returns>Return true if SDK job running.</returns>
        bool IsSDKReady();

        /// <summary>
        /// Sets the proxy configuration
        /// </summary>
        void SetProxySettings();

    }
}
