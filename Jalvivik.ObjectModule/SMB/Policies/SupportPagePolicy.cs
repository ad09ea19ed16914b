/*
 * Keeps one JSON support-page policy file per product type in that product type's database folder,
 * and every read and write goes through one static lock. GenerateDefault writes a default file
 * only when none exists yet. The default has an empty id and version, a type string chosen by
 * product type, and the SupportPage data for that product. GetVersionID reads back the id and
 * attributes.version, and Load turns the file into a SupportPage, falling back to a default one on
 * error. Save moves the current file to a history copy and then writes the new content; the public
 * methods log failures and report them by return value instead of throwing.
 */
using System;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Jalvivik.ObjectModule.Common;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.SMB;
using System.IO;
using Jalvivik.Common;

namespace Jalvivik.ObjectModule.SMB.Policies
{
    public class SupportPagePolicy
    {
        /// <summary>
        /// Shared by every static method so that the existence check, the reads, the history move
        /// and the writes on the policy file do not interleave across threads.
        /// </summary>
        private static Object _locker = new Object();

        public SupportPagePolicy() { }

        /// <summary>
        /// Builds and writes the default policy without taking the lock, because GenerateDefault
        /// calls it while already holding _locker. Returns false, after logging, if building or
        /// writing throws.
        /// </summary>
        private static bool _generateDefault(ProductType productType)
        {
            var result = false;
            try {
                // Stays empty for any product type other than the three listed, and the written
                // file's type field is then empty.
                string productTypePolicy = string.Empty;
                if ( productType == ProductType.SuiteProduct ) {
                    productTypePolicy = SMBPolicies.effectivePolicyType.effectiveSupportPageSuitePolicies.ToString();
                } else if ( productType == ProductType.TuneupStandAloneProduct ) {
                    productTypePolicy = SMBPolicies.effectivePolicyType.effectiveSupportPageSATuneupPolicies.ToString();
                } else if ( productType == ProductType.BackupStandAloneProduct ) {
                    productTypePolicy = SMBPolicies.effectivePolicyType.effectiveSupportPageSABackupPolicies.ToString();
                }
                var supportPagePolicy = new JObject
                {
                    {"id", "" },
                    {
                        "type", productTypePolicy
                    },
                    {
                        "attributes", new JObject
                        {
                            { "version", "" }, 
                            {new JProperty("supportPage",JObject.FromObject(new SupportPage(productType).Get())) }
                        }
                    }
                };

                var jsonOut = supportPagePolicy.ToString();
                            
                // WriteAllBytes replaces any existing file, but GenerateDefault only reaches this
                // point when no file exists.
                File.WriteAllBytes(Path.Combine(Common.OMCommon.ProductTypeDatabaseFolder(productType), "SupportPagePolicy.json"), Encoding.UTF8.GetBytes(jsonOut));

                result = true;
            } catch (Exception e) {
              Jalvivik.Common.Logger.Instance.Error("ProviderPolicy _generateDefault Error - " + e.Message, false);
            }
            
            return result;
        }

        public static bool GenerateDefault(ProductType productType)
        {
            try {
              // The existence check and the write run under one lock, so two callers cannot both
              // see the file missing and both write it.
              lock (_locker) {
                if (!System.IO.File.Exists(Path.Combine(Common.OMCommon.ProductTypeDatabaseFolder(productType), "SupportPagePolicy.json")))
                {
                  return _generateDefault(productType);
                }
              }
              // An existing file counts as success and is left untouched.
              return true;
            } catch (Exception e) {
              Jalvivik.Common.Logger.Instance.Error("SupportPagePolicy GenerateDefault Error - " + e.Message, false);
            }
            return false;
        }

        public static bool GetVersionID(ProductType productType, out string version, out string id)
        {
            version = string.Empty;
            id = string.Empty;
            try {
              lock (_locker) {
                  string content = File.ReadAllText(Path.Combine(Common.OMCommon.ProductTypeDatabaseFolder(productType), "SupportPagePolicy.json"), Encoding.UTF8);
                  // DateParseHandling.None keeps date-like strings as plain strings instead of
                  // turning them into DateTime values.
                  var contentJSON = new JsonTextReader(new StringReader(content)) { DateParseHandling = DateParseHandling.None };
                  JObject policieObject = JObject.Load(contentJSON);
                  // A missing attributes node makes this index a null dereference, which is caught
                  // and returns false; a missing version key just yields null.
                  version = (string)policieObject["attributes"]["version"];
                  id = (string)policieObject["id"];
              }
              return true;
            } catch (Exception e) {
              Jalvivik.Common.Logger.Instance.Error("SupportPagePolicy GetVersion Error - " + e.Message, false);
            }
            return false;
        }

        public static SupportPage Load(ProductType productType)
        {
            try {
                string policyContent = string.Empty;
                // Only the file read is locked; parsing then works on the local copy.
                lock (_locker) {
                    policyContent = File.ReadAllText(Path.Combine(Common.OMCommon.ProductTypeDatabaseFolder(productType), "SupportPagePolicy.json"), Encoding.UTF8);
                }
                var supportPage = new SupportPage();
                if (!supportPage.Set(policyContent)){
                    throw new InvalidOperationException("Failed to set the supportPage.");
                }       
                return supportPage;
            } catch (Exception e) {
              Jalvivik.Common.Logger.Instance.Error("SupportPagePolicy Load Error - " + e.Message, false);
            }
          
            // Reached on any read or parse failure, so callers always get a SupportPage; this one
            // is built from productType, not from the file.
            return new SupportPage(productType);
        }

        public static bool Save(ProductType productType, string policyContent)
        {
            try {
                lock(_locker){      
                    string file = Path.Combine(Common.OMCommon.ProductTypeDatabaseFolder(productType), "SupportPagePolicy.json");
                    try{
                        // Renames the current file to, for example,
                        // SupportPagePolicy.json.history.<ticks>.json. Any failure here, such as
                        // no existing file, is ignored, so the new content is still written.
                        System.IO.File.Move(file, string.Format("{0}.history.{1}.json", file, DateTime.Now.Ticks));
                    }catch(Exception){
                    }   
                    System.IO.File.WriteAllBytes(file, Encoding.UTF8.GetBytes(policyContent));
                }      
                return true;
            }
            catch (Exception e) 
            {
              Jalvivik.Common.Logger.Instance.Error("SupportPagePolicy Save Error - " + e.Message, false);
            }
            return false;
        }

    }
}
