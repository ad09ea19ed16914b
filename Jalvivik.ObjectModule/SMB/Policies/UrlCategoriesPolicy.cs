/*
 * Manages JSON URL-category policy files in the config folder's Plugins\common directory: one
 * web-filtering file per user category, plus shared malware and ads files. GenerateDefault creates
 * each missing file from BrightCloud default category sets. Save replaces a web-filtering file
 * after moving the old one to a history copy, and StoredPolicyContent and GetVersionID read it
 * back. Import parses a policy string into URLCategoryGroupItem objects without touching disk.
 * File access in the static methods is serialized by one static lock, and failures are logged and
 * returned as empty strings, false or partial lists instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Jalvivik.ObjectModule.Common;
using Jalvivik.ObjectModule.BrightCloud;
using System.IO;
using Jalvivik.ObjectModule.MyKids;
using Jalvivik.ObjectModule.SMB;
using Jalvivik.ObjectModule.WebFiltering;

namespace Jalvivik.ObjectModule.SMB.Policies
{
    public class UrlCategoriesPolicy
    {
        /// <summary>
        /// Shared by the static methods so that history moves, writes, existence checks and reads
        /// of these files do not overlap between threads.
        /// </summary>
        private static readonly Object _locker = new Object();

        public static string MalwareFilePath { get { return Path.Combine(Jalvivik.Common.Directories.GetConfigFolder(), @"Plugins\common\MalwareCategories.json"); } }
        public static string ADsFilePath { get { return Path.Combine(Jalvivik.Common.Directories.GetConfigFolder(), @"Plugins\common\ADsCategories.json"); } }
        /// <summary>
        /// Kid, Unkown and any unlisted category all map to the kid file and therefore share one
        /// policy; only Adult and Teen get files of their own.
        /// </summary>
        public static string WebFltFilePath(eMyKidsUserCategory userCategory) 
        {
            switch (userCategory)
            {
                case eMyKidsUserCategory.eMyKidsUserCategory_Adult: return Path.Combine(Jalvivik.Common.Directories.GetConfigFolder(), @"Plugins\common\WebFilteringAdultCategories.json");
                case eMyKidsUserCategory.eMyKidsUserCategory_Kid: return Path.Combine(Jalvivik.Common.Directories.GetConfigFolder(), @"Plugins\common\WebFilteringKidCategories.json");
                case eMyKidsUserCategory.eMyKidsUserCategory_Teen: return Path.Combine(Jalvivik.Common.Directories.GetConfigFolder(), @"Plugins\common\WebFilteringTeenCategories.json");
                case eMyKidsUserCategory.eMyKidsUserCategory_Unkown: return Path.Combine(Jalvivik.Common.Directories.GetConfigFolder(), @"Plugins\common\WebFilteringKidCategories.json");
                default:return Path.Combine(Jalvivik.Common.Directories.GetConfigFolder(), @"Plugins\common\WebFilteringKidCategories.json");
            };
        }

        /// <summary>
        /// Returns the three named categories and leaves out Unkown, whose file path is the same as
        /// Kid's. A new list is built on each call.
        /// </summary>
        public static List<eMyKidsUserCategory> UsersTypeCollection()
        {
            return new List<eMyKidsUserCategory> {
                eMyKidsUserCategory.eMyKidsUserCategory_Adult,
                eMyKidsUserCategory.eMyKidsUserCategory_Kid,
                eMyKidsUserCategory.eMyKidsUserCategory_Teen
            };
        }

        /// <summary>
        /// Returns the raw file text for the category, or an empty string if the read fails, for
        /// example when the file has not been generated yet.
        /// </summary>
        public static string StoredPolicyContent(eMyKidsUserCategory userCategory)
        {
            try{
              lock (_locker) {
                  return System.IO.File.ReadAllText(WebFltFilePath(userCategory), Encoding.UTF8);
              }
            }catch(Exception e) {
              Jalvivik.Common.Logger.Instance.Error(string.Format("UrlCategoriesPolicy StoredPolicyContent userCategory:{0} Error - {1}", userCategory, e.Message), false);
            }
            return string.Empty;
        }

        public UrlCategoriesPolicy() { }

        /// <summary>
        /// Fetches the consumer default category set for the category, tagged with the
        /// web-filtering policy type, and overwrites the file. Only GenerateDefault calls it, while
        /// holding _locker.
        /// </summary>
        private bool _generateWebFltDefault(eMyKidsUserCategory userCategory, bool smb)
        {
            try {
                var policy = BrightCloud.BrightCloud.GetDefaultCategories_Consumer(userCategory,SMBPolicies.effectivePolicyType.effectiveWebFilteringCategoriesPolicies.ToString()) ;
                System.IO.File.WriteAllBytes(WebFltFilePath(userCategory), Encoding.UTF8.GetBytes(policy.ToString()));
                return true;
            }catch(Exception e) {
              Jalvivik.Common.Logger.Instance.Error(string.Format("UrlCategoriesPolicy _generateWebFltDefault userCategory:{0} Error - {1}", userCategory, e.Message), false);

            }
            return false;
        }

        private bool _generateMalwareDefault()
        {
            try {
                // The malware and ads files are written one after the other. If the ads step
                // throws, the malware file stays written and the method returns false.
                var policy = BrightCloud.BrightCloud.GetDedaultCategories_Malware(SMBPolicies.effectivePolicyType.effectiveMalwareCategoriesPolicies.ToString());
                System.IO.File.WriteAllBytes(MalwareFilePath, Encoding.UTF8.GetBytes(policy.ToString()));

                policy = BrightCloud.BrightCloud.GetDedaultCategories_Ads(SMBPolicies.effectivePolicyType.effectiveAdsCategoriesPolicies.ToString());
                System.IO.File.WriteAllBytes(ADsFilePath, Encoding.UTF8.GetBytes(policy.ToString()));

                return true;
            }catch(Exception e) {
              Jalvivik.Common.Logger.Instance.Error("UrlCategoriesPolicy _generateMalwareDefault Error - " + e.Message, false);
            }
            return false;
        }

        public static bool Save(string policy, eMyKidsUserCategory userCategory)
        {
            try {
              lock (_locker) {
                  try{
                      // Moves the current file to, for example,
                      // WebFilteringTeenCategories.json.history.<ticks>.json. Failures, such as
                      // the file not existing yet, are swallowed so that the write below still
                      // runs.
                      System.IO.File.Move(WebFltFilePath(userCategory), string.Format("{0}.history.{1}.json", WebFltFilePath(userCategory), DateTime.Now.Ticks));
                  }catch(Exception){

                  }
                  // Encoding.UTF8.GetBytes adds no byte-order mark, so the file is plain UTF-8
                  // without a BOM.
                  System.IO.File.WriteAllBytes(WebFltFilePath(userCategory), Encoding.UTF8.GetBytes(policy));
              }
              return true;
            }catch(Exception e) {
              Jalvivik.Common.Logger.Instance.Error("UrlCategoriesPolicy Save Error - " + e.Message, false);
            }
            return false;
        }

        public static bool GenerateDefault(eMyKidsUserCategory userCategory, bool smb)
        {
            try {
              Jalvivik.Common.Logger.Instance.Trace(string.Format("UrlCategoriesPolicy GenerateDefault invoked for userCategory:{0}, smb:{1}", userCategory, smb));

              lock (_locker) {
                  // Each missing file is generated on its own check: an existing web-filtering
                  // file does not stop the malware and ads files from being created, and the
                  // reverse also holds.
                  if (!File.Exists(WebFltFilePath(userCategory)))
                  {
                      // The folder is created first because WriteAllBytes does not create missing
                      // directories.
                      if (!System.IO.Directory.Exists(Path.Combine(Jalvivik.Common.Directories.GetConfigFolder(),@"Plugins\Common")))
                      {
                          Directory.CreateDirectory(Path.Combine(Jalvivik.Common.Directories.GetConfigFolder(),@"Plugins\Common"));
                      }
                      var webFltDefault = new UrlCategoriesPolicy();
                      if (webFltDefault == null)
                      {
                          throw new InvalidOperationException("Failed to allocate default Web Filtering Url Categories Map.");
                      }
                      webFltDefault._generateWebFltDefault(userCategory, smb);
                  }
      
                  // Only the malware file's existence is checked. The ads file is written
                  // alongside it, so the ads file is recreated only when the malware file is
                  // missing.
                  if (!File.Exists(MalwareFilePath))
                  {
                      if (!System.IO.Directory.Exists(Path.Combine(Jalvivik.Common.Directories.GetConfigFolder(), @"Plugins\Common")))
                      {
                          Directory.CreateDirectory(Path.Combine(Jalvivik.Common.Directories.GetConfigFolder(), @"Plugins\Common"));
                      }
                      var malwareDefault = new UrlCategoriesPolicy();
                      if (malwareDefault == null)
                      {
                          throw new InvalidOperationException("Failed to allocate default Malware Url Categories Map.");
                      }
                      malwareDefault._generateMalwareDefault();
                  }
              }
              // True means no exception escaped the lock block; the default-writing helpers report
              // their own errors in the log.
              return true;
            }catch(Exception e) {
              Jalvivik.Common.Logger.Instance.Error("UrlCategoriesPolicy GenerateDefault Error - " + e.Message, false);
            }
            return false;
        }

        public static bool GetVersionID(eMyKidsUserCategory userCategory, out string version, out string id)
        {
            version = string.Empty;
            id = string.Empty;
            try
            {
              lock (_locker) {
                    // Reads only the web-filtering file for the category. A missing file or a
                    // missing attributes node throws, and the method then returns false with both
                    // outputs still empty.
                    string content = File.ReadAllText(WebFltFilePath(userCategory), Encoding.UTF8);
                    var contentJSON = new JsonTextReader(new StringReader(content)) { DateParseHandling = DateParseHandling.None };
                    JObject policieObject = JObject.Load(contentJSON);
                    version = (string) policieObject["attributes"]["version"];
                    id = (string) policieObject["id"];
                }
                return true;
            }catch(Exception e) {
              Jalvivik.Common.Logger.Instance.Error("UrlCategoriesPolicy GetVersion Error - " + e.Message, false);
            }
            return false;
        }

        /// <summary>
        /// Parses without the lock because it works only on the given string. Items are added one
        /// group at a time, so a failure partway through returns the groups parsed so far.
        /// </summary>
        public static List<URLCategoryGroupItem> Import(string policyContent)
        {
            var items = new List<URLCategoryGroupItem>();
            try {
              if (string.IsNullOrEmpty(policyContent))
              {
                throw new ArgumentNullException("policyContent cannot be NULL.");
              }

              var policyJSON = new JsonTextReader(new StringReader(policyContent)) { DateParseHandling = DateParseHandling.None };
              JObject policyObject = JObject.Load(policyJSON);
              var version = (string) policyObject["attributes"]["version"];

              // Reserializes categoryGroups and parses it as an array. A missing key makes
              // ToString run on null, and the import ends with an empty list.
              var jsonArray = JArray.Parse(policyObject["attributes"]["categoryGroups"].ToString());

              // Children<JObject>() skips array elements that are not objects, such as stray
              // strings or numbers.
              foreach (var jsonobj in jsonArray.Children<JObject>())
              {        
                  var cats = jsonobj["categories"];
                  var stringCategories = new List<string>();

                  // If a group has no categories key, cats is null and this loop throws, which
                  // stops the whole import at that group. ToString on each entry gives its token
                  // text, so a numeric category 12 becomes "12".
                  for (int i = 0; i < cats.Count(); i++){
                    stringCategories.Add(cats[i].ToString());
                  }

                  // The bool casts throw when enabled or visible is missing, while missing string
                  // keys just become null.
                  items.Add(new URLCategoryGroupItem()
                  {
                     enabled = (bool)jsonobj["enabled"],
                     visible = (bool)jsonobj["visible"],
                     description = (string)jsonobj["description"],
                     name = (string)jsonobj["name"],
                     color = (string)jsonobj["color"],
                     categories = stringCategories
                  });
              }
            }catch(Exception e) {
              // The log entry includes the whole input policy text along with the error.
              Jalvivik.Common.Logger.Instance.Error("UrlCategoriesPolicy Import Error, policyContent:" + policyContent + ", error:" + e.Message, false);
            }

            return items;
        }
    }
}
