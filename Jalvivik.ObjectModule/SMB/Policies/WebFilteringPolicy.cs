/*
 * Maintains one JSON web filtering policy file and turns policy JSON into the MyKids global
 * settings, user and rule packets. GenerateDefault writes an adult-category default covering every
 * account through the "*" sid, but only when the file is missing. Save replaces the file after
 * moving the previous one aside, and GetVersionID reads back its id and version. These three
 * serialise their file access through one static lock on a path computed once from the plugin
 * database folder. Import works on a JSON string, not the file, and yields global settings, user
 * collection and rule collection JSON from the profiles it holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Jalvivik.Common;
using System.Runtime.Serialization.Json;
using System.ComponentModel;
using Jalvivik.ObjectModule.MyKids;
using Newtonsoft.Json.Converters;
using Jalvivik.ObjectModule.WebFiltering;
using Jalvivik.ObjectModule.SMBPolicies;

namespace Jalvivik.ObjectModule.SMB.Policies
{
    /// <summary>
    /// Only GenerateDefault creates an instance, to call _generateDefault; every other member is
    /// static.
    /// </summary>
    public class WebFilteringPolicy
    {

        public WebFilteringPolicy()
        {

        }

        /// <summary>
        /// Builds one profile named "All Profiles" with sid "*" in the adult category. Its category
        /// groups come from the stored adult URL category policy, every weekday is fully allowed,
        /// it has no custom domains, and category filtering stays on. id and version are written as
        /// empty strings. The file is written without taking _locker; its only caller,
        /// GenerateDefault, already holds it.
        /// </summary>
        private bool _generateDefault()
        {
            try
            {

                MyKidsUserInfo userIno = new MyKidsUserInfo();
                userIno.Category = eMyKidsUserCategory.eMyKidsUserCategory_Adult;

                // The stored adult category policy is imported into the group list that becomes
                // the profile's categoryGroups.
                List<URLCategoryGroupItem> URLCategoryGroupArr = UrlCategoriesPolicy.Import(UrlCategoriesPolicy.StoredPolicyContent(userIno.Category));

                Dictionary<string, string[]> timeLimits;
                // Each day gets 24 entries, all the string "true". The same array instance is used
                // for all seven days and is serialised into the JObject below.
                var weekDayActivationFlags = new string[24];
                for (int i = 0; i < weekDayActivationFlags.Count(); i++)
                    weekDayActivationFlags[i] = "true";
                timeLimits = new Dictionary<string, string[]> {
                    {eMy20TimeLimit.monday.ToString(), weekDayActivationFlags},
                    {eMy20TimeLimit.tuesday.ToString(), weekDayActivationFlags},
                    {eMy20TimeLimit.wednesday.ToString(), weekDayActivationFlags},
                    {eMy20TimeLimit.thursday.ToString(), weekDayActivationFlags},
                    {eMy20TimeLimit.friday.ToString(), weekDayActivationFlags},
                    {eMy20TimeLimit.saturday.ToString(), weekDayActivationFlags},
                    {eMy20TimeLimit.sunday.ToString(), weekDayActivationFlags},
                };


                // Flags and numbers such as enabled, isDomainAccount, category and age are written
                // as strings. Import reads them back through JToken casts to bool and int, which
                // Json.NET converts from strings like "true" or "3".
                JObject jsonObj = new JObject() { 
                        {PolicyAttributes.id.ToString(), ""}, 
                        {PolicyAttributes.type.ToString(),effectivePolicyType.effectiveWebFilteringPolicies.ToString()},  
                        {PolicyAttributes.version.ToString(),""}, 
                        {PolicyAttributes.attributes.ToString(), 
                            new JObject { 
                                {
                                    "globalSettings", 
                                    new JObject {
                                        {"enabled", "true"}, 
                                        {"sslEnabled", "true"}, 
                                    }
                                },
                                {
                                    "profiles",
                                    new JArray(
                                        new JObject {
                                            {
                                                attributes.account.ToString(), 
                                                new JObject() { 
                                                    new JProperty(attributes.name.ToString(), "All Profiles"), 
                                                    new JProperty(attributes.sid.ToString(), "*"), 
                                                    new JProperty(attributes.isDomainAccount.ToString(), "false"), 
                                                    new JProperty(attributes.category.ToString(), ((int)eMyKidsUserCategory.eMyKidsUserCategory_Adult).ToString()),
                                                    new JProperty(attributes.age.ToString(), userIno.GetAgeFromCategory().ToString()), 
                                                    new JProperty(attributes.imageUrl.ToString(), "Any"),
                                                }
                                            },
                                            {
                                                attributes.rules.ToString(), 
                                                new JObject {
                                                    new JProperty(attributes.categoryGroups.ToString(),Newtonsoft.Json.Linq.JToken.FromObject(URLCategoryGroupArr)),
                                                    new JProperty(attributes.blockAllSitesExceptListed.ToString(),"false"),
                                                    new JProperty(attributes.domains.ToString(), JObject.FromObject(new Dictionary<string, string>())),
                                                    new JProperty(attributes.timeLimits.ToString(), JObject.FromObject(timeLimits)),
                                                }
                                            }
                                        })
                                },
                            }
                        }
                    };
                // JObject.ToString gives indented JSON. Encoding.UTF8.GetBytes adds no byte order
                // mark, and WriteAllBytes replaces any existing file.
                string file = jsonObj.ToString();
                File.WriteAllBytes(_filePath, System.Text.Encoding.UTF8.GetBytes(file));

                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("WebFilteringPolicy _generateDefault Error - " + e.Message);
            }

            return false;
        }

        /// <summary>
        /// Writes the given text as the policy under _locker. The current file is first renamed to
        /// "&lt;path&gt;.history.&lt;ticks&gt;.json", so earlier versions accumulate beside it, for
        /// example "WebFilteringPolicy.json.history.&lt;ticks&gt;.json". The text is not parsed or
        /// checked before writing, and a write failure is logged and returns false.
        /// </summary>
        public static bool Save(string policy)
        {
            try
            {
                lock (_locker)
                {
                    try
                    {
                        // A failed move, such as when no file exists yet, is ignored so the new
                        // policy is still written.
                        File.Move(_filePath, string.Format("{0}.history.{1}.json", _filePath, DateTime.Now.Ticks));
                    }
                    catch (Exception) { }

                    // If this write fails, the previous file may already have been renamed to its
                    // history name.
                    File.WriteAllBytes(_filePath, System.Text.Encoding.UTF8.GetBytes(policy));
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("WebFilteringPolicy Save Error - " + e.Message);
                return false;
            }

            return true;
        }


        /// <summary>
        /// Creates the default only when the file is missing. _locker is held across both the
        /// existence check and the write, so Save or another GenerateDefault call waits. An
        /// existing file returns true untouched; otherwise the result is _generateDefault's.
        /// </summary>
        public static bool GenerateDefault()
        {
            try
            {
                lock (_locker)
                {
                    if (!File.Exists(_filePath))
                    {
                        WebFilteringPolicy p = new WebFilteringPolicy();
                        if (p == null)
                            throw new InvalidOperationException("Failed to allocate default web policy.");
                        return p._generateDefault();
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("WebFilteringPolicy GenerateDefault Error - " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Both out values start empty. A missing file returns false with a warning, and a parse
        /// error returns false with an error. id comes from the root, and a missing key yields null
        /// rather than an exception. A missing attributes object, however, throws and returns
        /// false.
        /// </summary>
        public static bool GetVersionID(out string version, out string id)
        {
            version = String.Empty;
            id = string.Empty;
            try
            {
                if (!File.Exists(_filePath))
                {
                    Logger.Instance.Warn("WebFilteringPolicy GetVersion - File " + _filePath + " doesn't exist");
                    return false;
                }

                lock (_locker)
                {

                    // JsonTextReader class ensure we don't convert numbers to DateTime which is default behaviour when parsing json text with JToken.Parse function
                    JsonTextReader jsReader = new JsonTextReader(new StringReader(File.ReadAllText(_filePath, System.Text.Encoding.UTF8)));
                    jsReader.DateParseHandling = DateParseHandling.None;
                    JObject jsRoot = JObject.Load(jsReader);

//version number in the policy file is stored in attributes.version
					version = (string)jsRoot["attributes"]["version"];
                    id = (string)jsRoot["id"];
                }
                return true;
            }
            catch (Exception e)
            {
				Logger.Instance.Error("WebFilteringPolicy GetVersion Error - " + e.Message);
            }

            return false;
        }

        /// <summary>
        /// Computed once when the class is first used. The field is public and writable, so each
        /// member uses whatever value it holds at call time.
        /// </summary>
        public static string _filePath = Path.Combine(Jalvivik.Common.Directories.GetMyKidsPluginDatabaseFolder(), "WebFilteringPolicy.json");
        /// <summary>
        /// Shared by Save, GenerateDefault and GetVersionID; Import and _generateDefault do not
        /// take it themselves.
        /// </summary>
        private static object _locker = new object();

        /// <summary>
        /// Parses a policy document and returns three JSON strings in a fixed order: the updated
        /// global settings packet, the user collection, then the rule collection. The passed global
        /// settings packet is changed in place through IsEnabled and IsSSLEnabled. Empty content, a
        /// null packet, malformed JSON or any throwing cast below is logged and returns null.
        /// </summary>
        public static List<string> Import(myKidsGlobalSettingsPolicyPacket myKidsGlobalSettingsPolicyPacket, string policyContent)
        {
            try
            {
                if (string.IsNullOrEmpty(policyContent))
                    throw new System.ArgumentNullException("policyContent cannot be NULL.");
                if (myKidsGlobalSettingsPolicyPacket == null)
                    throw new System.ArgumentNullException("myKidsGlobalSettingsPolicyPacket cannot be NULL.");

                JsonTextReader jsReader = new JsonTextReader(new StringReader(policyContent));
                jsReader.DateParseHandling = DateParseHandling.None;
                JObject jsPolicyRoot = JObject.Load(jsReader);

                List<MyKidsUserInfo> kids = new List<MyKidsUserInfo>();
                List<MyKidsRule> kidsRules = new List<MyKidsRule>();

                // A missing version gives null, and that value is stamped on every user and rule
                // built below.
                string version = (string)jsPolicyRoot["attributes"]["version"];//localized version, not global TNG version!

                JObject jsAttributes = jsPolicyRoot[PolicyAttributes.attributes.ToString()] as JObject;
                JArray jsProfiles = jsAttributes[attributes.profiles.ToString()] as JArray;
                JObject jsGlobalSettings = jsAttributes[attributes.globalSettings.ToString()] as JObject;

                // User IDs start at 1 and rise only for profiles with an account, so each user and
                // its rule share an ID. For profiles [A, no account, B], A gets 1 and B gets 2,
                // and the accountless profile is dropped with its rules.
                int itUserID = 1;

                if (jsProfiles != null)
                {
                    foreach (JToken jsPolicyProfile in jsProfiles)
                    {
                        JToken jsAccount = jsPolicyProfile[attributes.account.ToString()];
                        JToken jsRules = jsPolicyProfile[attributes.rules.ToString()];

                        // Account fields are read with casts, so a missing isDomainAccount,
                        // category or age throws and the whole import returns null. A missing
                        // name, sid or imageUrl only gives null.
                        if (jsAccount != null)
                        {
                            MyKidsUserInfo kidsInfo = new MyKidsUserInfo();
                            kidsInfo.Version = version;
                            kidsInfo.UserID = itUserID;
                            kidsInfo.Name = (string)jsAccount[attributes.name.ToString()];
                            kidsInfo.IsDomainAccount = (bool)jsAccount[attributes.isDomainAccount.ToString()];
                            // Every imported account is marked as a Windows user, with the sid
                            // value stored as its Windows user name; the default policy's "*"
                            // passes through unchanged.
                            kidsInfo.IsWindowsUser = true;
                            kidsInfo.WindowsUsername = (string)jsAccount[attributes.sid.ToString()];
                            kidsInfo.Type = eMyKidsUserType.eMyKidsUserType_Other;
                            kidsInfo.Category = (eMyKidsUserCategory)((int)jsAccount[attributes.category.ToString()]);
                            kidsInfo.Age = (int)jsAccount[attributes.age.ToString()];
                            kidsInfo.UserImage = (string)jsAccount[attributes.imageUrl.ToString()];

                            kids.Add(kidsInfo);

                            // A rule is created for every account even when rules is absent, so
                            // such a user keeps empty time limits and default site filters.
                            MyKidsRule kidsRule = new MyKidsRule();
                            kidsRule.TimeLimits = new MyKidsRules_TimeLimits();
                            kidsRule.SiteFilters = new MyKidsRules_SiteFilters();
                            kidsRule.AppFilters = new MyKidsRules_AppFilters();
                            kidsRule.UserID = itUserID;
                            kidsRule.Version = version;

                            if (jsRules != null)
                            {
                                JToken jsTimeLimits = jsRules[attributes.timeLimits.ToString()];
                                if (jsTimeLimits != null)
                                {
                                    JToken jsMonday = jsTimeLimits[eMy20TimeLimit.monday.ToString()];
                                    JToken jsTuesday = jsTimeLimits[eMy20TimeLimit.tuesday.ToString()];
                                    JToken jsWednesday = jsTimeLimits[eMy20TimeLimit.wednesday.ToString()];
                                    JToken jsThursday = jsTimeLimits[eMy20TimeLimit.thursday.ToString()];
                                    JToken jsFriday = jsTimeLimits[eMy20TimeLimit.friday.ToString()];
                                    JToken jsSaturday = jsTimeLimits[eMy20TimeLimit.saturday.ToString()];
                                    JToken jsSunday = jsTimeLimits[eMy20TimeLimit.sunday.ToString()];

                                    // Days absent from timeLimits keep the value
                                    // MyKidsRules_TimeLimits starts with. Each present day becomes
                                    // a bool array as long as its JSON array.
                                    if (jsMonday != null)
                                        kidsRule.TimeLimits.MondayAccess = jsMonday.Select(jv => (bool)jv).ToArray();
                                    if (jsTuesday != null)
                                        kidsRule.TimeLimits.TuesdayAccess = jsTuesday.Select(jv => (bool)jv).ToArray();
                                    if (jsWednesday != null)
                                        kidsRule.TimeLimits.WednesdayAccess = jsWednesday.Select(jv => (bool)jv).ToArray();
                                    if (jsThursday != null)
                                        kidsRule.TimeLimits.ThursdayAccess = jsThursday.Select(jv => (bool)jv).ToArray();
                                    if (jsFriday != null)
                                        kidsRule.TimeLimits.FridayAccess = jsFriday.Select(jv => (bool)jv).ToArray();
                                    if (jsSaturday != null)
                                        kidsRule.TimeLimits.SaturdayAccess = jsSaturday.Select(jv => (bool)jv).ToArray();
                                    if (jsSunday != null)
                                        kidsRule.TimeLimits.SundayAccess = jsSunday.Select(jv => (bool)jv).ToArray();
                                }

                                // categoryGroups is turned back into text and re-parsed as an
                                // array. A missing key, a non-array value, a group without
                                // categories, or non-bool enabled or visible values throw and
                                // reach the catch.
                                try
                                {
                                    foreach (JObject jsGroup in JArray.Parse(jsRules[attributes.categoryGroups.ToString()].ToString()).Children<JObject>())
                                    {
                                        JToken jsCategories = jsGroup["categories"];
                                        var listCategories = new System.Collections.Generic.List<string>();
                                        // Each category is copied as its token text; a string
                                        // element yields its value without quotes.
                                        for (int idx = 0; idx < jsCategories.Count(); idx++)
                                        {
                                            listCategories.Add(jsCategories[idx].ToString());
                                        }
                                        kidsRule.SiteFilters.CategoriesGroups.Add(new URLCategoryGroupItem { enabled = (bool)jsGroup["enabled"], visible = (bool)jsGroup["visible"], description = (string)jsGroup["description"], name = (string)jsGroup["name"], categories = listCategories });
                                    }
                                    // The mask is the serialised group list, so it matches
                                    // CategoriesGroups after either the normal path or the
                                    // fallback.
                                    kidsRule.SiteFilters.FilterCategoriesMask = NewtonsoftHelper.SerializesObject(kidsRule.SiteFilters.CategoriesGroups);
                                }
                                catch (Exception e) 
                                {
                                    //Fallback for potential policy import cumulative version compatibility issues handling 
                                    Logger.Instance.Error("WebFilteringPolicy Import FilterCategoriesMask error, policyContent:" + policyContent + ", error:" + e.Message);
                                    // The fallback replaces the whole group list, including groups
                                    // added before the failure, with the stored adult category
                                    // groups.
                                    kidsRule.SiteFilters.CategoriesGroups = UrlCategoriesPolicy.Import(UrlCategoriesPolicy.StoredPolicyContent(eMyKidsUserCategory.eMyKidsUserCategory_Adult));
                                    kidsRule.SiteFilters.FilterCategoriesMask = NewtonsoftHelper.SerializesObject(kidsRule.SiteFilters.CategoriesGroups);
                                }

                                JToken jBlockAllSitesExceptListed = jsRules[attributes.blockAllSitesExceptListed.ToString()];
                                // A missing flag counts as false.
                                kidsRule.SiteFilters.BlockAllSites = jBlockAllSitesExceptListed != null && ((bool)jBlockAllSitesExceptListed == true);

                                if (kidsRule.SiteFilters.BlockAllSites == true)
                                    kidsRule.SiteFilters.FilterType = eMyKidsFilterType.eMyKidsFilterType_None;//block all except listed in custom site
                                else
                                    kidsRule.SiteFilters.FilterType = eMyKidsFilterType.eMyKidsFilterType_Custom;//no custom site, use default categories

                                // Custom domains are optional; without a domains object, both
                                // custom site collections keep their starting values.
                                JToken jsDomains = jsRules[attributes.domains.ToString()];
                                if (jsDomains != null)
                                {
                                    JToken jsCustomSitesAllowed = jsDomains["allow"];
                                    if (jsCustomSitesAllowed != null)
                                    {
                                        // Each allowed domain becomes a dictionary key with value
                                        // 0. A repeated domain makes ToDictionary throw, which the
                                        // outer catch turns into a null result.
                                        kidsRule.SiteFilters.CustomSitesAllowed = ((JArray)jsCustomSitesAllowed).Select(t => new KeyValuePair<string, int>((string)t, 0)).ToDictionary(k => k.Key, v => v.Value);
                                    }
                                    JToken jsCustomSitesBlocked = jsDomains["block"];
                                    if (jsCustomSitesBlocked != null)
                                    {
                                        kidsRule.SiteFilters.CustomSitesBlocked = ((JArray)jsCustomSitesBlocked).Select(t => new KeyValuePair<string, int>((string)t, 0)).ToDictionary(k => k.Key, v => v.Value);
                                    }
                                }
                            }
                            kidsRules.Add(kidsRule);
                            itUserID++;
                        }
                    }
                }

                // The users and rules packets are each seeded from a generic packet carrying the
                // MyKids type, their own subtype and the policies channel. Each is then filled
                // with the collected list and serialised.
                GenericPacket gpProfiles = new GenericPacket();
                gpProfiles.Set(Jalvivik.ObjectModule.Protocol.MyKids.Type,
                                Jalvivik.ObjectModule.Protocol.MyKids.SubTypeUsers,
                                Jalvivik.ObjectModule.Protocol.MyKids.MyKidsPoliciesChannelID);

                myKidsUserCollectionPolicyPacket myKidsUserCollectionPacket = new myKidsUserCollectionPolicyPacket(gpProfiles.ToJson());
                myKidsUserCollectionPacket.UpdateKids(kids);
                string usersCollection = myKidsUserCollectionPacket.ToJson();

                GenericPacket gpRules = new GenericPacket();
                gpRules.Set(Jalvivik.ObjectModule.Protocol.MyKids.Type,
                                Jalvivik.ObjectModule.Protocol.MyKids.SubTypeUserRules,
                                Jalvivik.ObjectModule.Protocol.MyKids.MyKidsPoliciesChannelID);
                myKidsRulesCollectionPolicyPacket rulesCollectionPacket = new myKidsRulesCollectionPolicyPacket(gpRules.ToJson());
                rulesCollectionPacket.UpdateRules(kidsRules);

                string rulesCollection = rulesCollectionPacket.ToJson();

                // globalSettings and its enabled and sslEnabled values are required. If any is
                // missing, the indexer or cast throws and the import returns null, even though the
                // user and rule JSON were already built.
                myKidsGlobalSettingsPolicyPacket.IsEnabled = (bool)jsGlobalSettings["enabled"];
                myKidsGlobalSettingsPolicyPacket.IsSSLEnabled = (bool)jsGlobalSettings["sslEnabled"];
                
                string globalSettings = myKidsGlobalSettingsPolicyPacket.ToJson();

                return new List<string>() { globalSettings, usersCollection, rulesCollection };
            }
            catch (Exception e)
            {
                // The log line carries the full policy content with the error message.
                Logger.Instance.Error("WebFilteringPolicy Import Error, policyContent:" + policyContent + ", error:" + e.Message);
            }
            return null;
        }
    }
}
