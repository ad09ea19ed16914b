/*
 * On serialization, stores its payload under a key equal to its own subtype, then hands off to
 * GenericPacket.ToJson.
 */
using System.Collections.Generic;
using Jalvivik.Common;
using Jalvivik.ObjectModule.MyKids;

namespace Jalvivik.ObjectModule
{
    public class xmlBaseCommon : GenericPacket
    {
        protected MyKidsGlobalSettings _myKidsGlobalSettings;
        protected MyKidsUserInfo _myKidsUserInfo;
        protected List<MyKidsUserInfo> _myKidsUserInfoList;
        protected MyKidsRule _myKidsRule;
        protected List<MyKidsRule> _myKidsRuleList;

        protected string _data = string.Empty;

        public override string ToJson()
        {
            // With MyKidsJsonDB on, only the first non-null field is stored as JSON, in this
            // order: global settings, user info, user list, rule, rule list. With both
            // _myKidsUserInfo and _myKidsRule set, only the user info is written; with none set,
            // an empty string is stored.
            if (LocalConfig.MyKidsJsonDB)
            {
                if (_myKidsGlobalSettings != null)
                    Store(subtype, SerializationHelper.ToJsonDocument<MyKidsGlobalSettings>(_myKidsGlobalSettings));
                else if (_myKidsUserInfo != null)
                    Store(subtype, SerializationHelper.ToJsonDocument<MyKidsUserInfo>(_myKidsUserInfo));
                else if (_myKidsUserInfoList != null)
                    Store(subtype, SerializationHelper.ToJsonDocument<List<MyKidsUserInfo>>(_myKidsUserInfoList));
                else if (_myKidsRule != null)
                    Store(subtype, SerializationHelper.ToJsonDocument<MyKidsRule>(_myKidsRule));
                else if (_myKidsRuleList != null)
                    Store(subtype, SerializationHelper.ToJsonDocument<List<MyKidsRule>>(_myKidsRuleList));
                else
                    Store(subtype, "");
            }
            else
            {
                // Otherwise the object fields are ignored and _data is stored; _data is empty
                // unless a subclass assigns it.
                Store(subtype, _data);
            }
            return base.ToJson();
        }

        public string GetRawData()
        {
            return _data;
        }
    }
}
