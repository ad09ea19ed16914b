/*
 * Holds a message packet made of a header (type, subtype, channel id) from the base packet class
 * and a string key-value store, and converts it to and from JSON. Values live in a private
 * dictionary. The public list is filled from that dictionary only while ToJson serializes, and it
 * is emptied again after GetPacket copies parsed entries back into the dictionary. The typed
 * getters and setters all go through GetValue and AddValue, which lock on the instance. Packets
 * can also be saved to a file, optionally encrypted, and reloaded, and they can carry a named
 * event that the creator waits on.
 */
using Newtonsoft.Json;
using Jalvivik.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace Jalvivik.ObjectModule
{
    public class GenericPacket : BasePacket
    {
        /// <summary>
        /// Working store for every value; keys are unique, so writing an existing key replaces its
        /// value.
        /// </summary>
        private Dictionary<string, string> _dicValues = new Dictionary<string, string>();
        /// <summary>
        /// Serialized form of the values: ToJson refills it from the dictionary, and GetPacket
        /// reads it from parsed JSON and then clears it.
        /// </summary>
        public List<KeyValuePair<string, string>> keyvallist = new List<KeyValuePair<string, string>>();
        /// <summary>
        /// Set by CreateNamedEvent and released by CloseNamedEvent; it stays null until
        /// CreateNamedEvent succeeds.
        /// </summary>
        private EventWaitHandle _eventWaitHandle = null;

        /// <summary>
        /// Deep copy made by a JSON round trip, so only the header and values are carried over, not
        /// the event handle. Returns null if serializing or parsing throws.
        /// </summary>
        public Object Clone()
        {
            try
            {
                string json = this.ToJson();
                GenericPacket the_clone = new GenericPacket();
                the_clone.GetPacket(json);
                return the_clone;
            }
            catch (Exception) { }
            return null;
        }

        public GenericPacket() { }

        /// <summary>
        /// Parses the JSON, and if asked to, replaces the content with the packet stored at the
        /// file path the JSON names. The encrypted flag defaults to true when the packet lacks it,
        /// and the file is deleted once read. If loading fails, the packet parsed from the JSON is
        /// returned unchanged.
        /// </summary>
        public static GenericPacket GetPacketEx(string json, bool loadIfSavedPacket = false)
        {
            GenericPacket packet = new GenericPacket(json);
            if (loadIfSavedPacket && packet.IsSavedPacket)
            {
                Logger.Instance.Trace("GetPacketEx - This is saved packet:" + packet.GetValue(Protocol.ReservedSavedPacketFilePath));
                GenericPacket savedPacket = GenericPacket.Load(packet.GetValue(Protocol.ReservedSavedPacketFilePath), packet.GetBooleanValue(Protocol.ReservedContentEncrypted, true), true);
                if (savedPacket != null)
                {
                    // GetPacket resets first, so the header and values become exactly those of the
                    // saved packet.
                    packet.GetPacket(savedPacket.ToJson());
                }
            }
            return packet;
        }

        public GenericPacket(String json)
        {
            GetPacket(json);
        }

        /// <summary>
        /// Copies the header and a snapshot of the values. An empty source gives a null list, which
        /// AddListValues rejects, so nothing is added.
        /// </summary>
        public GenericPacket(GenericPacket packetSrc)
        {
            type = packetSrc.type;
            subtype = packetSrc.subtype;
            channelid = packetSrc.channelid;
            AddListValues(packetSrc.GetAllListValues());
        }

        public GenericPacket(String Type, String Subtype, String ChannelID)
        {
            Set(Type, Subtype, ChannelID);
        }

        public GenericPacket(List<KeyValuePair<string, string>> keyValList)
        {
            AddListValues(keyValList);
        }

        /// <summary>
        /// Merges the settings' entries over any existing keys and returns this packet, so calls
        /// can be chained.
        /// </summary>
        public GenericPacket BaseToPacket(BaseSettings settings)
        {
            if (settings != null)
            {
                AddListValues(settings.GetAllListValues());
            }
            return this;
        }


        /// <summary>
        /// Returns a copy, so callers can change it without touching the packet. Monitor locks are
        /// reentrant, so the inner lock on the same object does not block.
        /// </summary>
        public Dictionary<string, string> GetAllValues()
        {
			try
			{
                lock(this)
                {
                    if(_dicValues.Count == 0)
                    {
                        return new Dictionary<string, string>();
                    }
				    lock (this)
                    {
                        return new Dictionary<string, string>(_dicValues);
                    }
                }
			}
			catch (Exception ex)
			{
				Logger.Instance.Error("Exception - " + ex.Message);	
				return null;
			}            
        }

        /// <summary>
        /// Adds entries in order and stops at the first one AddValue rejects, such as an empty key.
        /// Entries added before that point stay in the packet. Returns false for a null list.
        /// </summary>
        public bool AddListValues(List<KeyValuePair<string, string>> listValues)
        {
            bool res = true;
            try
            {
                if(listValues == null)
                {
                    Logger.Instance.Trace("AddListValues: list is empty");
                    return false;
                }
                foreach (KeyValuePair<string, string> item in listValues)
                {
                    res = AddValue(item.Key, item.Value);
                    if (res == false)
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Exception - " +  ex.Message);
                res = false;
            }
            return res;
        }

        /// <summary>
        /// Returns null, not an empty list, when the packet has no values. It returns an empty list
        /// only when an exception is caught.
        /// </summary>
        public List<KeyValuePair<string, string>> GetAllListValues()
        {
            List<KeyValuePair<string, string>> listRes = null;
            
            try
            {
                lock (this)
                {
                    if (_dicValues.Count == 0)
                    {
                        return listRes;
                    }
                    lock (this)
                    {
                        listRes = new List<KeyValuePair<string, string>>(_dicValues.ToList());
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Exception - " + ex.Message);
                listRes = new List<KeyValuePair<string, string>>();
            }
            return listRes;
        }


        /// <summary>
        /// Replaces the whole store with a copy of the given dictionary. If the argument is null,
        /// the copy throws after the clear, so the packet is left empty and false is returned.
        /// </summary>
        public bool SetAllValues(Dictionary<string, string> values)
        {            
			try
			{
				lock (this)
				{
					_dicValues.Clear();
                    _dicValues = new Dictionary<string, string>(values);
					return true;
				}   
			}
			catch (Exception)
			{                  
				return false;
			}
		}

        public void SetHeader(String Type, String Subtype, String ChannelID)
        {
            Set(Type, Subtype, ChannelID);
        }

        public override bool GetHeader(String json)
        {
            return base.GetHeader(json);
        }

        /// <summary>
        /// Clears all values. With keepReserved, entries whose key starts with
        /// GlobalVar.ReservedToken are collected first and then restored. For example, with keys
        /// "{token}Path" and "Name", only "{token}Path" survives. The header is not touched.
        /// </summary>
        public void ResetVals(bool keepReserved = false)
        {
            lock (this)
            {
                Dictionary<string, string> reservedvals = null;
                if (keepReserved)
                {
                    reservedvals = _dicValues.Where(x => x.Key.StartsWith(GlobalVar.ReservedToken)).ToDictionary(x => x.Key, x => x.Value);                    
                }
                keyvallist.Clear();
                _dicValues.Clear();
                if (keepReserved && reservedvals != null)
                {
                    _dicValues = new Dictionary<string, string>(reservedvals);
                }
            }
        }
        /// <summary>
        /// Clears only the header and keeps every value.
        /// </summary>
        public void ResetHeader()
        {
            lock (this)
            {
                base.Reset();
            }
        }
        /// <summary>
        /// Clears the header and both collections; GetPacket calls it before parsing.
        /// </summary>
        public void Reset()
        {
            lock (this)
            {
                base.Reset();
                keyvallist.Clear();
                _dicValues.Clear();
            }
        }

        /// <summary>
        /// Loads this packet from JSON. Because Reset runs before parsing, a JSON string that does
        /// not parse leaves the packet empty and returns false. Parsed entries are copied into the
        /// dictionary in list order, so a key repeated later in the list overwrites the earlier
        /// one. The parsed list is then cleared so that the dictionary alone holds the data.
        /// </summary>
        public bool GetPacket(String json)
        {
            Reset();
            GenericPacket genericPacketLocal = SerializationHelper.FromJSON<GenericPacket>(json);
            if (genericPacketLocal == null)
                return false;

            lock (this)
            {
                channelid = genericPacketLocal.channelid;
                subtype = genericPacketLocal.subtype;
                type = genericPacketLocal.type;
                foreach (var x in genericPacketLocal.keyvallist)
                {
                    try
                    {
                        _dicValues[x.Key] = x.Value;
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Error("Exception - ", ex);
                    }
                }
                keyvallist.Clear();
            }
            return true;
        }

        /// <summary>
        /// Parses the data into a temporary packet and compares its subtype. The temporary packet
        /// is reset in finally on both paths. Returns false when parsing throws.
        /// </summary>
        public static bool IsSubType(string data, string subType)
        {
            GenericPacket packet = null;
            try
            {
                packet = new GenericPacket();
                packet.GetPacket(data);
                return packet.subtype == subType;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);
            }
            finally
            {
                packet?.Reset();
            }
            return false;
        }

        /// <summary>
        /// Checks only the dictionary, not the base class lookup that GetValue falls back to.
        /// </summary>
        public bool Exists(String key)
        {
            try
            {
                lock (this)
                {
                    return _dicValues.ContainsKey(key);
                }
            }
            catch (Exception ex)
            {
                try
                {
                    Logger.Instance.Error("Exists Exception - " + key + ", error:" + ex.Message);
                }
                catch (Exception ) { }
            }
            return false;
        }

        /// <summary>
        /// A missing or empty value returns the default. Text that Convert.ToInt32 rejects, such as
        /// "abc" or "3000000000", is logged and also returns the default, while "42" returns 42.
        /// </summary>
        public Int32 GetIntValue(String key, Int32 defaultVal)
        {
            string sVal = string.Empty;
            try
            {
                sVal = GetValue(key);
                if (!string.IsNullOrEmpty(sVal))
                {
                    return Convert.ToInt32(sVal);
                }
            }
            catch (Exception ex)
            {
                try
                {
                    Logger.Instance.Error("GetIntValue Exception - " + key + " , " + sVal + ", error:" + ex.Message);
                }
                catch (Exception ) { }
            }
            return defaultVal;
        }

        /// <summary>
        /// Same rules as GetIntValue but with a 64-bit range, so "3000000000" parses here.
        /// </summary>
        public Int64 GetLongValue(String key, Int64 defaultVal)
        {
            string sVal = string.Empty;
            try
            {
                sVal = GetValue(key);
                if (!string.IsNullOrEmpty(sVal))
                {
                    return Convert.ToInt64(sVal);
                }
            }
            catch (Exception ex)
            {
                try
                {
                    Logger.Instance.Error("GetLongValue Exception - " + key + " , " + sVal + ", error:" + ex.Message);
                }
                catch (Exception) { }
            }
            return defaultVal;
        }

        /// <summary>
        /// "0" and "1" are checked before Convert.ToBoolean, which accepts "True" or "false" in any
        /// case. Any other text, such as "yes", throws, is logged and gives the default.
        /// </summary>
        public bool GetBooleanValue(String key, bool defaultVal = false)
        {
            string sVal = string.Empty;
            try
            {
                sVal = GetValue(key);
                if (!string.IsNullOrEmpty(sVal))
                {
                    if (sVal == "0")
                        return false;
                    if (sVal == "1")
                        return true;
                    return Convert.ToBoolean(sVal);
                }
            }
            catch (Exception ex)
            {
                try
                {
                    Logger.Instance.Error("GetBooleanValue Exception - " + key + ", " + sVal + ", error:" + ex.Message);
                }
                catch (Exception ) { }
            }
            return defaultVal;
        }

        /// <summary>
        /// Looks in the dictionary first, then in the base class lookup, then uses the default. A
        /// stored empty string counts as missing, so "" is never returned unless the default is "".
        /// </summary>
        public String GetValue(String key, String _default = "")
        {
            String val = _default;
            try
            {
                lock (this)
                {
                    // TryGetValue sets val to null when the key is absent, which overwrites the
                    // default; the checks below restore it.
                    _dicValues.TryGetValue(key, out val);
                    if (string.IsNullOrEmpty(val))
                    {
                        val = base.GetValue(key);
                        if (string.IsNullOrEmpty(val))
                        {
                            val = _default;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                try
                {
                    Logger.Instance.Error("GetValue Exception - " + key + ", error:" + ex.Message);
                }
                catch (Exception ) { }
            }
            return val;
        }

        /// <summary>
        /// Returns true only if the key was present and removed.
        /// </summary>
        public bool RemoveValue(String key)
        {
            try
            {
                lock (this)
                {
                    return _dicValues.Remove(key);
                }
            }
            catch (Exception ex)
            {
                try
                {
                    Logger.Instance.Error("RemoveValue Exception - " + key + ", error:" + ex.Message);
                }
                catch (Exception) { }
            }
            return false;
        }


        /// <summary>
        /// Inserts or overwrites the value. A null or empty key is rejected and logged with false.
        /// A null value is stored, but GetValue later treats it as missing.
        /// </summary>
        public bool AddValue(String key, String val)
        {
            if(string.IsNullOrEmpty(key))
            {
                Logger.Instance.Error("AddValue: key is empty");
                return false;
            }
            try
            {
                lock (this)
                {
                    try
                    {
                        _dicValues[key] = val;
                        return true;
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            Logger.Instance.Error("AddValue Exception - " + key + ", " + val);
                        }
                        catch (Exception ) { };
                        Logger.Instance.Error("AddValue", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                try
                {
                    Logger.Instance.Error("AddValue Exception - " + key + ", " + val + " , error:" + ex.Message);
                }
                catch (Exception ) { };
            }
            return false;
        }

        /// <summary>
        /// Stores the number as its decimal text, which GetIntValue reads back.
        /// </summary>
        public bool AddIntValue(String key, int val)
        {
            bool ret;
            try
            {
                ret = AddValue(key, val.ToString());
            }
            catch (Exception exception)
            {
                ret = false;
                Logger.Instance.Error("AddValueInt", exception);
            }
            return ret;
        }

        /// <summary>
        /// Stores the number as its decimal text, which GetLongValue reads back.
        /// </summary>
        public bool AddLongValue(String key, Int64 val)
        {
            bool ret;
            try
            {
                ret = AddValue(key, val.ToString());
            }
            catch (Exception exception)
            {
                ret = false;
                Logger.Instance.Error("AddValueInt", exception);
            }
            return ret;
        }

        /// <summary>
        /// Convert.ToString gives "True" or "False", which GetBooleanValue reads back through
        /// Convert.ToBoolean.
        /// </summary>
        public bool AddBooleanValue(String key, bool val)
        {
            bool ret;
            try
            {
                ret = AddValue(key, Convert.ToString(val));
            }
            catch (Exception exception)
            {
                ret = false;
                Logger.Instance.Error("AddBooleanValue", exception);
            }
            return ret;
        }

        /// <summary>
        /// Returns null when decryption reports failure or gives null; a missing key passes "" to
        /// DecryptW.
        /// </summary>
        protected String GetDecryptedStringValue(String key)
        {
            string decrypted;
            if (CryptoHelperOnce.DecryptW(GetValue(key), out decrypted) && decrypted != null)
            {
                return decrypted;
            }
            return null;
        }

        /// <summary>
        /// Stores the encrypted text under the key; returns false if encryption fails or AddValue
        /// rejects the key.
        /// </summary>
        protected bool AddEncryptedStringValue(String key, String value)
        {
            string encrypted;
            if (CryptoHelperOnce.EncryptW(value, out encrypted) && encrypted != null)
            {
                if (AddValue(key, encrypted))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A subclass instance is first copied into a plain GenericPacket, so only the header and
        /// values are serialized and no subclass fields are. The list is rebuilt from the
        /// dictionary under the lock, so a concurrent AddValue cannot change it halfway through.
        /// </summary>
        public override String ToJson()
        {
            if (GetType() != typeof(GenericPacket))
            {
                return new GenericPacket(this).ToJson();
            }

            var _jdata = string.Empty;
            lock (this)
            {
                keyvallist.Clear();
                foreach (var x in _dicValues)
                {
                    keyvallist.Add(new KeyValuePair<string, string>(x.Key, x.Value));
                }
                _jdata = SerializationHelper.ToJsonDocument(this);
            }
            return _jdata;
        }




        /// <summary>
        /// Values stored this way use the key "Stored_" plus the subtype, e.g. "Stored_Scan", and
        /// GetStored reads them back.
        /// </summary>
        public bool Store(String subType, String data)
        {
            return AddValue("Stored_" + subType, data);
        }

        /// <summary>
        /// Parses the packet text, reads the stored value and resets the temporary packet. A
        /// missing value gives "".
        /// </summary>
        public static string GetStored(string subType, string packet)
        {
            GenericPacket genericPacket = new GenericPacket(packet);
            var val = genericPacket?.GetValue("Stored_" + subType);
            genericPacket?.Reset();
            return val;
        }

        public string GetStored(String subType)
        {
            return GetValue("Stored_" + subType);
        }

        /// <summary>
        /// Parses the packet text, reads one integer and resets the temporary packet.
        /// </summary>
        public static int GetIntValue(string packet, string key, int Default)
        {
            GenericPacket genericPacket = new GenericPacket(packet);
            int c = genericPacket.GetIntValue(key, Default);
            genericPacket?.Reset();
            return c;
        }

        /// <summary>
        /// Serializes this packet and passes the JSON to SMIPC.WriteOnceW along with the queue
        /// name, the queue size and the packet's own channel id.
        /// </summary>
        public bool WriteOnceW(string queueName, UInt32 queueSize, string channelId)
        {
            GlobalVar.UNREFERENCED_PARAMETER((object)channelId);
            return new SMIPC().WriteOnceW(queueName, queueSize, channelid, ToJson());
        }



        /// <summary>
        /// Reads a packet file written by Save. With deleteFile, the file is removed before its
        /// content is checked or parsed, so it is gone even when loading then fails. Empty content
        /// or failed decryption throws inside the try. Any error is logged and null is returned.
        /// </summary>
        public static GenericPacket Load(string packetFilePath, bool encrypted, bool deleteFile = true)
        {
            GenericPacket packet = null;
            try
            {
                string savedContent = System.IO.File.ReadAllText(packetFilePath);
                if (deleteFile)
                {
                    try
                    {
                        System.IO.File.Delete(packetFilePath);
                    }
                    catch { }
                }
                if (string.IsNullOrEmpty(savedContent))
                {
                    throw new Exception("File content is null");
                }

                if (encrypted)
                {
                    string decrypted;
                    if (CryptoHelperOnce.DecryptW(savedContent, out decrypted))
                    {
                        packet = new GenericPacket();
                        packet.GetPacket(decrypted);
                    }
                    else
                    {
                        throw new Exception("Failed to decrypt stored packet");
                    }
                }
                else
                {
                    packet = new GenericPacket();
                    packet.GetPacket(savedContent);
                }
                Logger.Instance.Trace(string.Format("GenericPacket Load - Succeeded, packetFilePath:{0}, encrypted:{1}", packetFilePath, encrypted));
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(string.Format("GenericPacket Load - Error:{0}, packetFilePath:{1}, encrypted:{2}", ex.Message, packetFilePath, encrypted), true);
            }
            return packet;
        }

        /// <summary>
        /// Records the file path in the packet before serializing, so the saved JSON carries the
        /// path that IsSavedPacket and GetPacketEx check. The encrypted flag is added after the
        /// JSON is taken, so it lands on this in-memory packet rather than in the file content.
        /// Returns false and logs if encryption or the write throws.
        /// </summary>
        public bool Save(string packetFilePath, bool encrypted)
        {
            CryptoHelper ch = null;
            try
            {
                this.AddValue(Protocol.ReservedSavedPacketFilePath, packetFilePath);
                string toJsonStr = ToJson();
                if (encrypted)
                {
                    this.AddBooleanValue(Protocol.ReservedContentEncrypted, true);

                    string encrypted_contentstr;
                    if (!CryptoHelperOnceV2.Instance.EncryptW(toJsonStr, out encrypted_contentstr))
                    {
                        throw new Exception("Failed to encrypt the packet");
                    }
                    System.IO.File.WriteAllBytes(packetFilePath, Encoding.UTF8.GetBytes(encrypted_contentstr));
                }
                else
                {
                    this.AddBooleanValue(Protocol.ReservedContentEncrypted, false);
                    System.IO.File.WriteAllBytes(packetFilePath, Encoding.UTF8.GetBytes(toJsonStr));
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("GenericPacket Save Error - " + e.Message);
            }
            finally
            {
                if (ch != null)
                {
                    ch.Close();
                    ch = null;
                }
            }
            return false;
        }

        /// <summary>
        /// True when a saved-file path is stored. Any assignment stores an empty path, which makes
        /// the getter return false.
        /// </summary>
        public bool IsSavedPacket
        {
            get
            {
                return !string.IsNullOrEmpty(this.GetValue(Protocol.ReservedSavedPacketFilePath));
            }
            set
            {
                AddValue(Protocol.ReservedSavedPacketFilePath, "");
            }
        }
        /// <summary>
        /// Each status and result check compares the stored text with the protocol constant
        /// exactly, so a missing value gives false.
        /// </summary>
        public bool StatusCompleted
        {
            get
            {
                return Status == Protocol.Status.Completed;
            }
        }
        public bool StatusRunning
        {
            get
            {
                return Status == Protocol.Status.Running;
            }
        }
        public bool StatusPending
        {
            get
            {
                return Status == Protocol.Status.Pending;
            }
        }
        public bool ResultSucceeded
        {
            get
            {
                return Result == Protocol.Result.Succeeded;
            }
        }
        /// <summary>
        /// Stored as an integer. A missing value or one that does not parse gives Invalid.
        /// </summary>
        public Net.RemediationCommand RemediationCommand
        {
            get
            {
                return (Net.RemediationCommand)this.GetIntValue(Protocol.RemediationCommand, (int)Net.RemediationCommand.Invalid);
            }
            set
            {
                AddIntValue(Protocol.RemediationCommand, (int)value);
            }
        }
        public string RemediationTitle
        {
            get
            {
                return GetValue("RemediationTitle");
            }
            set
            {
                AddValue("RemediationTitle", value);
            }
        }
        public string Progress
        {
            get
            {
                return GetValue(Protocol.Progress.Type);
            }
            set
            {
                AddValue(Protocol.Progress.Type, value);
            }
        }
        /// <summary>
        /// Stored as "True" or "False"; a missing value reads as false.
        /// </summary>
        public bool RebootRequired
        {
            get
            {
                return GetBooleanValue(Protocol.RebootRequired, false);
            }
            set
            {
                AddBooleanValue(Protocol.RebootRequired, value);
            }
        }
        public string Result
        {
            get
            {
                return GetValue(Protocol.Result.Type);
            }
            set
            {
                AddValue(Protocol.Result.Type, value);
            }
        }
        public string Status
        {
            get
            {
                return GetValue(Protocol.Status.Type);
            }
            set
            {
                AddValue(Protocol.Status.Type, value);
            }
        }
        public string DisplayMessage
        {
            get
            {
                return GetValue(Protocol.Result.DisplayMsg);
            }
            set
            {
                AddValue(Protocol.Result.DisplayMsg, value);
            }
        }
        public string ErrorMessage
        {
            get
            {
                return GetValue(Protocol.Result.ErrorMsg);
            }
            set
            {
                AddValue(Protocol.Result.ErrorMsg, value);
            }
        }
        public string Priority
        {
            get { return GetValue(Protocol.Priority.Type); }
            set { AddValue(Protocol.Priority.Type, value); }
        }
        public string PacketShortID
        {
            get
            {
                return GetValue(Protocol.PacketShortID);
            }
            set
            {
                AddValue(Protocol.PacketShortID, value);
            }
        }
        /// <summary>
        /// Stored as an integer; a missing value gives UnknownFeature.
        /// </summary>
        public Net.FeatureType FeatureType
        {
            get
            {
                return (Net.FeatureType)this.GetIntValue("FeatureType", (int)Net.FeatureType.UnknownFeature);
            }
            set
            {
                this.AddIntValue("FeatureType", (int)value);
            }
        }

        /// <summary>
        /// Read from and written to the key "currentActiveChannelID", not the header's channel id.
        /// </summary>
        public string OtherChannelID
        {
            get
            {
                return GetValue("currentActiveChannelID");
            }
            set
            {
                this.AddValue("currentActiveChannelID", value);
            }
        }

        public bool NotEntitled
        {
            get
            {
                return this.GetBooleanValue(Protocol.NotEntitled, false);
            }
            set
            {
                this.AddBooleanValue(Protocol.NotEntitled, value);
            }
        }
        public string ScanRequestedBy
        {
            get
            {
                return GetValue("ScanRequestedBy");
            }
            set
            {
                this.AddValue("ScanRequestedBy", value);
            }
        }
        /// <summary>
        /// Returns -1 until SetInvokerPID has stored a value.
        /// </summary>
        public int InvokerPID
        {
            get
            {
                return this.GetIntValue("InvokerPID", -1);
            }
        }
        public int InvokerSessionPID
        {
            get
            {
                return this.GetIntValue("InvokerSessionPID", -1);
            }
        }

        /// <summary>
        /// Records the current process id and session id. When running as a UI component under the
        /// "system" account, these are replaced by an explorer process in the same session; if
        /// several match, the last one wins. Returns false and logs if any call throws.
        /// </summary>
        public bool SetInvokerPID()
        {
            try
            {
                this.AddIntValue("InvokerPID", System.Diagnostics.Process.GetCurrentProcess().Id);
                this.AddIntValue("InvokerSessionPID", System.Diagnostics.Process.GetCurrentProcess().SessionId);

                if (GlobalVar.IsUIComponent() && Environment.UserName.ToLower() == "system")
                {
                    System.Diagnostics.Process[] explorer = System.Diagnostics.Process.GetProcessesByName("explorer").Distinct().ToArray();
                    if (explorer != null && explorer.Count() > 0)
                    {
                        foreach (var process in explorer)
                        {
                            if (process.SessionId == System.Diagnostics.Process.GetCurrentProcess().SessionId)
                            {
                                this.AddIntValue("InvokerPID", process.Id);
                                this.AddIntValue("InvokerSessionPID", process.SessionId);
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("SetInvokerPID Error - " + ex.Message);
            }
            return false;
        }


        public bool IsShutdownWhenComplete
        {
            get
            {
                return GetBooleanValue("IsShutdownWhenComplete", false);
            }
            set
            {
                this.AddBooleanValue("IsShutdownWhenComplete", value);
            }
        }
        public string ToolTip
        {
            get
            {
                return this.GetValue(Protocol.ToolTip);
            }
            set
            {
                this.AddValue(Protocol.ToolTip, value);
            }
        }
        public bool UseIPM
        {
            get { return GetBooleanValue("UseIPM", false); }
            set { AddBooleanValue("UseIPM", value); }
        }


        /// <summary>
        /// Stored as an integer; a missing value gives Unknow.
        /// </summary>
        public Common.TaskVisibilityType VisibilityType
        {
            get
            {
                return (Common.TaskVisibilityType)this.GetIntValue("VisibilityType", (int)Common.TaskVisibilityType.Unknow);
            }
            set
            {
                this.AddIntValue("VisibilityType", (int)value);
            }
        }


        /// <summary>
        /// Keeps the handle and, only when it was created, stores the event name in the packet so
        /// the name travels in the JSON.
        /// </summary>
        public bool CreateNamedEvent(string namedEvent)
        {
            this._eventWaitHandle = Events.CreateNamedEvent(namedEvent);
            if (this._eventWaitHandle != null)
            {
                AddValue("NamedEvent", namedEvent);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true only if the event is signaled within the timeout. A null handle, from a
        /// missing or failed CreateNamedEvent, throws inside the try and gives false.
        /// </summary>
        public bool WaitNamedEvent(int milliSeconds)
        {
            try
            {
                return this._eventWaitHandle.WaitOne(milliSeconds);
            }
            catch(Exception ex)
            {
                Logger.Instance.Error("GenericPacket WaitNamedEvent Error:" + ex.Message, true);
            }
            return false;
        }

        /// <summary>
        /// Releases the handle and nulls it, so a second call does nothing and a later
        /// WaitNamedEvent returns false.
        /// </summary>
        public void CloseNamedEvent()
        {
            if (this._eventWaitHandle != null)
            {
                try
                {
                    this._eventWaitHandle.Close();
                }
                catch { }
                try
                {
                    this._eventWaitHandle.Dispose();
                }
                catch { }
                this._eventWaitHandle = null;
            }
        }

    }

}
