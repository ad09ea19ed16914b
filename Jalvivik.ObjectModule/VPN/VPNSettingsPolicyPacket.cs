/*
 * VPN settings policy carried as a GenericPacket. Each setting is a named value in the packet,
 * read and written through the base class's typed accessors, and the list and object settings are
 * stored as JSON strings. The parameterless constructor stamps the VPN type, the settings subtype
 * and the policies channel, and turns the three network switches on. The string constructor loads
 * everything from a received packet instead. The help URL is not stored in the packet but looked
 * up on each read.
 */
using Newtonsoft.Json;
using Jalvivik.Common;
using Jalvivik.ObjectModule.SupportPageCDLP;
using System.Collections.Generic;
using System.Linq;
namespace Jalvivik.ObjectModule.VPN
{
    public class VPNSettingsPolicyPacket : GenericPacket
    {
        public VPNSettingsPolicyPacket()
        {
            this.Set(Protocol.VPN.Type, Protocol.VPN.SubTypeVPNSettings, Protocol.VPN.VPNPoliciesChannelID);

            WIFIDetectorEnabled = true;
            TrustPrivateNetworks = true;
            TreatUnknownNetworksAsPublic = true;

        }
        /// <summary>
        /// Only the packet text supplies values here; the defaults set by the other constructor are
        /// not applied.
        /// </summary>
        public VPNSettingsPolicyPacket(string packet)
        {
            GetPacket(packet);
        }


        /// <summary>
        /// Values are stored by name, so these key strings must match on every side that reads or
        /// writes this packet.
        /// </summary>
        public bool WIFIDetectorEnabled
        {
            get
            {
                return GetBooleanValue("WIFIDetectorEnabled");
            }
            set
            {
                AddBooleanValue("WIFIDetectorEnabled", value);
            }
        }

        public bool TrustPrivateNetworks
        {
            get
            {
                return GetBooleanValue("TrustPrivateNetworks");
            }
            set
            {
                AddBooleanValue("TrustPrivateNetworks", value);
            }
        }

        public bool TreatUnknownNetworksAsPublic
        {
            get
            {
                return GetBooleanValue("TreatUnknownNetworksAsPublic");
            }
            set
            {
                AddBooleanValue("TreatUnknownNetworksAsPublic", value);
            }
        }


        public int IPCOperationTimeOut
        {
            get
            {
                // 10000 is passed as the fallback for when the packet has no value under this key;
                // the long timeout below uses 25000.
                return GetIntValue("IPCOperationTimeOut", 10000);
            }
            set
            {
                AddIntValue("IPCOperationTimeOut", value);
            }
        }

        public int IPCLongOperationTimeOut
        {
            get
            {
                return GetIntValue("IPCLongOperationTimeOut", 25000);
            }
            set
            {
                AddIntValue("IPCLongOperationTimeOut", value);
            }
        }

        
        public List<CountryCitiesItem> CountriesCities
        {
            get
            {
                // An absent key falls back to a serialized empty list, so the getter yields an
                // empty list. Each read deserializes a new list, so changing the returned list
                // does not change the packet; assign it back through the setter.
                string countriesCitiesJSON = GetValue("CountriesCities", NewtonsoftHelper.SerializesObject(new List<CountryCitiesItem>()));
                List<CountryCitiesItem> countriesCities = NewtonsoftHelper.DeserializeObject<List<CountryCitiesItem>>(countriesCitiesJSON);
                return countriesCities;
            }
            set
            {
                string countriesCitiesJSON = NewtonsoftHelper.SerializesObject(value);
                AddValue("CountriesCities", countriesCitiesJSON);
            }
        }
        
        public Location RecommendedLocation
        {
            get
            {
                // Same pattern as CountriesCities; with no stored value the result is a new
                // Location with null strings and CityID 0.
                string recommendedLocationJSON = GetValue("RecommendedLocation", NewtonsoftHelper.SerializesObject(new Location()));
                Location recommendedLocation = NewtonsoftHelper.DeserializeObject<Location>(recommendedLocationJSON);
                return recommendedLocation;
            }
            set
            {
                string recommendedLocationJSON = NewtonsoftHelper.SerializesObject(value);
                AddValue("RecommendedLocation", recommendedLocationJSON);
            }
        }
        
        public string HowDoIUseTheVPNUrl
        {
            get
            {
                string url = "";
                try
                {
                    // A temporary Product entitled only to VPNFeature is passed in to get that
                    // feature's support properties. First throws when none match, and the catch
                    // leaves url empty.
                    List<FeatureSupportProperties> fsps = ProductSupportHelper.GetFeaturesSupportProperties(new ObjectModule.Net.Product() { EntitledFeatures = { Net.FeatureType.VPNFeature } });
                    url = fsps.Where(x => x.FeatureType == Net.FeatureType.VPNFeature).Select(y => y.URL).First();
                }
                catch
                {

                }
                // A null or empty URL, from either path, falls back to GlobalVar.GENERAL_HELP_URL.
                if (string.IsNullOrEmpty(url))
                {
                    return GlobalVar.GENERAL_HELP_URL;
                }
                return url;
            }
        }
    }
}
