/*
 * Builds the packet that requests a backup. The backup type, policy, feature, scan name and task
 * ID are held as named values on the inherited packet store. GetRequestPacket rebuilds a packet
 * from incoming data, flags scans started from the shell and then records the new requester. The
 * policy travels as a JSON string under the BackupPolicy key: SetBackupPolicies writes it and
 * GetBackupPolicies reads it back.
 */
using System;
using System.Diagnostics.CodeAnalysis;


namespace Jalvivik.ObjectModule
{
    [ExcludeFromCodeCoverage]
    public class BackupRequestPacket : GenericPacket
    {
        /// <summary>
        /// Held only in this field; nothing here writes it into the packet's named values.
        /// </summary>
        private Backup.BackupRequest _backupRequest = null;

        // Convert your data into packet and send it to service
        public static BackupRequestPacket GetRequestPacket(string data, string requestedBy)
        {
            BackupRequestPacket packet = new BackupRequestPacket();
            packet.GetPacket(data);
            // This check must run before ScanRequestedBy is overwritten below, because it reads
            // the requester carried in the incoming data. A request from the shell extension or
            // the shell scheduler gets IsShellScan set to true.
            if (packet.ScanRequestedBy == Protocol.RequestedByShellExtension || packet.ScanRequestedBy == Protocol.RequestedByShellSchedular)
                packet.AddBooleanValue("IsShellScan", true);
            // The incoming requester is replaced by requestedBy, so after this line a shell origin
            // is recorded by IsShellScan.
            packet.ScanRequestedBy = requestedBy;
            return packet;
        }

        public Backup.BackupType BackupType
        {
            // Stored as the enum's integer; an absent key reads back as BackupType.Invalid.
            get { return (Backup.BackupType)GetIntValue("BackupType", (int)Backup.BackupType.Invalid); }
            set { AddIntValue("BackupType", (int)value); }
        }
        /// <summary>
        /// Takes a caller-chosen channel and also marks the packet high priority. The parameterless
        /// constructor uses the fixed request channel and does not set Priority.
        /// </summary>
        public BackupRequestPacket(string channelid)
        {
            Set(Protocol.Backup.Type, Protocol.Backup.SubTypeBackupRequest, channelid);
            Priority = Protocol.Priority.High;
        }
        public BackupRequestPacket()
        {
            Set(Protocol.Backup.Type, Protocol.Backup.SubTypeBackupRequest, Protocol.Backup.BackupRequestChannelID);
        }
        public Backup.BackupRequest BackupRequest { get { return _backupRequest; } set { _backupRequest = value; } }

        /// <summary>
        /// Returns AddValue's result, or false when serialization throws or yields an empty string.
        /// </summary>
        public bool SetBackupPolicies(Backup.BackupPolicy properties)
        {
            try
            {
                string data = Jalvivik.Common.NewtonsoftHelper.SerializesObject(properties);
                if (!string.IsNullOrEmpty(data))
                    return AddValue("BackupPolicy", data);
            }
            catch (Exception ex)
            {
                Jalvivik.Common.Logger.Instance.Error("Error - " + ex.Message);
            }
            return false;
        }
        public Backup.BackupPolicy GetBackupPolicies()
        {
            // When the BackupPolicy key is absent, the empty default string is what gets
            // deserialized.
            return Jalvivik.Common.NewtonsoftHelper.DeserializeObject<Backup.BackupPolicy>(GetValue("BackupPolicy", ""));
        }


        public Net.FeatureType ScanFeatureType
        {
            get
            {
                // The enum is stored by name. A missing key gives an empty string, Enum.Parse
                // throws, and the getter falls back to UnknownFeature.
                try { return (Net.FeatureType)Enum.Parse(typeof(Net.FeatureType), GetValue("ScanFeatureType", "")); }
                catch (Exception) { }
                return Net.FeatureType.UnknownFeature;
            }

            set { AddValue("ScanFeatureType", value.ToString()); }
        }
        public string ScanName
        {
            get { return GetValue("ScanName", ""); }
            set { AddValue("ScanName", value); }
        }
        public string TaskID
        {
            get { return GetValue("TaskID", ""); }
            set { AddValue("TaskID", value); }
        }


    }  // end of class BackupRequestPacket
}  // end of namespace
