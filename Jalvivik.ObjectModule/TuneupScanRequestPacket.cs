/*
 * Builds a tuneup scan request whose typed properties read and write fixed keys in the inherited
 * packet store, with mode, type and flags defaulting when absent. Scan options travel as one JSON
 * string under Properties, written by SetScanProperties and read back by GetScanProperties.
 */
using System;

namespace Jalvivik.ObjectModule
{
    public class TuneupScanRequestPacket : GenericPacket
    {
        public Tuneup.TuneupScanMode ScanMode
        {
            // Absent keys fall back to TuneupScanMode.Scan here and
            // TuneupScanType.scanInstalledApps below, and stored integers are cast without range
            // checks.
            get { return (Tuneup.TuneupScanMode)GetIntValue("ScanMode", (int)Tuneup.TuneupScanMode.Scan); }
            set { AddIntValue("ScanMode", (int)value); }
        }

        public Tuneup.TuneupScanType ScanType
        {
            get { return (Tuneup.TuneupScanType)GetIntValue("ScanType", (int)Tuneup.TuneupScanType.scanInstalledApps); }
            set { AddIntValue("ScanType", (int)value); }
        }

        public Boolean VulnerabilityScan
        {
            get { return GetBooleanValue("VulnerabilityScan", false); }
            set { AddBooleanValue("VulnerabilityScan", value); }
        }
        
        public Boolean StandAlone
        {
            get { return GetBooleanValue("StandAlone", false); }
            set { AddBooleanValue("StandAlone", value); }
        }

        public TuneupScanRequestPacket()
        {
            // Writes priority both as a raw value and through the Priority property. Unlike the
            // channel constructor, it sets no type, subtype or channel.
            AddValue(Protocol.Priority.Type, Protocol.Priority.High);
            Priority = Protocol.Priority.High;
        }

        public TuneupScanRequestPacket(string channelid)
        {
            Set(Protocol.Tuneup.Type, Protocol.Tuneup.SubTypeScanRequest, channelid);
            Priority = Protocol.Priority.High;
        }      
       
        public bool SetScanProperties(Tuneup.TuneupProperties properties)
        {
            try
            {
                string Jsonstring = Jalvivik.Common.NewtonsoftHelper.SerializesObject(properties);
                // An empty serialization result is not written.
                if (!string.IsNullOrEmpty(Jsonstring))
                    AddValue("Properties", Jsonstring);

                // VulnerabilityScan mirrors updateVulnerableApps so it can be read without
                // deserializing Properties. A null argument throws inside the try by this line at
                // the latest, so it is logged and false is returned.
                VulnerabilityScan = properties.updateVulnerableApps;

                return true;
            }
            catch (Exception ex)
            {

                Jalvivik.Common.Logger.Instance.Error("Error - " + ex.Message);
            }
            return false;
        }
        public Tuneup.TuneupProperties GetScanProperties()
        {
            // An unset Properties key passes an empty string to the deserializer, so the result
            // then depends on NewtonsoftHelper.
            return Jalvivik.Common.NewtonsoftHelper.DeserializeObject<Tuneup.TuneupProperties>(GetValue("Properties", ""), true);
        }

        public string ScanName
        {
            get { return GetValue("ScanName", ""); }
            set { AddValue("ScanName", value); }
        }

        public String TaskID
        {
            get { return GetValue("TaskID", ""); }
            set { AddValue("TaskID", value); }
        }

        public Boolean HookToExistingScanOnly
        {
            get { return GetBooleanValue("HookToExistingScanOnly", false); }
            set { AddBooleanValue("HookToExistingScanOnly", value); }
        }
    }
}
