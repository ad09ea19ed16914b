/*
 * Keeps string settings in an in-memory dictionary and moves them to and from JSON files or
 * strings. Reads go through _GetValue and writes through AddStringValue. Both fold keys to lower
 * case unless IsCaseSensitive is set, and both lock on the instance. Saving first copies the
 * dictionary into keyvallist, the only serialized member. Loading deserializes a temporary
 * instance and merges its keyvallist back into the dictionary. The typed bool, int and encrypted
 * helpers all store strings, so any of their values can also be read with GetStringValue.
 */
using Jalvivik.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;

namespace Jalvivik.ObjectModule
{
    /// <summary>
    /// Base class to  configuration settings for any 
    /// application that would need easy settings file.
    /// ** Stores DB in memory, and flash to file when needed 
    /// </summary>

    [DataContract]
    public class BaseSettings
    {
        /// <summary>
        /// This is only a staging copy of the settings: ToJson rebuilds it from _dicValues, and
        /// Load and SetJDocument read it from a temporary instance. Editing it directly does not
        /// reach the getters.
        /// </summary>
        [DataMember]
        public List<KeyValuePair<string, string>> keyvallist = new List<KeyValuePair<string, string>>();

        // Dictionary of settings for the settings file
        protected Dictionary<string, string> _dicValues = new Dictionary<string, string>();


        // Constructor Area

        public bool IsCaseSensitive
        {
            // Set this before adding or loading values. Stored keys keep the case they had when
            // added, so turning this off later makes mixed-case keys unreachable through
            // _GetValue.
            set; get;
        }

        /// <summary>
        /// Returns the live dictionary, not a copy, so changes made through it skip both the lock
        /// and key folding.
        /// </summary>
        public Dictionary<string, string> DicValues
        {
            get { return _dicValues; }
        }

        public BaseSettings(bool caseSensitive = false)
        {
            IsCaseSensitive = caseSensitive;
        }

        /// <summary>
        /// Converting from packet to settings
        /// </summary>
        /// <param name="packet">Packet to convert</param>
        /// <returns></returns>
        public BaseSettings PacketToBase(GenericPacket packet)
        {
            // The packet's pairs are merged through AddStringValue, so matching keys are
            // overwritten. A null packet changes nothing, and returning this lets the call be
            // chained.
            if (packet != null)
            {
                AddListValues(packet.GetAllListValues());
            }

            return this;
        }

        /// <summary>
        /// Close DB resources
        /// </summary>
        /// <returns>True</returns>
        public bool Close()
        {
            // Empties both the staging list and the dictionary under the lock. The object stays
            // usable afterwards, and false is returned only if clearing throws.
            try
            {
                lock (this)
                {
                    keyvallist?.Clear();
                    _dicValues?.Clear();
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"BaseSettings Close Error - {ex.Message}");
                return false;
            }
            return true;
        }

        /// <summary>
	    /// Add list of Key Values pair into current settings
		/// </summary>
		/// <param name="listValues">List Of Key Value pair of Settings added</param>
        /// <returns></returns>
		public bool AddListValues(List<KeyValuePair<string, string>> listValues)
        {
            // Add values to Dictioarry
            if (listValues != null)
            {
                // Each pair goes through AddStringValue, so later duplicates win. For example,
                // [(Port,1),(port,2)] with case-insensitive keys leaves port=2. A null list is
                // ignored.
                foreach (KeyValuePair<string, string> item in listValues)
                {
                    AddStringValue(item.Key, item.Value);
                }
            }
            return true;
            }

		/// <summary>
		/// This method build a list of Key Values - so the packet can be converted easily
		/// </summary>
		/// <returns>List of Settings from DB</returns>
		public List<KeyValuePair<string, string>> GetAllListValues()
        {
            // Callers get one of three results: null when nothing is stored, a snapshot copy of
            // all pairs otherwise, and an empty list if copying throws.
            List<KeyValuePair<string, string>> listValues = null;
            try
            {
                lock (this)
                {
                    if (_dicValues.Count == 0)
                        return listValues;

                    lock (this)
                    {
                        listValues = new List<KeyValuePair<string, string>>(_dicValues.ToList());
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"Exception - {ex.Message}");
                listValues = new List<KeyValuePair<string, string>>();
            }
            return listValues;
        }

        /// <summary>
        /// Load settings from file
        /// (Json)
        /// </summary>
        /// <param name="settingsFilePath">File path to load from</param>
        /// <returns>True/False</returns>
        public bool Load(string settingsFilePath)
        {
            // A missing file is logged and reported as false, and the current values are left
            // untouched.
            if (!File.Exists(settingsFilePath))
            {
                Logger.Instance.Error($"Error - the file {settingsFilePath} does not exist");
                return false;
            }
            // Deserialization reads a copy with a random name in the system temp folder rather
            // than the settings file itself. The finally block removes that copy.
            string copyFilePath = Path.Combine(Path.GetTempPath(), @"TDBaseSetting_" + Path.GetRandomFileName() + ".tmp");
            try
            {
                try
                {
                    File.Copy(settingsFilePath, copyFilePath);
                }
                catch (Exception)
                {
                    // If the first copy throws, one more attempt is made after a one second pause.
                    // A second failure goes to the outer catch, and the method returns false.
                    Thread.Sleep(1000);
                    File.Copy(settingsFilePath, copyFilePath);
                }

                // Only keyvallist of the freshly deserialized instance is used. Its pairs are
                // merged into the existing dictionary, which is not cleared first.
                DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(BaseSettings), new DataContractJsonSerializerSettings() { UseSimpleDictionaryFormat = true });
                lock (this)
                {
                    using (MemoryStream mem = new MemoryStream(File.ReadAllBytes(copyFilePath)))
                    {
                        BaseSettings _settings = ((BaseSettings)ser.ReadObject(mem));
                        foreach (KeyValuePair<string, string> pair in _settings.keyvallist)
                        {
                            string key = pair.Key;
                            // Keys are folded the same way as in AddStringValue, so _GetValue can
                            // find them.
                            if (IsCaseSensitive == false)
                                key = key.ToLower();
                            try
                            {
                                // Unlike AddStringValue, an existing key is not replaced.
                                // Dictionary.Add throws, the error is logged, the old value stays,
                                // and loading moves on to the next pair. For example, Port and
                                // port in one file under case-insensitive keys keep whichever was
                                // read first.
                                _dicValues.Add(key, pair.Value);
                            }
                            catch (Exception ex1)
                            {
                                Logger.Instance.Error($"Error - {ex1.Message} , key: {key ?? "Null"}");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"Error -", ex);
                return false;
            }
            finally
            {
                // Cleanup runs on both success and failure, and a failed delete is ignored, so it
                // cannot change the result.
                if (File.Exists(copyFilePath))
                {
                    try
                    {
                        File.Delete(copyFilePath);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Save settings to a file
        /// (Json)
        /// </summary>
        /// <param name="settingsFilePath">File to save to</param>
        public bool Save(string settingsFilePath)
        {
            // The JSON is written to a temporary file next to the target, which is then copied
            // over the target with overwrite on. The temporary file is deleted in finally.
            string fileTempPath = settingsFilePath + "." + Path.GetRandomFileName() + ".tmp";
            try
            {
                // ToJson takes the lock itself and rebuilds keyvallist before serializing.
                var json = ToJson();
                lock (this)
                {
                    File.WriteAllBytes(fileTempPath, Encoding.UTF8.GetBytes(json));
                    try
                    {
                        File.Copy(fileTempPath, settingsFilePath, true);
                    }
                    catch (Exception)
                    {
                        // One retry after a one second pause. If it also throws, the error is
                        // logged and false is returned.
                        Thread.Sleep(1000);
                        File.Copy(fileTempPath, settingsFilePath, true);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"Error -", ex);
                return false;
            }
            finally
            {
                if (File.Exists(fileTempPath))
                {
                    try
                    {
                        File.Delete(fileTempPath);
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Set json document
        /// </summary>
        /// <param name="json">json data</param>
        /// <returns></returns>
        public bool SetJDocument(string json)
        {
            try
            {
                // This parses the same way as Load, but from a string and without the per-key
                // catch. A key already in the dictionary, or repeated after folding, makes Add
                // throw. That ends the loop with the earlier pairs already added, and the method
                // returns false.
                DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(BaseSettings), new DataContractJsonSerializerSettings() { UseSimpleDictionaryFormat = true });
                lock (this)
                {
                    using (MemoryStream mem = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                    {
                        BaseSettings _settings = ((BaseSettings)ser.ReadObject(mem));
                        foreach (KeyValuePair<string, string> pair in _settings.keyvallist)
                        {
                            string key = pair.Key;
                            if (IsCaseSensitive == false)
                                key = key.ToLower();

                            _dicValues.Add(key, pair.Value);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"Error -", ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Serialize the settings to json
        /// </summary>
        /// <returns>Json document of settings</returns>
        public string ToJson()
        {
            var res = string.Empty;
            lock (this)
            {
                // keyvallist is rebuilt each time because it is the member the serializer writes.
                // Doing this under the lock keeps the list and the dictionary in step while the
                // JSON is produced.
                keyvallist.Clear();
                foreach (KeyValuePair<string, string> pair in _dicValues)
                {
                    keyvallist.Add(new KeyValuePair<string, string>(pair.Key, pair.Value));
                }
                res = SerializationHelper.ToJsonDocument(this);
            }
            return res;
        }

        // Settings helper method

        /// <summary>
        /// Get String Value of setting
        /// </summary>
        /// <param name="key">Key string</param>
        /// <returns>Value - ""</returns>
        public string GetStringValue(string key, string Default = "")
        {
            var res = _GetValue(key);
            // A missing key comes back from _GetValue as an empty string, so an absent key and a
            // key stored empty both fall back to Default. An empty Default leaves the result empty
            // rather than null.
            if (string.IsNullOrEmpty(res))
            {
                if (String.IsNullOrEmpty(Default) == false)
                {
                    res = Default;
                }
            }
            return res;
        }

        /// <summary>
        /// Add String Value of setting
        /// any old same key will be erased
        /// </summary>
        /// <param name="key">Key string</param>
        /// <param name="value">Value string</param>
        public bool AddStringValue(string key, string value)
        {
            lock (this)
            {
                // The key is removed as given and, for case-insensitive settings, also in lower
                // case, then stored folded. For example, AddStringValue("Port","80") removes Port
                // and port if present and stores port=80.
                if (_dicValues.ContainsKey(key))
                    _dicValues.Remove(key);

                if (IsCaseSensitive == false)
                {
                    key = key.ToLower();

                    if (_dicValues.ContainsKey(key))
                        _dicValues.Remove(key);
                }

                _dicValues.Add(key, value);
            }
            return true;
        }

        // password encryiption
        protected string GetDecryptedStringValue(string key)
        {
            string res = null;
            // Returns null when DecryptW reports failure or gives null. A missing key reaches
            // DecryptW as an empty string.
            if (CryptoHelperOnce.DecryptW(_GetValue(key), out res))
            {
                if (res != null)
                    return res;
            }
            return null;
        }
        protected bool AddEncryptedStringValue(string key, string value)
        {
            string res = null;
            // The value is stored only when EncryptW reports success with a non-null result.
            // Otherwise nothing is written and false is returned.
            if (CryptoHelperOnce.EncryptW(value, out res))
            {
                if ((res != null) && (AddStringValue(key, res)))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Get Boolean Value of setting
        /// </summary>
        /// <param name="key">Key string</param>
        /// <param name="defaultVal">Default value</param>
        /// <returns>True/False</returns>
        public bool GetBoolValue(string key, bool defaultVal)
        {
            string boolStr = _GetValue(key);
            if (string.IsNullOrEmpty(boolStr))
                return defaultVal;

            // Only the text true, in any letter case, reads as true. Any other non-empty value,
            // such as yes or 1, reads as false, not as defaultVal.
            return boolStr.ToLower().Equals("true") ? true : false;
        }

        /// <summary>
        /// Add Boolean Value of setting
        /// </summary>
        /// <param name="key">Key string</param>
        /// <param name="value">Value of bool setting</param>
        public bool AddBoolValue(string key, bool value)
        {
            if (IsCaseSensitive == false)
                key = key.ToLower();

            return AddStringValue(key, value ? "true" : "false");
        }

        /// <summary>
        /// Get Int Value of setting
        /// </summary>
        /// <param name="key">Key string</param>
        /// <param name="defaultVal">Default value</param>
        /// <returns>value</returns>
        public int GetIntValue(string key, int defaultVal)
        {
            string intStr = _GetValue(key);
            if (string.IsNullOrEmpty(intStr))
                return defaultVal;
            try
            {
                // Convert.ToInt32 throws on text that is not a whole number or does not fit, such
                // as abc or 3000000000. The error is logged and defaultVal is returned.
                return Convert.ToInt32(intStr);

            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"Error -", ex);
            }
            return defaultVal;
        }

        /// <summary>
        /// Add Int Value to setting
        /// </summary>
        /// <param name="key">Key string</param>
        /// <param name="value">Value of int setting</param>
        public bool AddIntValue(string key, int value)
        {
            try
            {
                if (IsCaseSensitive == false)
                    key = key.ToLower();

                // Stored as decimal text, which GetIntValue converts back with Convert.ToInt32.
                return AddStringValue(key, Convert.ToString(value));
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"Error -", ex);
            }
            return false;
        }

        /// <summary>
        /// Delete stored setting
        /// </summary>
        /// <param name="key">Key string</param>
        private bool Delete(string key)
        {
            lock (this)
            {
                if (IsCaseSensitive == false)
                    key = key.ToLower();

                return _dicValues.Remove(key);
            }
        }

        /// <summary>
        /// Every getter reads through this method. A missing key gives an empty string, never null,
        /// and the key is folded to lower case unless IsCaseSensitive is set.
        /// </summary>
        private string _GetValue(string key)
        {
            lock (this)
            {

                if (IsCaseSensitive == false)
                    key = key.ToLower();

                if (!_dicValues.TryGetValue(key, out var val))
                {
                    val = "";
                }
                return val;
            }
        }
    }
}
