/*
 * Keeps the MyKids child profiles in memory, keyed by user ID, and moves them to and from the
 * stored packet. The constructor reads the stored list of per-child strings into _users. The
 * update, delete and sync methods then change that dictionary, and ToJson writes it back before
 * calling the base ToJson. LocalConfig.MyKidsJsonDB picks the format at both ends: when it is set,
 * each child is a JSON document built from MyKidsUserInfo; otherwise each child is a raw string
 * filled from a template file. The template is read only when the flag is off at construction, so
 * ToJson's template path depends on that.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Policy;
using System.Xml.Serialization;

using System.Linq;
using Jalvivik.Common;

namespace Jalvivik.ObjectModule.MyKids
{
    public class myKidsUserCollectionPolicyPacket : xmlBaseCommon
    {
        /// <summary>
        /// Any failure is logged and rethrown, so ToJson stops instead of storing an empty entry for
        /// that child.
        /// </summary>
        private string _getRawUserInfoFromTemplate(MyKidsUserInfo userInfo)
        {
            // Strings are immutable, so building a packet from _rawUserTemplate for each child
            // never changes the template kept for the next child.
            try
            {
                myKidsUserInfoPolicyPacket iPacket = new myKidsUserInfoPolicyPacket(_rawUserTemplate);
                // A false result from SetUserInfo becomes an exception so that it takes the same
                // log-and-rethrow path as any other failure.
                if (!iPacket.SetUserInfo(userInfo))
                {
                    throw new Exception("Failed to fill the user template");
                }
                return iPacket.GetRawData();
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Error - " + e.Message);
                throw;
            }
        }

        /// <summary>
        /// Entries are added with Dictionary.Add, which throws on a repeated ID. UpdateKid removes
        /// any old entry first so that it can replace it.
        /// </summary>
        private Dictionary<int, MyKidsUserInfo> _users = new Dictionary<int, MyKidsUserInfo>();
        /// <summary>
        /// Built once per instance under the config folder and read only in the non-JSON path of
        /// the constructor.
        /// </summary>
        private string _templateFilePath = Path.Combine(Directories.GetConfigFolder(), @"Plugins\MyKids\Templates", "UserTemplate.xml");
        /// <summary>
        /// Stays empty when MyKidsJsonDB is set at construction, because the constructor returns
        /// before loading it.
        /// </summary>
        private string _rawUserTemplate = string.Empty;

        /// <summary>
        /// All errors are logged and swallowed; a bad user entry is skipped and the remaining users
        /// are still loaded.
        /// </summary>
        public myKidsUserCollectionPolicyPacket(string packet)
        {
            try
            {
                GetPacket(packet);
                // Both load paths below expect _data to hold a JSON list of per-child strings.
                _data = GetStored(subtype);

                #region JSON Implementation

                if (LocalConfig.MyKidsJsonDB)
                {
                    myKidsUserInfoPolicyPacket myKidsInfo = null;
                    var rawUserInfoList = NewtonsoftHelper.DeserializeObject<List<string>>(_data);
                    if (rawUserInfoList == null)
                    {
                        rawUserInfoList = new List<string>(); // make sure just not null in case of first tiem when _data emptys.
                    }
                    foreach (var item in rawUserInfoList)
                    {
                        try
                        {
                            // The user ID stored inside the child's own data becomes the
                            // dictionary key.
                            myKidsInfo = new myKidsUserInfoPolicyPacket(item);
                            // Dictionary.Add throws on a repeated user ID, which skips that
                            // entry only.
                            _users.Add(myKidsInfo.GetUserID(), myKidsInfo.GetUserInfo());
                        }
                        catch (Exception e)
                        {
                            Jalvivik.Common.Logger.Instance.Error("Error - " + e.Message);
                        }
                    }
                    return; // JSON Impelemtation not to use the XML Implementation. At some point It should be replaced by the XML.
                }

                #endregion

                // Only the non-JSON mode needs the template, since ToJson fills it once per child
                // when MyKidsJsonDB is off.
                _rawUserTemplate = SerializationHelper.XmlFileJoJsonString(_templateFilePath);

                #region Old Load For XML Implementation.

                // Nothing stored yet means no children. The template is already loaded above, so
                // ToJson can still write children added later.
                if (string.IsNullOrEmpty(_data))
                {
                    return;
                }
                myKidsUserInfoPolicyPacket info = null;
                List<string> ruleList = NewtonsoftHelper.DeserializeObject<List<string>>(_data);
                foreach (string userInfo in ruleList) // here the user already exists in jalvivik and not created by the parent.
                {
                    try
                    {
                        info = new myKidsUserInfoPolicyPacket(userInfo);
                        _users.Add(info.GetUserID(), info.GetUserInfo());
                    }
                    catch (Exception e)
                    {
                        Jalvivik.Common.Logger.Instance.Error("Error - " + e.Message);
                    }
                }

                #endregion

            }
            catch (Exception e)
            {
                // A failure outside the per-child loops, such as in GetPacket or the template
                // read, leaves _users with whatever had loaded up to that point.
                Jalvivik.Common.Logger.Instance.Error("Error - " + e.Message);
            }
        }

        /// <summary>
        /// Writes _users back into the base packet fields and returns base.ToJson(). It returns an
        /// empty string when any step throws, including a template failure for one child, and in
        /// that case _data keeps its earlier value.
        /// </summary>
        public string ToJson()
        {
            string jsonType = string.Empty;
            try
            {
                
                // kids array
                List<string> rulesList = new List<string>();
                // Dictionary order sets list order. For example, two children in non-JSON mode
                // give a two-element list of filled template strings, which is then serialized
                // into _data.
                foreach (KeyValuePair<int, MyKidsUserInfo> user in _users)
                {
                    if (LocalConfig.MyKidsJsonDB)
                    {
                        rulesList.Add(SerializationHelper.ToJsonDocument(user.Value));
                    }
                    else
                    {
                        rulesList.Add(_getRawUserInfoFromTemplate(user.Value));
                    }
                }
                if (rulesList.Count() > 0)
                {
                    if (LocalConfig.MyKidsJsonDB)
                    {
                        // The list is rebuilt from scratch on every call by reading each child's
                        // JSON document back as a MyKidsUserInfo.
                        _myKidsUserInfoList = new List<MyKidsUserInfo>();
                        foreach (string userInfo in rulesList)
                        {
                            _myKidsUserInfoList.Add(NewtonsoftHelper.DeserializeObject<MyKidsUserInfo>(userInfo, true, false));
                        }
                    }
                    else
                    {
                        _data = NewtonsoftHelper.SerializesObject(rulesList); // keep raw values.
                    }
                    rulesList.Clear();
                }
                else
                {
                    // With no children both forms are cleared, so no earlier children remain in
                    // either field.
                    _myKidsUserInfoList = null;
                    _data = string.Empty;
                }

                jsonType = base.ToJson();


            }
            catch (Exception e)
            {
                Jalvivik.Common.Logger.Instance.Error("Error - " + e.Message);
            }
            return jsonType;
        }

        /// <summary>
        /// Returns the live dictionary, not a copy, so any change a caller makes goes straight into
        /// this packet's children.
        /// </summary>
        public Dictionary<int, MyKidsUserInfo> GetKidsCollection()
        {
            return _users;            
        }

        /// <summary>
        /// A new list over the current values. Adding or removing list items leaves _users alone,
        /// but the MyKidsUserInfo objects themselves are shared.
        /// </summary>
        public List<MyKidsUserInfo> GetKidsListCollection()
        {
            return new List<MyKidsUserInfo>(_users.Values); 
        }

        /// <summary>
        /// Refreshes each child's Name from the Windows account whose SID matches the child's
        /// WindowsUsername, and returns true if at least one name changed. Children flagged
        /// IsAllProfilesAccount are left out of both passes, and accounts that are not found are
        /// only logged, never removed.
        /// </summary>
        public bool SyncWithWindowsAccounts()
        {
            var returnValue = false;
            try
            {
                var localWindowsAccounts = Jalvivik.ObjectModule.WindowsAccounts.WindowsAccountsMgr.GetLocalMachineWindowsAccount();
                Jalvivik.ObjectModule.WindowsAccounts.WindowsMember account = null;

                // Local Windows Accounts
                var localWindowsUsers = _users.Where(x => (!x.Value.IsAllProfilesAccount) && (!x.Value.IsDomainAccount)).ToDictionary(x => x.Key, x => x.Value);
                // ToDictionary copies only references, so setting Name below updates the same
                // MyKidsUserInfo objects held in _users.
                foreach (var user in localWindowsUsers)
                {
                    // WindowsUsername holds a SID here, and both sides are lowercased, so SIDs
                    // that differ only in case still match.
                    account = localWindowsAccounts.FirstOrDefault(x => x.SID.ToLower() == user.Value.WindowsUsername.ToLower());
                    if (account != null)
                    {
                        if (user.Value.Name.ToLower() != account.Name.ToLower())
                        {
                            Logger.Instance.Warn("_syncRulesWithWinodwsAccounts - User:" + user.Value.Name + " Changed to:" + account.Name);
                            user.Value.Name = account.Name;
                            returnValue = true;
                        }
                    }
                    else
                    {
                        Logger.Instance.Warn("_syncRulesWithWinodwsAccounts - User:" + user.Value.WindowsUsername + " was not found, Probabally deleted.");
                    }
                }

                // Domain Windows Accounts
                Jalvivik.ObjectModule.WindowsAccounts.WindowsMember domainAccount = null;
                var domainUsers = _users.Where(x => (x.Value.IsDomainAccount) && (!x.Value.IsAllProfilesAccount)).ToDictionary(x => x.Key, x => x.Value);
                foreach (var user in domainUsers)
                {
                    // Domain children are looked up one at a time by SID rather than against a
                    // prefetched list.
                    domainAccount = WindowsAccounts.WindowsDomainAccountsMgr.GetWindowsMemberBySid(user.Value.WindowsUsername);
                    if (domainAccount != null)
                    {
                        if (user.Value.Name.ToLower() != domainAccount.Name.ToLower())
                        {
                            Logger.Instance.Warn("_syncRulesWithWinodwsAccounts - Domain User:" + user.Value.Name + " Changed to:" + domainAccount.Name);
                            user.Value.Name = domainAccount.Name;
                            returnValue = true;
                        }
                    }
                    else
                    {
                        Logger.Instance.Warn("_syncRulesWithWinodwsAccounts - Domain User:" + user.Value.WindowsUsername + " was not found, Probabally deleted.");
                    }
                }


            }
            catch (Exception e)
            {
                // An exception stops the sync where it is. Names already changed stay changed, and
                // returnValue still reports them.
                Jalvivik.Common.Logger.Instance.Error("SyncWithWindowsAccounts Collection Error - " + e.Message);
            }
            return returnValue;

        }
        /// <summary>
        /// Copies the caller's dictionary, so later changes to that dictionary do not reach _users.
        /// A null argument throws inside the copy and returns false with _users unchanged.
        /// </summary>
        public bool UpdateKids(Dictionary<int, MyKidsUserInfo> users)
        {
            try
            {
                _users = new Dictionary<int, MyKidsUserInfo>(users);
                return true;
            }
            catch (Exception e)
            {
                Jalvivik.Common.Logger.Instance.Error("Error - " + e.Message);
            }
            return false;
        }

        public bool UpdateKids(List<MyKidsUserInfo> users)
        {
            try
            {
                // The dictionary is cleared before adding, so a repeated UserID stops the loop
                // with only the entries before it. For example, IDs 3, 5, 3 leave 3 and 5 and
                // return false.
                _users.Clear();
                foreach (MyKidsUserInfo item in users)
                {
                    _users.Add(item.UserID, item);
                }
                return true;
            }
            catch (Exception e)
            {
                Jalvivik.Common.Logger.Instance.Error("Error - " + e.Message);
            }
            return false;
        }

        public bool UpdateKid(MyKidsUserInfo userInfo)
        {
            try
            {
                try
                {
                    // Removing first turns the Add into a replace: an existing child with the same
                    // UserID is overwritten and a new one is inserted.
                    _users.Remove(userInfo.UserID);
                }
                catch (Exception)
                { }
                _users.Add(userInfo.UserID, userInfo);               
                return true;
            }
            catch (Exception e)
            {
                Jalvivik.Common.Logger.Instance.Error("Error - " + e.Message);
            }
            return false;
        }

        public bool DeleteKid(int userID)
        {
            try
            {
                // Returns false when no child has that ID.
                return _users.Remove(userID);                
            }
            catch (Exception e)
            {
                Jalvivik.Common.Logger.Instance.Error("Error - " + e.Message);
            }
            return false;
        }

        public bool Purge()
        {
            // Clearing in place also empties the same dictionary for any caller still holding it
            // from GetKidsCollection. Reset then runs on the base state, and the method returns
            // true in every case.
            _users?.Clear();
            Reset();
            return true;
        }
    }
}
