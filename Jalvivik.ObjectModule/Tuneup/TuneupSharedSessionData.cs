/*
 * Keeps the tune-up scan state shared across a session behind a lock on the instance: the channel
 * ID, the current scan request and the feature that owns the scan. Also declares a plain record
 * that describes one running scan.
 */
using Jalvivik.ObjectModule.Common;
using Jalvivik.ObjectModule.Net;

namespace Jalvivik.ObjectModule.Tuneup
{
    public class TuneupSharedSessionData
    {
        private string _channelID = string.Empty;

        private TuneupScanRequestPacket _currentScanReqeust;
        private FeatureType _scanOwnerFeature;

        /// <summary>
        /// Returns the session to its idle values: an empty channel ID, no request and
        /// UnknownFeature. The three writes are separate steps, so a concurrent reader can see some
        /// values reset and others not yet reset.
        /// </summary>
        public void Reset()
        {
            ChannelID = string.Empty;
            CurrentScanReqeust = null;
            _scanOwnerFeature = FeatureType.UnknownFeature;
        }
        public string ChannelID
        {
            get
            {
                lock (this)
                {
                    return _channelID;
                }
            }
            set
            {
                lock (this)
                {
                    _channelID = value;
                }
            }
        }

        public TuneupScanRequestPacket CurrentScanReqeust
        {
            get { lock (this) { return _currentScanReqeust; } }
            set { lock (this) { _currentScanReqeust = value; } }
        }
        public FeatureType ScanOwnerFeature
        {
            get { lock (this) { return _scanOwnerFeature; } }
            set { lock (this) { _scanOwnerFeature = value; } }
        }

    }

    /// <summary>
    /// Plain fields with no locking, unlike TuneupSharedSessionData.
    /// </summary>
    public class RunningScanData
    {
        public FeatureType FeatureType;
        public string Name;
        public int ScanStartTime;
        public TuneupScanMode ScanMode;
        public TuneupScanType ScanType;
        public string ScanID;
        public TaskVisibilityType VisibilityType;
        public uint ScanProgress;
        public bool IsVulnerabilityScan;
    }

}
