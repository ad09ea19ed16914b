/*
 * Holds one device record as two string-to-string dictionaries and exposes typed properties that
 * read and write named keys in them. Identity values such as name, ID, dates, status, type and
 * image URL live in Items; operating-system, product, report and flag values live in Details.
 * Every getter goes through a lookup helper that turns a missing key into an empty string, and
 * every setter goes through a helper that replaces any existing entry. Because the properties are
 * marked JsonIgnore, a Newtonsoft serialization carries the data only through the two
 * dictionaries, so the key strings define the stored form.
 */
using Newtonsoft.Json;
using Jalvivik.ObjectModule.Net;
using System.Collections.Generic;
using System.IO;

using System;

namespace Jalvivik.ObjectModule.Devices
{
    [Serializable]
    public class Device
    {
        /// <summary>
        /// Key strings used by the properties below, such as "DeviceId" and "Url", differ from some
        /// property names, and those keys are what get serialized.
        /// </summary>
        public Dictionary<string, string> Items = new Dictionary<string, string>();
        /// <summary>
        /// Besides the named properties, AddDetail and GetDetail let callers store and read
        /// arbitrary keys here.
        /// </summary>
        public Dictionary<string, string> Details = new Dictionary<string, string>();

        /// <summary>
        /// Returns the Items value for key, or an empty string when the key is absent, since
        /// TryGetValue then sets val to null. A null key or a null Items makes the lookup throw;
        /// the error is logged and an empty string is returned, so callers never get null.
        /// </summary>
        private string _getResult(string key)
        {
            string val = string.Empty;
            try
            {
                Items.TryGetValue(key, out val);
            }
            catch (Exception ex)
            {
                Jalvivik.Common.Logger.Instance.Error(string.Format("Devices _getResultValue error - key:{0} , Error:{1}", 
                    key ?? "Empty", ex.Message), false);
            }
            return val ?? "";
        }

        /// <summary>
        /// Same lookup as _getResult, run against Details.
        /// </summary>
        private string _getDetail(string key)
        {
            string val = string.Empty;
            try
            {
                Details.TryGetValue(key, out val);
            }
            catch (Exception ex)
            {
                Jalvivik.Common.Logger.Instance.Error(string.Format("Devices _getDetailValue error - key:{0} , Error:{1}",
                    key ?? "Empty", ex.Message), false);
            }
            return val ?? "";
        }


        /// <summary>
        /// Overwrites key in Items by removing any existing entry before adding; Remove on an
        /// absent key just returns false. Exceptions from either step, such as a null key, are
        /// swallowed without logging, so the call then has no effect.
        /// </summary>
        private void _setResult(string key, string val)
        {
            try
            {
                Items.Remove(key);
            }
            catch (Exception)
            {
                
            }
            try
            {
                Items.Add(key, val);
            }
            catch (Exception)
            {
                
            }
        }

        /// <summary>
        /// Details counterpart of _setResult, with the same silent handling of failures.
        /// </summary>
        private void _setDetail(string key, string val)
        {
            try
            {
                Details.Remove(key);
            }
            catch (Exception)
            {

            }
            try
            {
                Details.Add(key, val);
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// The null-conditional calls cover either public field having been set to null.
        /// </summary>
        public void Clear()
        {
            Items?.Clear();
            Details?.Clear();
        }

        [JsonIgnore]
        public string Name
        {
            get
            {
                return _getResult("Name");
            }
            set
            {
                _setResult("Name", value);
            }
        }

        [JsonIgnore]
        public string DeviceID
        {
            get
            {
                return _getResult("DeviceId");
            }
            set
            {
                _setResult("DeviceId", value);
            }
        }

        [JsonIgnore]
        public string CreatedDate
        {
            get
            {
                return _getResult("CreatedDate");
            }
            set
            {
                _setResult("CreatedDate", value);
            }
        }

        [JsonIgnore]
        public string LastSyncDate
        {
            get
            {
                return _getResult("LastSyncDate");
            }
            set
            {
                _setResult("LastSyncDate", value);
            }
        }

        [JsonIgnore]
        public string Status
        {
            get
            {
                return _getResult("Status");
            }
            set
            {
                _setResult("Status", value);
            }
        }
        [JsonIgnore]
        public DeviceType DeviceType
        {
            get
            {
                // Throws when no DeviceType has been stored, because Enum.Parse rejects the empty
                // string the helper returns; the stored text must match a DeviceType member name,
                // as the setter writes it, or a number.
                return (DeviceType)Enum.Parse(typeof(DeviceType), _getResult("DeviceType"));
            }
            set
            {
                _setResult("DeviceType", value.ToString());
            }
        }

        [JsonIgnore]
        public string ImageURL
        {
            get
            {
                return _getResult("Url");
            }
            set
            {
                _setResult("Url", value);
            }
        }

        /// <summary>
        /// Write-only: when the given path sits directly in the local assets folder, compared
        /// case-insensitively, ImageURL becomes URLs.Assests followed by the file name; any other
        /// value is stored unchanged. For example, the assets folder joined with "pc.png" stores
        /// URLs.Assests plus "pc.png".
        /// </summary>
        [JsonIgnore]
        public string ImageURLNew
        {
            set
            {
                try
                {
                    if (Path.GetDirectoryName(value).ToLower() == Jalvivik.Common.Directories.GetAssetsFolder().ToLower())
                    {
                        ImageURL = Jalvivik.Common.URLs.Assests + Path.GetFileName(value);
                    }
                    else
                    {
                        ImageURL = value;
                    }
                }
                catch (Exception ex)
                {
                    // A null value, or a root path for which GetDirectoryName returns null, throws
                    // on ToLower; the error is logged and ImageURL keeps its previous value.
                    Jalvivik.Common.Logger.Instance.Error(string.Format("DevicesPacket ImageLocalPath Set error - " +
                        ex.Message), false);
                }
            }
        }

        /// <summary>
        /// Replaces any existing Details value for key.
        /// </summary>
        public void AddDetail(string key, string val)
        {
            _setDetail(key, val);
        }

        /// <summary>
        /// Write-only here; GetDetail("Email") reads the stored value back.
        /// </summary>
        [JsonIgnore]
        public string Email
        {
            set
            {
                _setDetail("Email", value);
            }
        }

        public string GetDetail(string key)
        {
            return _getDetail(key);
        }

        [JsonIgnore]
        public string Statistics
        {
            get
            {
                return _getDetail("Statistics");
            }
            set
            {
                _setDetail("Statistics", value);
            }
        }
        
        [JsonIgnore]
        public string Entitlement
        {
            get
            {
                return _getDetail("Entitlement");
            }
            set
            {
                _setDetail("Entitlement", value);
            }
        }
        
        [JsonIgnore]
        public string Banners
        {
            get
            {
                return _getDetail("Banners");
            }
            set
            {
                _setDetail("Banners", value);
            }
        }


        [JsonIgnore]
        public string OSName
        {
            get
            {
                return _getDetail("OSName");
            }
            set
            {
                _setDetail("OSName", value);
            }
        }

        [JsonIgnore]
        public string OSVersion
        {
            get
            {
                return _getDetail("OSVersion");
            }
            set
            {
                _setDetail("OSVersion", value);
            }
        }

        [JsonIgnore]
        public string OSPlatform
        {
            get
            {
                return _getDetail("OSPlatform");
            }
            set
            {
                _setDetail("OSPlatform", value);
            }
        }

        [JsonIgnore]
        public string OSLang
        {
            get
            {
                return _getDetail("OSLang");
            }
            set
            {
                _setDetail("OSLang", value);
            }
        }

        [JsonIgnore]
        public string ProductName
        {
            get
            {
                return _getDetail("ProductName");
            }
            set
            {
                _setDetail("ProductName", value);
            }
        }

        [JsonIgnore]
        public string ProductLang
        {
            get
            {
                return _getDetail("ProductLang");
            }
            set
            {
                _setDetail("ProductLang", value);
            }
        }

        [JsonIgnore]
        public string SuiteTypes
        {
            get
            {
                return _getDetail("SuiteTypes");
            }
            set
            {
                _setDetail("SuiteTypes", value);
            }
        }

        [JsonIgnore]
        public string InstalledProducts
        {
            get
            {
                // Computed on each read from the raw SuiteTypes detail rather than stored, so it
                // follows every change to SuiteTypes.
                return Jalvivik.Common.SuiteTypeMgr.Instance.GetProductsShortDescriptionByTagString(_getDetail("SuiteTypes"),
                    true, "");
            }
        }

        [JsonIgnore]
        public string BuildNumber
        {
            get
            {
                return _getDetail("BuildNumber");
            }
            set
            {
                _setDetail("BuildNumber", value);
            }
        }

        [JsonIgnore]
        public string DotNetFrameworkVersion
        {
            get
            {
                return _getDetail("DotNetFrameworkVersion");
            }
            set
            {
                _setDetail("DotNetFrameworkVersion", value);
            }
        }

        /// <summary>
        /// Kept in Details as a JSON string. Each read deserializes a new list, so edits to the
        /// returned list are lost unless the whole list is assigned back; a missing or empty entry
        /// yields an empty list.
        /// </summary>
        [JsonIgnore]
        public List<KeyValuePair<Jalvivik.Common.SuiteTypeTag, Dictionary<FeatureType, OverviewItem>>> OverViewReport
        {
            get
            {
                var val = _getDetail("OverViewReport");
                if (!string.IsNullOrEmpty(val))
                {
                    return Jalvivik.Common.NewtonsoftHelper.DeserializeObject<List<KeyValuePair<
                            Jalvivik.Common.SuiteTypeTag, Dictionary<FeatureType, OverviewItem>>>>(val, true, false);
                }
                else
                {
                    return new List<KeyValuePair<Jalvivik.Common.SuiteTypeTag, Dictionary<FeatureType, OverviewItem>>>();
                }
            }
            set
            {
                _setDetail("OverViewReport", Jalvivik.Common.NewtonsoftHelper.SerializesObject(value));
            }
        }

        [JsonIgnore]
        public Status Stat
        {
            get
            {
                // As with DeviceType, reading before a value is stored throws, because Enum.Parse
                // rejects the empty string.
                return (Status)Enum.Parse(typeof(Status), _getDetail("Stat"));
            }
            set
            {
                _setDetail("Stat", value.ToString());
            }
        }

        [JsonIgnore]
        public bool Blink
        {
            get
            {
                // The setter stores "True" or "False"; a missing or unparsable entry leaves val
                // false.
                bool val = false;
                bool.TryParse(_getDetail("Blink"), out val);
                return val;
            }
            set
            {
                _setDetail("Blink", value.ToString());
            }
        }

        [JsonIgnore]
        public bool Deletable
        {
            get
            {
                bool val = false;
                bool.TryParse(_getDetail("Deletable"), out val);
                return val;
            }
            set
            {
                _setDetail("Deletable", value.ToString());
            }
        }

        /// <summary>
        /// The resulting JSON carries the Details entries as well, so OverViewReport appears as a
        /// nested JSON string inside it.
        /// </summary>
        public string ToJson()
        {
            return Jalvivik.Common.NewtonsoftHelper.SerializesObject(this);
        }
    }
}
