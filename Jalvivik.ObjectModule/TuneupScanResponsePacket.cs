/*
 * Exposes a tuneup scan response as typed accessors over the inherited named-value store. The
 * error constructors give the packet the tuneup scanner-response type, high priority, a Failed
 * result and Completed status; the request-based one first copies every request value. ScanStatus
 * and ScanStatistics are read-only and deserialize JSON on each read. TotalIssues shares the Val
 * key, and GetFeatureType derives a feature from two stored flags.
 */
using System;
using Newtonsoft.Json;
using Jalvivik.Common;
using System.Diagnostics.CodeAnalysis;

namespace Jalvivik.ObjectModule
{
    [ExcludeFromCodeCoverage]
    public class TuneupScanResponsePacket : GenericPacket
    {
        /// <summary>
        /// Adds nothing to the base constructor, so type, sub-type and channel stay whatever the
        /// base sets.
        /// </summary>
        public TuneupScanResponsePacket() : base()
        { }
        public TuneupScanResponsePacket(string channelid, string error)
        {
            Set(Protocol.Tuneup.Type, Protocol.Tuneup.SubTypeScannerResponse, channelid);
            Priority = Protocol.Priority.High;
            Result = Protocol.Result.Failed;
            ErrorMessage = error;
            Status = Protocol.Status.Completed;
        }
        public TuneupScanResponsePacket(GenericPacket requestPacket, string error)
        {
            SetAllValues(requestPacket.GetAllValues());
            Set(Protocol.Tuneup.Type, Protocol.Tuneup.SubTypeScannerResponse, requestPacket.channelid);
            Priority = Protocol.Priority.High;
            Result = Protocol.Result.Failed;
            ErrorMessage = error;
            Status = Protocol.Status.Completed;
        }

        /// <summary>
        /// Read-only; each read deserializes the ScanStatus JSON string again, so changes to the
        /// returned object are not stored back.
        /// </summary>
        public Tuneup.TuneupScanStatus ScanStatus { get { return Jalvivik.Common.NewtonsoftHelper.DeserializeObject<Tuneup.TuneupScanStatus>(GetValue("ScanStatus", "")); } }
        /// <summary>
        /// Stored as the enum's integer; an absent key reads as UnknownCategories.
        /// </summary>
        public Tuneup.ScanCategory ScanCategory { get { return (Tuneup.ScanCategory)GetIntValue("ScanCategory", (int)(Tuneup.ScanCategory.UnknownCategories)); } set { AddIntValue("ScanCategory", (int)value); } }
        public string OverAllProgress { get { return GetValue("OverAllProgress", ""); } set { AddValue("OverAllProgress", value); } }
        public Tuneup.TuneupScanMode ScanMode { get { return (Tuneup.TuneupScanMode)GetIntValue("ScanMode", (int)Tuneup.TuneupScanMode.Scan); } set { AddIntValue("ScanMode", (int)value); } }
        public Tuneup.TuneupScanType ScanType { get { return (Tuneup.TuneupScanType)GetIntValue("ScanType", (int)Tuneup.TuneupScanType.Unknown); } set { AddIntValue("ScanType", (int)value); } }
        /// <summary>
        /// Kept as a string under the shared Val key. For example, Val "12" reads as 12. An absent
        /// key gives "", Convert.ToInt32 throws FormatException, and the getter returns 0.
        /// </summary>
        public Int32 TotalIssues { get { try { return Convert.ToInt32(Val); } catch (Exception) { } return 0; } set { try { Val = value.ToString(); } catch (Exception) { } } }
        /// <summary>
        /// Convert.ToInt32 on an int returns it unchanged; an absent key reads as 0.
        /// </summary>
        public Int32 TotalUpToDate { get { try { return Convert.ToInt32(GetIntValue("TotalUpToDate", 0)); } catch (Exception) { } return 0; } set { try { AddIntValue("TotalUpToDate", value); } catch (Exception) { } } }
        /// <summary>
        /// The key is ScanStats, not the property name, and the value is deserialized again on
        /// every read.
        /// </summary>
        public Tuneup.ScanStatistics ScanStatistics { get { return Jalvivik.Common.NewtonsoftHelper.DeserializeObject<Tuneup.ScanStatistics>(GetValue("ScanStats", "")); } }
        public string ScanID { get { return GetValue("ScanID", ""); } }
        public string Val { get { return GetValue(Protocol.Val, ""); } set { AddValue(Protocol.Val, value); } }

        public bool VulnerabilityScan { get { return GetBooleanValue(Protocol.Tuneup.subTypeVulnerabilityScan, false); } set { AddBooleanValue(Protocol.Tuneup.subTypeVulnerabilityScan, value); } }
        public bool StandAlone { get { return GetBooleanValue("StandAlone", false); } set { AddBooleanValue("StandAlone", value); } }
        /// <summary>
        /// Read-only, with the lower-case key runningScanMode kept apart from ScanMode's key; it
        /// defaults to Scan.
        /// </summary>
        public Tuneup.TuneupScanMode RunningScanMode { get { return (Tuneup.TuneupScanMode)GetIntValue("runningScanMode", (int)Tuneup.TuneupScanMode.Scan); } }

        public string ScanOwnerFeature { get { return GetValue("ScanOwnerFeature", ""); } set { AddValue("ScanOwnerFeature", value.ToString()); } }

        /// <summary>
        /// VulnerabilityScan chooses the vulnerability family over tuneup, and StandAlone chooses
        /// the SA variant. For example, VulnerabilityScan true with StandAlone false gives
        /// VulnerabilityFeature, and both false gives TuneupFeature.
        /// </summary>
        public Net.FeatureType GetFeatureType()
        {
            if (VulnerabilityScan)
                return !StandAlone ? Net.FeatureType.VulnerabilityFeature : Net.FeatureType.VulnerabilitySAFeature;
            else
                return !StandAlone ? Net.FeatureType.TuneupFeature : Net.FeatureType.TuneupSAFeature;
        }
        /// <summary>
        /// An absent key reads as false.
        /// </summary>
        public bool Aborted
        {
            get { return GetBooleanValue("Aborted", false); }
            set { AddBooleanValue("Aborted", value); }
        }
        public string ScanName
        {
            get { return GetValue("ScanName", ""); }
            set { AddValue("ScanName", value); }
        }

    }   // end of class TuneupScanResponsePacket

} // end of namespace
