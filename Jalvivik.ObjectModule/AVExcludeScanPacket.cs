/*
 * Builds and reads a packet on the AV policies channel that carries scan exclusions: keys mapped
 * to integer masks or WSA item types, plus a JSON list of apps under ExcludedApps. Writers store
 * each entry as a key/value pair in the inherited packet store. Readers parse the same pairs back,
 * so the integer written by AddExcluded is the one GetExcluded or GetExcludedWSA casts on read.
 * Shell-extension input goes through AddShellExtPacketListValues, which also records each accepted
 * key in Items.
 */
using System;
using System.Collections.Generic;
using Jalvivik.ObjectModule.AppsMgr;
using Jalvivik.Common;

namespace Jalvivik.ObjectModule
{
    public class AVExcludeScanPacket : GenericPacket
    {
        /// <summary>
        /// Holds the keys accepted by AddShellExtPacketListValues with the Item_ prefix removed;
        /// nothing here clears it, so repeated calls append.
        /// </summary>
        public List<string> Items = new List<string>();

        public AVExcludeScanPacket()
        {
            Set(Protocol.AVScanner.ODType, Protocol.AVScanner.SubTypeExcludedDirectories, Protocol.AVScanner.AVPoliciesChannelID);            
        }
        
        public List<AppExcludeItem> GetCamMicExcluded2()
        {
            String excl = GetValue("ExcludedApps", "");
            // A missing or empty ExcludedApps value returns an empty list instead of reaching the
            // deserializer.
            if (String.IsNullOrEmpty(excl))
                return new List<AppExcludeItem>();

            return Jalvivik.Common.NewtonsoftHelper.DeserializeObject<List<AppExcludeItem>>(excl, true);
        }

        public Boolean AddCamMicExcluded2(List<AppExcludeItem> excludedApps)
        {
            // A null argument is written as an empty list, so the ExcludedApps key is written in
            // both cases.
            return AddValue("ExcludedApps", NewtonsoftHelper.SerializesObject(excludedApps != null ? excludedApps : new List<AppExcludeItem>()));
        }

        public List<KeyValuePair<string, AVExcludeMask>> GetExcluded()
        {
            List<KeyValuePair<string, AVExcludeMask>> excluded = new List<KeyValuePair<string, AVExcludeMask>>();

            List<KeyValuePair<string, string>> excludedList = GetAllListValues();

            if (excludedList != null)
            {                
                foreach (KeyValuePair<string, string> ex in excludedList)
                {
                    // Int32.Parse throws on a non-numeric value, and nothing here catches it. The
                    // enum cast does no range check, so a stored 5 becomes mask 5 whether or not 5
                    // is a defined member.
                    excluded.Add(new KeyValuePair<string, AVExcludeMask>(ex.Key, (AVExcludeMask)Int32.Parse(ex.Value)));
                }
            }

            return excluded;
        }

        public List<KeyValuePair<string, WSAExcludeItemType>> GetExcludedWSA()
        {
            List<KeyValuePair<string, WSAExcludeItemType>> excluded = new List<KeyValuePair<string, WSAExcludeItemType>>();

            List<KeyValuePair<string, string>> excludedList = GetAllListValues();

            if (excludedList != null)
            {
                foreach (KeyValuePair<string, string> ex in excludedList)
                {
                    excluded.Add(new KeyValuePair<string, WSAExcludeItemType>(ex.Key, (WSAExcludeItemType)Int32.Parse(ex.Value)));
                }
            }

            return excluded;
        }

        public bool AddExcluded(List<KeyValuePair<string, AVExcludeMask>> listExcluded)
        {
            foreach (KeyValuePair<string, AVExcludeMask> kp in listExcluded)
            {
                AddIntValue(kp.Key, (int)kp.Value);
            }
            // Returns true whatever AddIntValue returned; a null list throws from the foreach.
            return true;
        }

        public bool AddExcluded(List<KeyValuePair<string, int>> listExcluded)
        {
            foreach (KeyValuePair<string, int> kp in listExcluded)
            {
                AddIntValue(kp.Key, kp.Value);
            }
            return true;
        }
        public bool AddShellExtPacketListValues(List<KeyValuePair<string, string>> listValues)
        {
            bool bRet = true;
            try
            {
                if (listValues == null || listValues.Count == 0)
                {
                    Jalvivik.Common.Logger.Instance.Warn("Empty exclude list from Shell Ext.");
                    return false;
                }
                string shortKey = string.Empty;

                foreach (KeyValuePair<string, string> kp in listValues)
                {
                    if (kp.Key.StartsWith("Item_"))
                    {
                        // Strips the prefix, so Item_3 becomes 3, and keys without the prefix are
                        // skipped. bRet ends as the result of the last stored item only, and it
                        // stays true if no key matched.
                        shortKey = kp.Key.Substring("Item_".Length);
                        Items.Add(shortKey);
                        bRet = AddValue(shortKey, kp.Value);
                    }
                }
            }
            catch (Exception ex)
            {
                Jalvivik.Common.Logger.Instance.Error("Error - " + ex.Message);
                bRet = false;
            }
            return bRet;
        }
    }
}
