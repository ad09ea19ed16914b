/*
 * Holds one child's MyKids rule and converts it between a MyKidsRule object and its stored JSON
 * text. When LocalConfig.MyKidsJsonDB is set, the constructor deserializes straight into
 * _myKidsRule and each public method just reads or replaces that object. Otherwise the raw text is
 * kept in _data, and GetUserRule and SetUserRule read or overwrite single fields under the
 * userRules root. In that raw form a day schedule is an object with a count and an item list of
 * "0"/"1" strings. A custom site list is a count plus an item that is a single first/second object
 * when count is 1 and an array when count is above 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Jalvivik.Common;
using Jalvivik.ObjectModule.WebFiltering;

namespace Jalvivik.ObjectModule.MyKids
{
    public class myKidsUserRulePolicyPacket : xmlBaseCommon
    {
        /// <summary>
        /// Reads a day schedule object and maps each item string to a bool, with anything other
        /// than "0" counting as true: ["1","0","1"] gives [true,false,true]. The stored count is
        /// not checked. On any failure the output stays null and the error is logged.
        /// </summary>
        private void _stringArrayToBoolArray(JToken dayToken, out bool[] output)
        {
            output = null;
            try
            {
                var tmp = NewtonsoftHelper.DeserializeObject<TimeItem>(dayToken.ToString());
                var outArray = tmp.item.ToArray();
                output = Array.ConvertAll<string, bool>(outArray, delegate (string c) { return c != "0"; });
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Error - " + e.Message);
            }
        }

        /// <summary>
        /// Builds a JSON array of first/second objects from a site dictionary, with each integer
        /// value turned into a string. For example, {"a.com": 1} becomes
        /// [{"first":"a.com","second":"1"}]. The dictionary's enumeration order sets the array
        /// order, and the method returns null on failure.
        /// </summary>
        private JArray _getArray(JToken token, Dictionary<string, int> customSites)
        {
            try
            {
                var sites = token["userRules"]["SiteFilters"]["CustomSitesAllowed"];
                SiteItem siteItem = new SiteItem();
                string collection = string.Empty;


                foreach (var item in customSites)
                {
                    siteItem.item.Add(new item(item.Key, item.Value.ToString()));
                }


                // The pairs are serialized and read back into a new SiteItem before the
                // conversion, and the first list is then cleared.
                collection = NewtonsoftHelper.SerializesObject(siteItem);
                siteItem.item.Clear();

                var tmp = NewtonsoftHelper.DeserializeObject<SiteItem>(collection);
                return JArray.FromObject(tmp.item.ToArray());

            }
            catch (Exception e)
            {
                Logger.Instance.Error("Error - " + e.Message);
            }
            return null;
        }

        /// <summary>
        /// The reverse of _stringArrayToBoolArray: [true,false] gives {count: 24, item: ["1","0"]}.
        /// count is always 24 whatever the array length. A null array throws in the loop, which is
        /// logged and returns null.
        /// </summary>
        private JObject _boolArrayToJObject(bool[] array)
        {
            try
            {
                TimeItem tmp = new TimeItem();
                tmp.count = 24;
                tmp.item = new List<string>();
                foreach (bool item in array)
                {
                    tmp.item.Add(item ? "1" : "0");
                }
                return (JObject)JToken.FromObject(tmp);

            }
            catch (Exception e)
            {
                Logger.Instance.Error("Error - " + e.Message);
            }
            return null;
        }


        /// <summary>
        /// In raw form only userRules.UserID is read, without building the rest of the rule. A
        /// result of -1 means _data could not be parsed or lacked that field.
        /// </summary>
        public int GetRuleID()
        {
            #region JSON Implementation

            if (LocalConfig.MyKidsJsonDB)
            {
                return _myKidsRule.UserID;
            }

            #endregion

            MyKidsRule userRule = new MyKidsRule();
            try
            {
                JToken root = JObject.Parse(_data);
                return (int)root["userRules"]["UserID"];
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Error - " + e.Message);
            }
            return -1;
        }

        /// <summary>
        /// In JSON mode a null deserialization result is replaced with an empty rule, so the
        /// getters never see a null _myKidsRule straight after construction. Otherwise the text is
        /// stored unparsed, and malformed data only shows up as errors in the later calls.
        /// </summary>
        public myKidsUserRulePolicyPacket(string rawData)
        {
            #region JSON Implementation

            if (LocalConfig.MyKidsJsonDB)
            {
                _myKidsRule = NewtonsoftHelper.DeserializeObject<MyKidsRule>(rawData);
                if (_myKidsRule == null)
                {
                    _myKidsRule = new MyKidsRule();
                }
                return;
            }

            #endregion

            _data = rawData;
        }

        /// <summary>
        /// JSON mode returns the held object itself. Raw form builds a fresh MyKidsRule on each
        /// call, so changes to it reach _data only through SetUserRule. If a field is missing or
        /// malformed, the exception is logged and the partly filled rule is returned rather than
        /// null.
        /// </summary>
        public MyKidsRule GetUserRule()
        {
            #region JSON Implementation

            if (LocalConfig.MyKidsJsonDB)
            {
                return _myKidsRule;
            }

            #endregion

            MyKidsRule userRule = new MyKidsRule();
            try
            {
                JToken root = JObject.Parse(_data);
                userRule.TimeLimits = new MyKidsRules_TimeLimits();
                userRule.SiteFilters = new MyKidsRules_SiteFilters();
                userRule.AppFilters = new MyKidsRules_AppFilters();

                userRule.Version = (string)root["userRules"]["Version"];
                userRule.UserID = (int)root["userRules"]["UserID"];

                // Time Limits
                userRule.TimeLimits.WeeklyAllowedTime = (int)root["userRules"]["MyKidsRules_TimeLimits"]["WeeklyAllowedTime"];
                // SetUserRule writes these flags as "1"/"0" strings. The int cast reads them back,
                // and any nonzero value counts as true.
                userRule.TimeLimits.UseAdvancedSettings = ((int)root["userRules"]["MyKidsRules_TimeLimits"]["UseAdvancedSettings"] != 0);
                userRule.TimeLimits.MorningAccess = ((int)root["userRules"]["MyKidsRules_TimeLimits"]["MorningAccess"] != 0);
                userRule.TimeLimits.AfternoonAccess = ((int)root["userRules"]["MyKidsRules_TimeLimits"]["AfternoonAccess"] != 0);
                userRule.TimeLimits.EveningAccess = ((int)root["userRules"]["MyKidsRules_TimeLimits"]["EveningAccess"] != 0);
                userRule.TimeLimits.NightAccess = ((int)root["userRules"]["MyKidsRules_TimeLimits"]["NightAccess"] != 0);

                _stringArrayToBoolArray(root["userRules"]["MyKidsRules_TimeLimits"]["MondayAccess"], out userRule.TimeLimits.MondayAccess);
                _stringArrayToBoolArray(root["userRules"]["MyKidsRules_TimeLimits"]["TuesdayAccess"], out userRule.TimeLimits.TuesdayAccess);
                _stringArrayToBoolArray(root["userRules"]["MyKidsRules_TimeLimits"]["WednesdayAccess"], out userRule.TimeLimits.WednesdayAccess);
                _stringArrayToBoolArray(root["userRules"]["MyKidsRules_TimeLimits"]["ThursdayAccess"], out userRule.TimeLimits.ThursdayAccess);
                _stringArrayToBoolArray(root["userRules"]["MyKidsRules_TimeLimits"]["FridayAccess"], out userRule.TimeLimits.FridayAccess);
                _stringArrayToBoolArray(root["userRules"]["MyKidsRules_TimeLimits"]["SaturdayAccess"], out userRule.TimeLimits.SaturdayAccess);
                _stringArrayToBoolArray(root["userRules"]["MyKidsRules_TimeLimits"]["SundayAccess"], out userRule.TimeLimits.SundayAccess);

                // Site Filters - Custom Safelist
                userRule.SiteFilters.FilterType = (eMyKidsFilterType)(int)root["userRules"]["SiteFilters"]["FilterType"];
                // FilterCategoriesMask is a string that holds a serialized list of
                // URLCategoryGroupItem, so it is deserialized a second time.
                userRule.SiteFilters.CategoriesGroups = NewtonsoftHelper.DeserializeObject<List<URLCategoryGroupItem>>((string)root["userRules"]["SiteFilters"]["FilterCategoriesMask"]);

                userRule.SiteFilters.BlockAllSites = ((int)root["userRules"]["SiteFilters"]["BlockAllSites"] != 0);
                userRule.SiteFilters.CustomSitesAllowed = new Dictionary<string, int>();
                // count decides how item is read: 0 leaves the dictionary empty and ignores item,
                // 1 reads item as one object, and above 1 reads it as an array. A repeated site
                // key makes Add throw, which ends parsing before the blocked list.
                int count = (int)root["userRules"]["SiteFilters"]["CustomSitesAllowed"]["count"];

                if (count == 1) // this is needed cause when we convert to Jarray only applies for more than 1 rule.
                {
                    userRule.SiteFilters.CustomSitesAllowed.Add((string)root["userRules"]["SiteFilters"]["CustomSitesAllowed"]["item"]["first"], (int)root["userRules"]["SiteFilters"]["CustomSitesAllowed"]["item"]["second"]);
                }
                else if (count > 1) // avoid list size 2 if size is zero.
                {
                    foreach (JObject pair in ((JArray)root["userRules"]["SiteFilters"]["CustomSitesAllowed"]["item"]).Children<JObject>())
                    {
                        userRule.SiteFilters.CustomSitesAllowed.Add((string)pair["first"], (int)pair["second"]);
                    }
                }

                // Site Filters - Custom Blocklist
                userRule.SiteFilters.CustomSitesBlocked = new Dictionary<string, int>();
                // The blocked list follows the same count and item rule as the allowed list above.
                count = (int)root["userRules"]["SiteFilters"]["CustomSitesBlocked"]["count"];
                if (count == 1) // this is needed cause when we convert to Jarray only applies for more than 1 rule.
                {
                    userRule.SiteFilters.CustomSitesBlocked.Add((string)root["userRules"]["SiteFilters"]["CustomSitesBlocked"]["item"]["first"], (int)root["userRules"]["SiteFilters"]["CustomSitesBlocked"]["item"]["second"]);
                }
                else if (count > 1) // avoid list size 2 if size is zero.
                {
                    foreach (JObject pair in ((JArray)root["userRules"]["SiteFilters"]["CustomSitesBlocked"]["item"]).Children<JObject>())
                    {
                        userRule.SiteFilters.CustomSitesBlocked.Add((string)pair["first"], (int)pair["second"]);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Error - " + e.Message);
            }
            return userRule;
        }

        /// <summary>
        /// JSON mode keeps the caller's object by reference. Raw form writes fields into the
        /// existing _data document, so _data must already hold userRules with its
        /// MyKidsRules_TimeLimits, SiteFilters, CustomSitesAllowed and CustomSitesBlocked objects;
        /// a missing one throws and returns false. Version is not written.
        /// </summary>
        public bool SetUserRule(MyKidsRule userRule)
        {
            #region JSON Implementation

            if (LocalConfig.MyKidsJsonDB)
            {
                _myKidsRule = userRule; // its so simple no need to process anythign, message is the full packet by itself.
                return true;
            }

            #endregion

            try
            {
                JToken root = JObject.Parse(_data);
                root["userRules"]["UserID"] = userRule.UserID;

                // Time Limits
                root["userRules"]["MyKidsRules_TimeLimits"]["WeeklyAllowedTime"] = userRule.TimeLimits.WeeklyAllowedTime;
                // Booleans go out as "1"/"0" strings, while UserID and WeeklyAllowedTime stay
                // numbers.
                root["userRules"]["MyKidsRules_TimeLimits"]["UseAdvancedSettings"] = userRule.TimeLimits.UseAdvancedSettings ? "1" : "0";
                root["userRules"]["MyKidsRules_TimeLimits"]["MorningAccess"] = userRule.TimeLimits.MorningAccess ? "1" : "0";
                root["userRules"]["MyKidsRules_TimeLimits"]["AfternoonAccess"] = userRule.TimeLimits.AfternoonAccess ? "1" : "0";
                root["userRules"]["MyKidsRules_TimeLimits"]["EveningAccess"] = userRule.TimeLimits.EveningAccess ? "1" : "0";
                root["userRules"]["MyKidsRules_TimeLimits"]["NightAccess"] = userRule.TimeLimits.NightAccess ? "1" : "0";
                // Each day is rebuilt as a new count-and-item object that replaces whatever was
                // stored before.
                root["userRules"]["MyKidsRules_TimeLimits"]["MondayAccess"] = _boolArrayToJObject(userRule.TimeLimits.MondayAccess);
                root["userRules"]["MyKidsRules_TimeLimits"]["TuesdayAccess"] = _boolArrayToJObject(userRule.TimeLimits.TuesdayAccess);
                root["userRules"]["MyKidsRules_TimeLimits"]["WednesdayAccess"] = _boolArrayToJObject(userRule.TimeLimits.WednesdayAccess);
                root["userRules"]["MyKidsRules_TimeLimits"]["ThursdayAccess"] = _boolArrayToJObject(userRule.TimeLimits.ThursdayAccess);
                root["userRules"]["MyKidsRules_TimeLimits"]["FridayAccess"] = _boolArrayToJObject(userRule.TimeLimits.FridayAccess);
                root["userRules"]["MyKidsRules_TimeLimits"]["SaturdayAccess"] = _boolArrayToJObject(userRule.TimeLimits.SaturdayAccess);
                root["userRules"]["MyKidsRules_TimeLimits"]["SundayAccess"] = _boolArrayToJObject(userRule.TimeLimits.SundayAccess);

                // Site Filters - Custom Safelist

                root["userRules"]["SiteFilters"]["FilterType"] = (int)userRule.SiteFilters.FilterType;
                // The category list is stored as a serialized string inside the document, in the
                // form GetUserRule reads.
                root["userRules"]["SiteFilters"]["FilterCategoriesMask"] = NewtonsoftHelper.SerializesObject(userRule.SiteFilters.CategoriesGroups);
                root["userRules"]["SiteFilters"]["BlockAllSites"] = userRule.SiteFilters.BlockAllSites ? "1" : "0";

                // When SetCustomFilter returns true, the FilterType written above is overridden:
                // BlockAllSites gives None and 0, otherwise Custom and 2. The caller's userRule is
                // changed as well, not only the document.
                if (LocalConfig.Instance.SetCustomFilter())
                {
                    if (userRule.SiteFilters.BlockAllSites)
                    {
                        userRule.SiteFilters.FilterType = eMyKidsFilterType.eMyKidsFilterType_None;
                        root["userRules"]["SiteFilters"]["FilterType"] = 0;

                    }
                    else
                    {
                        userRule.SiteFilters.FilterType = eMyKidsFilterType.eMyKidsFilterType_Custom;
                        root["userRules"]["SiteFilters"]["FilterType"] = 2;
                    }                   
                }

                string jSiteList = string.Empty;
                // For an empty list only count is set to 0, and any earlier item stays in place;
                // GetUserRule ignores item when count is 0.
                root["userRules"]["SiteFilters"]["CustomSitesAllowed"]["count"] = userRule.SiteFilters.CustomSitesAllowed.Count();
                if (userRule.SiteFilters.CustomSitesAllowed.Count() == 1) // this is needed cause when we convert to Jarray only applies for more than 1 rule.
                {
                    JObject siteItem = root["userRules"]["SiteFilters"]["CustomSitesAllowed"] as JObject;
                    // The single pair is written with both first and second as strings, such as
                    // {"first":"a.com","second":"1"}.
                    jSiteList = "{" + string.Format("\"first\":\"{0}\",\"second\":\"{1}\"", userRule.SiteFilters.CustomSitesAllowed.ElementAt(0).Key, userRule.SiteFilters.CustomSitesAllowed.ElementAt(0).Value) + "}";
                    // Any existing "item" entry is replaced.
                    siteItem["item"] = JObject.Parse(jSiteList);
                }
                
                if (userRule.SiteFilters.CustomSitesAllowed.Count() > 1)
                {
                    // Two or more pairs replace item with the array from _getArray.
                    root["userRules"]["SiteFilters"]["CustomSitesAllowed"]["item"] = _getArray(root, userRule.SiteFilters.CustomSitesAllowed);
                }
                // The allowed list is saved to _data, and that text is parsed again before the
                // blocked list is written.
                _data = root.ToString();

                // Site Filters - Custom Blocklist
                root = JToken.Parse(_data);
                root["userRules"]["SiteFilters"]["CustomSitesBlocked"]["count"] = userRule.SiteFilters.CustomSitesBlocked.Count();
                if (userRule.SiteFilters.CustomSitesBlocked.Count() == 1) // this is needed cause when we convert to Jarray only applies for more than 1 rule.
                {
                    JObject siteItem = root["userRules"]["SiteFilters"]["CustomSitesBlocked"] as JObject;
                    jSiteList = "{" + string.Format("\"first\":\"{0}\",\"second\":\"{1}\"", userRule.SiteFilters.CustomSitesBlocked.ElementAt(0).Key, userRule.SiteFilters.CustomSitesBlocked.ElementAt(0).Value) + "}";
                    siteItem["item"] = JObject.Parse(jSiteList);
                }

                if (userRule.SiteFilters.CustomSitesBlocked.Count() > 1)
                {
                    root["userRules"]["SiteFilters"]["CustomSitesBlocked"]["item"] = _getArray(root, userRule.SiteFilters.CustomSitesBlocked);
                }
                _data = root.ToString();


                // A parsed document always prints as non-empty text, so a complete write returns
                // true.
                return (!string.IsNullOrEmpty(_data));
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Error - " + e.Message);
            }
            return false;
        }

        #region Data Types

        /// <summary>
        /// The shape of one day's schedule: a count plus the per-slot "0"/"1" strings.
        /// </summary>
        private class TimeItem
        {
            public int count;
            public List<string> item;
        }

        /// <summary>
        /// One site entry, with the site in first and its value as text in second.
        /// </summary>
        private class item
        {
            public string first;
            public string second;
            public item(string f, string s)
            {
                first = f;
                second = s;
            }
        }

        /// <summary>
        /// Wrapper whose item list becomes the array that _getArray returns.
        /// </summary>
        private class SiteItem
        {
            public List<item> item;
            public SiteItem()
            {
                item = new List<item>();
            }
        }

        #endregion

    }
}
