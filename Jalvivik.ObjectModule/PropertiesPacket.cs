/*
 * Carries the control center's property set on the settings channel as a key/value packet. Flags
 * and strings are read and written directly. Structured values (products, feature lists, alerts,
 * UI policy) are stored as JSON strings and decoded again on each read. Editing an object returned
 * by a getter therefore does not change the packet until it is assigned back through the matching
 * setter. Several members have no setter here, so their values come from whoever filled the
 * packet.
 */
using System;
using System.Collections.Generic;

using Jalvivik.Common;
using Jalvivik.ObjectModule.Backup;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.RoleBased;
using Jalvivik.ObjectModule.UIPolicy;

namespace Jalvivik.ObjectModule
{
    public class PropertiesPacket : GenericPacket
    {
        /// <summary>
        /// Every instance starts addressed to the control center settings channel with the
        /// properties subtype.
        /// </summary>
        public PropertiesPacket() : base()
        {
            this.Set(Protocol.ControlCenter.Type,
                     Protocol.ControlCenter.SubTypeProperties,
                     Protocol.ControlCenter.ControlCenterSettingsChannelID);
        }

        /// <summary>
        /// Reads false when the activation key is absent.
        /// </summary>
        public bool IsActivated()
        {
            return this.GetBooleanValue(Protocol.ControlCenter.IsActivated, false);
        }

        /// <summary>
        /// Any exception while decoding is logged and turned into a null result, so callers get
        /// null rather than an exception.
        /// </summary>
        public UIElementPolicy GetUIElementPolicy()
        {
            try
            {
                return NewtonsoftHelper.DeserializeObject<UIElementPolicy>(this.GetValue("UIElementPolicy", ""), true);
            }
            catch (Exception err)
            {
                Logger.Instance.Error("PropertiesPacket GetUIElementPolicy Error - " + err.Message);
            }
            return null;
        }

        public bool PrerequisitesReady
        {
            get
            {
                return this.GetBooleanValue("PrerequisitesReady", false);
            }
            set
            {
                this.AddBooleanValue("PrerequisitesReady", value);
            }
        }

        public bool InitialQuickScanDone
        {
            get
            {
                return this.GetBooleanValue("InitialQuickScanDone", false);
            }
            set
            {
                this.AddBooleanValue("InitialQuickScanDone", value);
            }
        }

        /// <summary>
        /// The key string is spelled exactly like the property; reader and writer both use this
        /// same literal, so it must stay identical in both accessors.
        /// </summary>
        public bool ShowdAntiVirusSignatureUpdate
        {
            get
            {
                return this.GetBooleanValue("ShowdAntiVirusSignatureUpdate", false);
            }
            set
            {
                this.AddBooleanValue("ShowdAntiVirusSignatureUpdate", value);
            }
        }
        public bool DynamicFeaturesEnabled
        {
            get
            {
                return this.GetBooleanValue("DynamicFeaturesEnabled", false);
            }
            set
            {
                this.AddBooleanValue("DynamicFeaturesEnabled", value);
            }
        }
        /// <summary>
        /// Unlike UnSecuredFeatures and AlertedFeatures, this getter passes an empty string
        /// straight to the deserializer when the key is missing and puts no substitute value in
        /// place.
        /// </summary>
        public Products Products
        {
            get
            {
                return NewtonsoftHelper.DeserializeObject<Products>(this.GetValue("Products", ""), true);
            }
            set
            {
                this.AddValue("Products", NewtonsoftHelper.SerializesObject(value));
            }
        }

        public UnSecuredFeatures UnSecuredFeatures
        {
            get
            {
                string allInfo = this.GetValue("UnSecuredFeatures", "");
                // An absent or empty value gives a default-constructed UnSecuredFeatures instead
                // of decoding.
                if (string.IsNullOrEmpty(allInfo))
                    return new UnSecuredFeatures();
                return NewtonsoftHelper.DeserializeObject<UnSecuredFeatures>(allInfo, true);
            }
            set
            {
                this.AddValue("UnSecuredFeatures", NewtonsoftHelper.SerializesObject(value));
            }
        }

        /// <summary>
        /// The getter decodes the list in the order it was stored; nothing here sorts or filters
        /// it.
        /// </summary>
        public List<FeatureType> LeftMenuBarDisplayFeatures
        {
            get
            {
                return NewtonsoftHelper.DeserializeObject<List<FeatureType>>(this.GetValue("LeftMenuBarDisplayFeatures", ""), true);
            }
            set
            {
                this.AddValue("LeftMenuBarDisplayFeatures", NewtonsoftHelper.SerializesObject(value));
            }
        }

        public List<FeatureType> HomePageDisplayFeatures
        {
            get
            {
                return NewtonsoftHelper.DeserializeObject<List<FeatureType>>(this.GetValue("HomePageDisplayFeatures", ""), true);
            }
            set
            {
                this.AddValue("HomePageDisplayFeatures", NewtonsoftHelper.SerializesObject(value));
            }
        }

        public List<KeyValuePair<FeatureType, List<ReportLine>>> AlertedFeatures
        {
            get
            {
                List<KeyValuePair<FeatureType, List<ReportLine>>> Features = NewtonsoftHelper.DeserializeObject<List<KeyValuePair<FeatureType, List<ReportLine>>>>(this.GetValue("AlertedFeatures", ""), true);
                // A null decode result becomes an empty list, so callers can enumerate without a
                // null check. Each pair maps one feature to its report lines.
                if (Features != null)
                    return Features;
                return new List<KeyValuePair<FeatureType, List<ReportLine>>>();
            }
            set
            {
                this.AddValue("AlertedFeatures", NewtonsoftHelper.SerializesObject(value));
            }
        }

        /// <summary>
        /// Paths are stored as given; an absent key reads back as an empty string.
        /// </summary>
        public string BrandLogoImagePath
        {
            get
            {
                return this.GetValue("BrandLogoImagePath", "");
            }
            set
            {
                this.AddValue("BrandLogoImagePath", value);
            }
        }

        public string ProductLogoImagePath
        {
            get
            {
                return this.GetValue("ProductLogoImagePath", "");
            }
            set
            {
                this.AddValue("ProductLogoImagePath", value);
            }
        }

        /// <summary>
        /// Held as plain text with no format check here; an absent key reads as empty.
        /// </summary>
        public string CEYearQuarter
        {
            get
            {
                return this.GetValue("CEYearQuarter", "");
            }
            set
            {
                this.AddValue("CEYearQuarter", value);
            }
        }

        /// <summary>
        /// Read-only here; false when the key is missing.
        /// </summary>
        public bool IsPendingReboot()
        {
            return this.GetBooleanValue(Protocol.ControlCenter.IsPendingReboot, false);
        }

        /// <summary>
        /// Read-only here. When the key is missing, the default passed in makes it read as
        /// AccessRight.Full.
        /// </summary>
        public RoleBased.RoleBased.AccessRight AccessRights
        {
            get
            {
                return (RoleBased.RoleBased.AccessRight)this.GetIntValue(Protocol.ControlCenter.RoleBasedAccessRights, (int)RoleBased.RoleBased.AccessRight.Full);
            }
        }
        /// <summary>
        /// Stored as the enum's integer; an absent key reads back as BackupSDKType.UnknownSDK.
        /// </summary>
        public BackupSDKType BackupSDKType
        {
            get
            {
                return ((BackupSDKType)this.GetIntValue("BackupSDKType", (int)BackupSDKType.UnknownSDK));
            }
            set
            {
                this.AddIntValue("BackupSDKType", (int)value);
            }
        }
        /// <summary>
        /// Defaults to false when the key is missing.
        /// </summary>
        public bool WSAMode
        {
            get
            {
                return GetBooleanValue("WSAMode", false);
            }
            set
            {
                this.AddBooleanValue("WSAMode", value);
            }
        }

    }
}
