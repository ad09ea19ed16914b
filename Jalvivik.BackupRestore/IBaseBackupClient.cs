using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Backup;
using System.Collections.Generic;

namespace Jalvivik.BackupRestore
{
    /// <summary>
    /// Interface to Base Backup Client 
    /// </summary>
    public interface IBaseBackupClient : IBaseProduct
    {
        ///<summary>
        /// Main entry point of scan now to the back.This call may not return until scan is complete.
        /// </summary>
        /// <param name="policy">The <see cref="BackupPolicy"/> of backup client.</param>
        /// <param name="request">The request packet sent to backup</param>
        /// <param name="jidErr">Error ID that is returned by backup.</param>
        /// <returns>True if scan completes successfully else false.</returns>
        bool ScanNow(BackupPolicy policy, BackupRequestPacket request, out string jidErr);

        /// <summary>
        /// Call to cancel the scan.
        /// </summary>
        /// <param name="channelid">channel id for the operation.</param>
        /// <returns>True if successfully cancels else False</returns>
        bool CancelScanNow(string channelid);

        /// <summary>
        /// Check whether the SDKjob running 
        /// </summary>
        /// <param name="checkIfRunning">Check whether SDKjob is running</param>
        /// <returns>Return true if SDK job running.</returns>
        new bool IsSDKReady(bool checkIfRunning = true);

        /// <summary>
        /// Sets the proxy configuration
        /// </summary>
        void SetProxySettings();

        /// <summary>
        /// Gets statistics from Backup Client
        /// </summary>
        /// <returns>A dictionary containing key-value pairs of statistics</returns>
        Dictionary<string, string> GetStatistics();
    }
}
