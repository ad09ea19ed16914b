using Jalvivik.Common;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Backup;
using Jalvivik.ObjectModule.Restore;
using System;
using System.Collections.Generic;

namespace Jalvivik.BackupRestore
{
    /// <summary>
    /// Restore through the Milero agent: the agent lists and restores the backed-up files in its own UI,
    /// so this client opens that UI rather than running a job itself.
    /// </summary>
    public partial class MileroRestoreClient
    {
        /// <summary>
        /// Opens the agent's restore UI (waiting up to 30 s for it to start). The policy's items are not
        /// passed on: the user picks them in that UI.
        /// </summary>
        public bool ScanNow(RestorePolicy policy, RestoreRequestPacket request, out string jidErr)
        {
            jidErr = string.Empty;
            try
            {
                // With several subscribers, cancel holds the value set by the last handler called,
                // so a cancel asked for by an earlier handler can be overridden.
                if (_onBeforeRestore != null)
                {
                    bool cancel;
                    _onBeforeRestore("MileroRestoreClient.ScanNow", out cancel);
                    if (cancel)
                    {
                        jidErr = "JID_RestoreAborted";
                        return false;
                    }
                }

                if (!CommonHelper.RunMileroUI(30000))
                {
                    Logger.Instance.Error("Milero Restore ScanNow: the agent UI did not start.");
                    jidErr = "JID_InternalError";
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                // An exception from a before-restore handler or from starting the UI also ends
                // here, reported as JID_InternalError rather than JID_RestoreAborted.
                jidErr = "JID_InternalError";
                Logger.Instance.Error("Milero Restore ScanNow Error - " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// The restore runs in the agent's own UI, which the user closes to stop it.
        /// </summary>
        public bool CancelScanNow(string channelid)
        {
            Logger.Instance.Warn("Milero Restore CancelScanNow - the restore runs in the agent UI; nothing to cancel here. channel: " + channelid);
            // False tells the caller that nothing was cancelled.
            return false;
        }

        /// <summary>
        /// The agent does not hand its backed-up items to this client: the list is empty, as for no SDK.
        /// </summary>
        public string GetRecoveryItems(string requestedPath)
        {
            // requestedPath is ignored, and every call gives the serialized empty list.
            return NewtonsoftHelper.SerializesObject(new List<RestoreItem>());
        }

        /// <summary>
        /// The agent takes the machine's proxy settings itself.
        /// </summary>
        public void SetProxySettings()
        {
            Logger.Instance.Trace("Milero Restore SetProxySettings - the agent uses the system proxy settings, nothing to set.");
        }
    }
}
