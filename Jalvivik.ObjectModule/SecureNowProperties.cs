/*
 * Tracks one feature's run: whether it is running, plus its channel, start time, progress and
 * message. Every property reads and writes under a lock on the instance. Setting Running clears
 * the channel on stop and records the start time on the first start. It also raises
 * _onSecureNowChanges on a separate task. FeatureInstallCallBackItem only holds an installer
 * message and result codes.
 */
using System;

namespace Jalvivik.ObjectModule
{
    /// <summary>
    /// Class describes the SecureNow properties
    /// </summary>
    [Serializable()]
    public class SecureNowProperties
    {
        #region vars

        public delegate void onSecureNowChanges(Net.FeatureType featureType, string message);
        /// <summary>
        /// The attribute keeps subscribers out of binary serialization of this Serializable class.
        /// </summary>
        [field: NonSerialized]
        public event onSecureNowChanges _onSecureNowChanges;

        private Net.FeatureType _featureType;
        private bool _progressSupported;
        private bool _running;
        private bool _fixAllRunning;
        private string _channelID;
        private DateTime _runStartTime;
        private bool _cancled;
        private string _msg;
        private int _progress;
        AVUtils.ScanMode _scanMode;
        #endregion vars

        #region c'-tors
        public SecureNowProperties()
        {
        }

        /// <summary>
        /// Clear runs before SetFeature, so the Running change it makes is checked against a
        /// feature type not yet assigned.
        /// </summary>
        public SecureNowProperties(Net.FeatureType featureType)
        {
            FixAllRunning = false;
            Clear();
            SetFeature(featureType);
        }
        #endregion c'-tors

        #region setters and getters

        public void SetFeature(Net.FeatureType featureType)
        {
            lock (this)
            {
                _featureType = featureType;
            }
        }

        /// <summary>
        /// Copies the object by serializing to JSON and back while holding the lock. Any failure
        /// returns null, so callers must check the result.
        /// </summary>
        public SecureNowProperties Clone()
        {
            try
            {
                lock (this)
                {
                    var ret = Jalvivik.Common.NewtonsoftHelper.DeserializeObject<SecureNowProperties>(Jalvivik.Common.NewtonsoftHelper.SerializesObject(this), true, false);
                    // In a debug environment, a non-empty message on the copy is traced in its
                    // display form.
                    if (LocalConfig.Instance.DebugEnv && String.IsNullOrEmpty(ret.Msg) == false)
                    {
                        Jalvivik.Common.Logger.Instance.Trace("Msg: " + ret.DisplayMsg);
                    }
                    return ret;
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        public string ChannelID
        {
            get { lock (this) { return _channelID; } }
            set { lock (this) { _channelID = value; } }
        }

        public AVUtils.ScanMode ScanMode
        {
            get { lock (this) { return _scanMode; } }
            set { lock (this) { _scanMode = value; } }
        }

        /// <summary>
        /// ChannelID is set first, so Running(true) keeps it. Stopping clears it again whatever was
        /// passed.
        /// </summary>
        public void SetRunning(string channelID, bool running = true)
        {
            ChannelID = channelID;

            Running = running;
        }

        public bool Running
        {
            get { lock (this) { return _running; } }
            set
            {
                lock (this)
                {
                    _running = value;
                    // Stopping clears the channel. Starting clears Cancled but keeps any earlier
                    // start time, so stopping and starting again without Clear keeps the first
                    // start time.
                    _channelID = _running ? _channelID : "";

                    if (_running)
                    {
                        _runStartTime = _runStartTime == DateTime.MinValue ? DateTime.Now : _runStartTime;
                        _cancled = false;
                    }

                    // No event is raised for UnknownFeature. Otherwise the event fires on every
                    // set, even when the value does not change.
                    if (_onSecureNowChanges != null && _featureType != Net.FeatureType.UnknownFeature)
                    {
                        // The handler runs on a separate task so listeners do not run while this
                        // lock is held; the message is copied now so later changes do not reach
                        // it, and a null _msg is passed as an empty string.
                        var handler = _onSecureNowChanges;
                        var featureType = _featureType;
                        var message = _msg ?? String.Empty;
                        var t = new System.Threading.Tasks.Task(() => handler(featureType, message));
                        t.Start();
                    }
                }
            }
        }

        public bool FixAllRunning
        {
            get { lock (this) { return _fixAllRunning; } }
            set { lock (this) { _fixAllRunning = value; } }
        }

        public DateTime RunStartTime
        {
            get { lock (this) { return _runStartTime; } }
            set { lock (this) { _runStartTime = value; } }
        }

        public bool Cancled
        {
            get { lock (this) { return _cancled; } }
            set { lock (this) { _cancled = value; } }
        }

        public bool ProgressSupported
        {
            get { lock (this) { return _progressSupported; } }
            set { lock (this) { _progressSupported = value; } }
        }

        public int Progress
        {
            get { lock (this) { return _progress; } }
            set { lock (this) { _progress = value; } }
        }

        public string Msg
        {
            get { lock (this) { return _msg; } }
            set { lock (this) { _msg = value; } }
        }

        public string DisplayMsg
        {
            get
            {
                lock (this)
                {
                    // String.Copy throws on a null message, so Msg must be non-null before this is
                    // read; Clear leaves it empty. While running with progress supported, Scanning
                    // at progress 40 shows as Scanning: 40%, and at 0 as Scanning...
                    string msg = String.Copy(_msg);
                    if (_running && _progressSupported && !String.IsNullOrEmpty(msg))
                    {
                        if (_progress > 0)
                            msg += string.Format(": {0}%", _progress);
                        else
                            msg += "...";
                    }
                    return msg;
                }
            }
        }

        /// <summary>
        /// Running is set to false through its setter, which can raise the change event. The
        /// message is left empty and ProgressSupported is left true.
        /// </summary>
        public void Clear()
        {
            Running = Cancled = false;
            RunStartTime = DateTime.MinValue;
            Msg = ChannelID = String.Empty;
            Progress = 0;
            ProgressSupported = true;
            _scanMode = AVUtils.ScanMode.scanModeUnknown;
        }
        #endregion setters and getters
    }

    public class FeatureInstallCallBackItem
    {
        public string Message;
        public int InstallerExitCode;
        public bool InstallerReturnCode;

        /// <summary>
        /// The exit code starts at int.MaxValue and the return code at false.
        /// </summary>
        public FeatureInstallCallBackItem()
        {
            InstallerReturnCode = false;
            InstallerExitCode = int.MaxValue;
        }
    }
}
