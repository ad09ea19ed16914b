/*
 * Wraps one kid user's profile. It keeps the profile either as a MyKidsUserInfo object (JSON-DB
 * mode) or as raw JSON text in _data with a "userInfo" object. GetUserInfo and SetUserInfo convert
 * between that text and the object field by field, storing booleans as 1/0 and enums as integers.
 * SyncWithWindowsAccounts reads the profile through GetUserInfo and checks the _userInfoReadFailed
 * flag that call leaves behind. It then resolves the current Windows account name from the stored
 * SID, and writes the profile back through SetUserInfo when the name or SID changed.
 */
using Newtonsoft.Json.Linq;
using Jalvivik.Common;
using System;

namespace Jalvivik.ObjectModule.MyKids
{
    public class myKidsUserInfoPolicyPacket : xmlBaseCommon
    {
        public myKidsUserInfoPolicyPacket(string rawData)
        {
            if (LocalConfig.MyKidsJsonDB)
            {
                // A null deserialization result is replaced by an empty profile, so the getters
                // return an object rather than null.
                _myKidsUserInfo = NewtonsoftHelper.DeserializeObject<MyKidsUserInfo>(rawData);
                if (_myKidsUserInfo == null)
                {
                    _myKidsUserInfo = new MyKidsUserInfo();
                }
            }
            else
            {
                // The text is kept unparsed, so bad input shows up only when an accessor parses
                // it.
                _data = rawData;
            }
        }

        /// <summary>
        /// Returns the raw text; in JSON-DB mode this constructor does not assign _data.
        /// </summary>
        public string GetData()
        {
            return _data;
        }

        
        public MyKidsUserInfo GetMyKidsUserInfo()
        {
            return _myKidsUserInfo;
        }

        public int GetUserID()
        {
            if (LocalConfig.MyKidsJsonDB)
            {
                return _myKidsUserInfo.UserID;
            }
            try
            {
                // Returns -1 when the text cannot be parsed or lacks an integer UserID.
                var result = JObject.Parse(_data);
                return ((int)result["userInfo"]["UserID"]);
            }
            catch (Exception ex)
            {
                Jalvivik.Common.Logger.Instance.Error("Error - " + ex.Message);
            }
            return -1;
        }

        /// <summary>
        /// Reset at the start of each GetUserInfo and set only when the raw read fails. It is
        /// meaningful only right after a GetUserInfo call, and JSON-DB mode always leaves it false.
        /// </summary>
        private bool _userInfoReadFailed;

        public MyKidsUserInfo GetUserInfo()
        {
            _userInfoReadFailed = false;
            if (LocalConfig.MyKidsJsonDB)
            {
                return _myKidsUserInfo;
            }
            // Any missing or mistyped field except IsDomainAccount stops the read. The method then
            // sets the failure flag and returns the partly filled object.
            MyKidsUserInfo info = new MyKidsUserInfo();
            try
            {
                var obj = JObject.Parse(_data);
                info.Version =(string)obj["userInfo"]["Version"];
                info.UserID = (int)obj["userInfo"]["UserID"];
                info.Name= (string)obj["userInfo"]["Name"];
                info.Password= (string)obj["userInfo"]["Password"];
                // IsDomainAccount may be absent. Its own try keeps a missing value at the default
                // instead of stopping the read.
                try
                {
                    info.IsDomainAccount = ((int)obj["userInfo"]["IsDomainAccount"] == 0? false:true);
                }
                catch (Exception) { }
                info.IsWindowsUser= ((int)obj["userInfo"]["IsWindowsUser"] == 0 ? false : true);
                info.WindowsUsername = (string)obj["userInfo"]["WindowsUsername"];
                info.Type = (eMyKidsUserType)(int)obj["userInfo"]["Type"];
                info.Category = (eMyKidsUserCategory)(int)obj["userInfo"]["Category"];
                info.Age = (int)obj["userInfo"]["Age"];
                info.UserImage = (string)obj["userInfo"]["UserImage"];
                info.Version =(string)obj["userInfo"]["Version"];
                info.LastQuickReportGenerationTime =(int)obj["userInfo"]["LastQuickReportGenerationTime"];
                info.LastFullReportGenerationTime = (int)obj["userInfo"]["LastFullReportGenerationTime"];
            }
            catch (Exception ex)
            {
                _userInfoReadFailed = true;
                Jalvivik.Common.Logger.Instance.Error("Error - " + ex.Message);
            }
            return info;
        }

        // Check if WindowsAccount Name have changed, and update MyKidsUserInfo. return true if update was done
        public bool SyncWithWindowsAccounts()
        {
            try
            {
                MyKidsUserInfo user = this.GetUserInfo();
                if (_userInfoReadFailed)
                {
                    return false;
                }
                // All-profiles entries are never renamed or written back.
                if(user.IsAllProfilesAccount)
                {
                    return false;
                }

                string currentName = string.Empty;
                bool REFRESH = false;
                // For local accounts, WindowsUsername holds a SID, which is resolved to the
                // current account name.
                if (!user.IsDomainAccount)
                {
                    currentName = Jalvivik.ObjectModule.WindowsAccounts.WindowsAccountsMgr.SIDToName(user.WindowsUsername);
                }
                else
                {
                    if (string.IsNullOrEmpty(user.WindowsUsername))
                    {
                        // Domain profiles without a SID look it up by their stored name. Finding
                        // one is enough on its own to write the profile back.
                        user.WindowsUsername = Jalvivik.ObjectModule.WindowsAccounts.WindowsDomainAccountsMgr.NameToSID(user.Name);
                        REFRESH = REFRESH || !string.IsNullOrEmpty(user.WindowsUsername);

                    }
                    if (!string.IsNullOrEmpty(user.WindowsUsername))
                    {
                        currentName = Jalvivik.ObjectModule.WindowsAccounts.WindowsDomainAccountsMgr.SIDToName(user.WindowsUsername);
                    }
                }
                // Names are compared case-insensitively. With a stored "Kid", a current "kid"
                // changes nothing, while "Kid2" replaces the name, triggers SetUserInfo and makes
                // the method return true.
                if (!string.IsNullOrEmpty(currentName) && !currentName.ToLower().Equals(user.Name.ToLower()))
                {
                    user.Name = currentName;
                    REFRESH = true;
                }
                if (REFRESH == true)
                {
                    this.SetUserInfo(user);
                    return true;
                }
            }
            catch (Exception er)
            {
                Jalvivik.Common.Logger.Instance.Error("Error - " + er.Message);
            }
            return false;
        }
        public bool SetUserInfo(MyKidsUserInfo userInfo)
        {
            if (LocalConfig.MyKidsJsonDB)
            {
                _myKidsUserInfo = userInfo;
                return true;
            }

            try
            {
                // Needs _data to hold a "userInfo" object already: if it is missing, the first
                // assignment throws and the method returns false. Null strings are written as
                // empty strings, and _data changes only if every assignment succeeds.
                var obj = JObject.Parse(_data);
                obj["userInfo"]["UserID"] = userInfo.UserID;
                obj["userInfo"]["Name"] = userInfo.Name?? "";
                obj["userInfo"]["Password"] = userInfo.Password ?? "";
                obj["userInfo"]["IsDomainAccount"] =userInfo.IsDomainAccount==true?1:0;
                obj["userInfo"]["IsWindowsUser"] = userInfo.IsWindowsUser == true ? 1 : 0;
                obj["userInfo"]["WindowsUsername"] = userInfo.WindowsUsername ?? "";
                obj["userInfo"]["Type"] = (int)userInfo.Type;
                obj["userInfo"]["Category"] = (int)userInfo.Category;
                obj["userInfo"]["Age"] = userInfo.Age;
                obj["userInfo"]["UserImage"] = userInfo.UserImage ?? "";
                obj["userInfo"]["Version"] = userInfo.Version ?? "";
                obj["userInfo"]["LastQuickReportGenerationTime"] =userInfo.LastQuickReportGenerationTime;
                obj["userInfo"]["LastFullReportGenerationTime"] = userInfo.LastFullReportGenerationTime;
                _data = obj.ToString();
                return String.IsNullOrEmpty(_data) ? false : true;
            }
            catch (Exception ex)
            {
                Jalvivik.Common.Logger.Instance.Error("Error - " + ex.Message);
            }
            
            return false;
        }
    }
}
