/*
 * Turns backup progress packets from a scan channel into ScanEvent lists for the WCF scan client
 * base class. The constructor fixes the request and its feature type: either the packet it is
 * given, or a silent request built from stored backup policies. ScanRequestData serialises that
 * request for sending. Each incoming message goes through InterpretData, which reuses one response
 * packet object and picks one outcome by subtype and status. When a failed completion names
 * another running scan's channel, the client stores it, and ScanChannelId returns that channel
 * from then on.
 */
using System;
using System.Collections.Generic;
using Jalvivik.ObjectModule;
using Jalvivik.Common;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.Backup;


namespace Jalvivik.ManagementConsole.Net.Scanners
{
    public class BackupScanClient : WcfScanClient
    {
        #region Constant and Statics

        /// <summary>
        /// Tags set on ScanEvent.MessageType so consumers can tell plain progress text from an
        /// out-of-quota failure.
        /// </summary>
        public static readonly string MSG_TYPE_BACKUP_TEXT = "msg_type_backupText";
        public static readonly string MSG_TYPE_BACKUP_OUTOFQUOTA = "msg_type_backupOutOfQuota";

        /// <summary>
        /// Keys of the Data dictionary attached to running and completed events; the values are the
        /// completed count, completed size and unchanged count read from the response packet.
        /// </summary>
        public static readonly string DATAKEY_BACKUP_COMPLETED_FILES = "datakey_backupCompletedFiles";
        public static readonly string DATAKEY_BACKUP_COMPLETED_SIZE = "datakey_backupCompletedSize";
        public static readonly string DATAKEY_BACKUP_UNCHANGED_FILES = "datakey_backupUnchangedFiles";

        #endregion Constant and Statics

        #region Members

        /// <summary>
        /// Empty until a failed completion names another running scan's channel; once set,
        /// ScanChannelId returns it instead of the backup request channel.
        /// </summary>
        private string AnotherScanChannelID;
        /// <summary>
        /// One packet object serves every message; InterpretData resets it before parsing each new
        /// one.
        /// </summary>
        readonly BackupResponsePacket _backupResponse = new BackupResponsePacket();
        private readonly BackupRequestPacket _request;
        private readonly FeatureType _featureType;

        #endregion Members

        #region Overrides

        /// <summary>
        /// /// ID of the scan channel to watch. Register for callback on this channel for progress.
        /// </summary>
        public override string ScanChannelId
        {
            get
            {
                // Are we hooking to another scan
                if (!string.IsNullOrEmpty(AnotherScanChannelID))
                {
                    return AnotherScanChannelID;
                }
                // Without a redirect this is the fixed backup request channel, the same value
                // OriginalScanChannelId returns, so the two differ only after another scan was
                // reported.
                return Protocol.Backup.BackupRequestChannelID;
            }
        }

        /// <summary>
        /// ID of the scan channel to watch. Register for callback on this channel for progress.
        /// </summary>
        public override string OriginalScanChannelId
        {
            get { return Protocol.Backup.BackupRequestChannelID; }
        }

        /// <summary>
        /// The featuretype we are interested in.
        /// </summary>
        protected override FeatureType ScanFeatureType
        {
            get { return _featureType; }
        }

        protected override string ScanRequestData
        {
            get
            {
                // The request is fixed in the constructor; this only serialises it each time it is
                // read.
                return _request.ToJson();
            }
        }

        #endregion Overrides

        #region Methods

        /// <summary>
        /// With no packet given, a silent backup request is built from the policies read through
        /// BackupDataAccess and addressed to the backup request channel; a caller-supplied packet
        /// is used as is, including its feature type.
        /// </summary>
        public BackupScanClient(BackupRequestPacket requestPacket = null)
        {
            if (requestPacket == null)
            {
                BackupDataAccess da = new BackupDataAccess();
                var policy = da.GetPolicies();

                _request = new BackupRequestPacket(Protocol.Backup.BackupRequestChannelID)
                {
                    BackupType = BackupType.Silent, // force silent
                };

                _request.SetBackupPolicies(policy);

                // The feature type is resolved through ExManagementConsoleServices from the
                // generic backup feature; _featureType below is copied from this value.
                _request.ScanFeatureType = ExManagementConsoleServices.GetFeatureType(FeatureType.BackupFeature);
            }
            else
            {
                _request = requestPacket;
            }

            // _featureType mirrors the request's ScanFeatureType, so the request decides which
            // feature the base class watches.
            _featureType = _request == null ? 0 : (_request.ScanFeatureType);
        }

        /// <summary>
        /// Returns at least one event per message: keep-alive, activation, running and completed
        /// packets each return early, any other status gives a single Ignore event, and a parse or
        /// read failure is logged and also becomes Ignore.
        /// </summary>
        protected override IEnumerable<ScanEvent> InterpretData(string data)
        {
            List<ScanEvent> scanevents = new List<ScanEvent>();
            try
            {
                // Reset before parsing, because the same packet object held the previous message.
                _backupResponse.Reset();
                _backupResponse.GetPacket(data);

                var message = _backupResponse.DisplayMessage;
                var errorMessage = _backupResponse.ErrorMessage;
                var totalFiles = _backupResponse.TotalFiles;
                var totalSize = _backupResponse.TotalSize;
                var completedFiles = _backupResponse.CompletedFiles;
                var completedSize = _backupResponse.CompletedSize;
                var failedFiles = _backupResponse.FailedFiles;
                var elapsed = _backupResponse.ScanTimeElapsed;
                var isevent = _backupResponse.IsEvent;
                var unChangedFiles = _backupResponse.UnchangedFiles;

                int? percentage = null;
                int tmp;
                // Progress arrives as text such as "45%": the percent sign is stripped and "45"
                // parses to 45; text that doesn't parse leaves percentage null instead of failing
                // the message.
                if (Int32.TryParse(_backupResponse.Progress.Replace("%", String.Empty), out tmp))
                {
                    percentage = tmp;
                }

                // Add the file counts and sizes to data dictionary
                var data1 = new Dictionary<string, object>()
                {
                    {DATAKEY_BACKUP_COMPLETED_FILES, completedFiles},
                    {DATAKEY_BACKUP_COMPLETED_SIZE, completedSize},
                    {DATAKEY_BACKUP_UNCHANGED_FILES, unChangedFiles},

                };

                // This is keep alive message used for connection monitoring
                // UI will surely not timeout because of this
                if (_backupResponse.subtype == Protocol.Backup.SubTypeKeepAlive)
                {
                    scanevents.Add(new ScanEvent()
                    {
                        EventType = ScanEventType.KeepAlive,
                    });
                    return scanevents;
                }

                // A show-yourself request becomes an activate message and nothing else; it is
                // checked before status, so any status on such a packet is not looked at.
                if (_backupResponse.IsSubTypeOf(Protocol.ControlCenter.SubTypeShowYourSelf))
                {
                    scanevents.Add(new ScanEvent()
                    {
                        EventType = ScanEventType.Message,
                        MessageType = MSG_TYPE_ACTIVATE
                    });
                    return scanevents;
                }

                // Check status of the event
                if (_backupResponse.Status == Protocol.Status.Running)
                {
                    // Backup Text messages - Backup progress text
                    if (_backupResponse.IsEvent)
                    {
                        // Event packets during a run carry only progress text; an elapsed time of
                        // 0 is sent as null, so 0 gives no time while 12 gives 12 seconds.
                        scanevents.Add(new ScanEvent()
                            {
                                TimeElapsedInSeconds = elapsed == 0 ? (long?)null : elapsed,
                                EventType = ScanEventType.Message,
                                MessageType = MSG_TYPE_BACKUP_TEXT,
                                Message = message
                            });
                        return scanevents;
                    }

                    // A non-event running packet becomes a Data event with percentage, elapsed
                    // time and the counts dictionary.
                    scanevents.Add(new ScanEvent()
                    {
                        EventType = ScanEventType.Data,
                        Status = ScanStatus.Running,
                        Message = message,
                        ScanPercentage = percentage,
                        TimeElapsedInSeconds = elapsed,
                        Data = data1
                    });

                    return scanevents;
                }

                if (_backupResponse.Status == Protocol.Status.Completed)
                {
                    if (_backupResponse.Result == Protocol.Result.Succeeded)
                    {
                        scanevents.Add(new ScanEvent()
                        {
                            EventType = ScanEventType.Status,
                            Status = ScanStatus.Completed,
                            Result = ScanResult.Success,
                            Message = message,
                            ScanPercentage = percentage,
                            TimeElapsedInSeconds = elapsed,
                            Data = data1
                        });
                    }
                    else
                    {
                        // Dont know if we hit for “another-scan-running” server failure case where scan end with “completed/failure”, with further keep-alive needing to followed by “completed/failure-ended-scan-ack”
                        if (!string.IsNullOrEmpty(_backupResponse.OtherChannelID))
                        {
                            // Two events follow, in this order: an another-scan message with the
                            // service's error text, then a failed completion flagged for recovery.
                            // AnotherScanRunning and AnotherScanChannelID are set before the
                            // events are returned, so anything reading ScanChannelId after this
                            // call gets the other scan's channel.
                            Logger.Instance.Warn($"Should hook to other running scan on channel: {_backupResponse.OtherChannelID}");

                            AnotherScanRunning = true;
                            AnotherScanChannelID = _backupResponse.OtherChannelID;

                            scanevents.Add(new ScanEvent()
                            {
                                EventType = ScanEventType.Message,
                                MessageType = MSG_TYPE_ANOTHER_SCAN,
                                Message = errorMessage
                            });

                            // Finish this scan
                            scanevents.Add(new ScanEvent()
                            {
                                EventType = ScanEventType.Status,
                                Status = ScanStatus.Completed,
                                Result = ScanResult.Failure,
                                TryToRecoverFromFailure = true
                            });

                        }
                        else if (_backupResponse.AccountOutOfQuota)
                        {
                            // Out-of-quota failures keep the progress data and carry
                            // MSG_TYPE_BACKUP_OUTOFQUOTA, which other failures lack.
                            scanevents.Add(new ScanEvent()
                            {
                                EventType = ScanEventType.Status,
                                Status = ScanStatus.Completed,
                                Result = ScanResult.Failure,
                                Message = errorMessage,
                                MessageType = MSG_TYPE_BACKUP_OUTOFQUOTA,
                                ScanPercentage = percentage,
                                TimeElapsedInSeconds = elapsed,
                                Data = data1
                            });
                        }
                        else
                        {
                            // Any other unsuccessful completion reports Aborted when the packet's
                            // Aborted flag is set, otherwise Failure, using the error text instead
                            // of the display message.
                            scanevents.Add(new ScanEvent()
                            {
                                EventType = ScanEventType.Status,
                                Status = ScanStatus.Completed,
                                Result = _backupResponse.Aborted ? ScanResult.Aborted : ScanResult.Failure,
                                Message = errorMessage,
                                ScanPercentage = percentage,
                                TimeElapsedInSeconds = elapsed,
                                Data = data1
                            });
                        }
                    }
                    return scanevents;
                }
                // A status other than Running or Completed, once the subtype checks have passed,
                // gives a single Ignore event.
                scanevents.Add(new ScanEvent()
                {
                    EventType = ScanEventType.Ignore,
                });
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Backup onNewQueueObject Error - " + e.Message);
                scanevents.Add(new ScanEvent()
                {
                    EventType = ScanEventType.Ignore,
                });
            }

            return scanevents;
        }

        #endregion Methods
    }
}
