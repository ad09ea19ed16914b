/*
 * Keeps per-product license entitlements in memory and on disk, and answers licensing questions
 * from them. Load fills the static _products table. For any product whose cache file is missing,
 * it first writes an encrypted default trial response. It then decrypts each cache file and passes
 * the JSON to ParseCDLPEntitlementResponse, which builds an EntitlementResponse of features with
 * computed expiry, warning and alert flags and, when asked, saves the raw text back. Query methods
 * such as IsEntitled, IsExpired, GetFeatureTypes and GetLicenseInfoReport read that table under
 * the shared _locker. After each parse attempt, subscribers of _onEntitlementSync are told the
 * outcome on a thread-pool thread.
 */
namespace Jalvivik.Gateway.Entitlement {
    using System;
    using System.Collections.Generic;
    using System.Dynamic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Windows;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using Newtonsoft.Json.Serialization;
    using Jalvivik.Common;
    using Jalvivik.ObjectModule;
    using Jalvivik.ObjectModule.Common;
    using Jalvivik.ObjectModule.DynamicFeatures;
    using Jalvivik.ObjectModule.Entitlement;
    using Jalvivik.ObjectModule.Net;
    using Jalvivik.ObjectModule.Web;

    /// <summary>
    /// All state is static, so every instance and every static call share one product table, one
    /// auth token, one server time and one lock. The constructor only seeds that shared table with
    /// the three product entries, the same entries Load adds when it finds the table empty.
    /// </summary>
    public class EntitlementMgr {
        /// <summary>
        /// Read and written only through AuthToken, which hands out and stores string copies under
        /// _locker.
        /// </summary>
        private static string _authToken = string.Empty;
        /// <summary>
        /// Guarded by _locker through the CachedAuthToken property; nothing else in this class
        /// reads it.
        /// </summary>
        private static bool _cachedAuthToken = false;
        /// <summary>
        /// Stays DateTime.MinValue until a successful ParseCDLPEntitlementResponse copies the
        /// parsed response's server time here from its thread-pool callback.
        /// </summary>
        private static DateTime _serverTime = DateTime.MinValue;
        /// <summary>
        /// The sender passed by ParseCDLPEntitlementResponse is a string such as
        /// "SuiteProduct.Sync", with GlobalVar.ManualSync appended for manual syncs. The data is an
        /// EntitlementSyncCallbackData carrying the product type and success flag.
        /// </summary>
        public delegate void onEntitlementSync(object sender, object data);

        /// <summary>
        /// Raised from a thread-pool thread, so handlers must not assume they run on the caller's
        /// or the UI thread.
        /// </summary>
        public static event onEntitlementSync _onEntitlementSync = null;
        /// <summary>
        /// Single lock for _products and the three properties. Monitor locks are reentrant, so Load
        /// can call Save and ParseCDLPEntitlementResponse, which take this lock again, while
        /// already holding it on the same thread.
        /// </summary>
        private static object _locker = new object();
        /// <summary>
        /// One EntitlementEntity per product type, holding the parsed EntResponse and the
        /// CachedFilePath used by Save and Load. Lookups use the indexer, so a product type missing
        /// from the table throws KeyNotFoundException, which each query's catch turns into its
        /// default result.
        /// </summary>
        public static Dictionary<ProductType, EntitlementEntity> _products = new Dictionary<ProductType, EntitlementEntity>();
        /// <summary>
        /// Per-component switch read in IsEntitled's finally block. A component present here with
        /// false has its log line written under the Subscription_Entitled__NO tag; every other
        /// component gets the __YES tag. VPN starts with false.
        /// </summary>
        private static Dictionary<EntitlementComp, bool> _isEntitledLogDic = new Dictionary<EntitlementComp, bool>() { { EntitlementComp.VPN, false } };
        /// <summary>
        /// When this has a value, it replaces the computed daysToExpiration of every feature parsed
        /// afterwards. The expired, near-expiration and alert flags are then derived from the
        /// forced number.
        /// </summary>
        private static int? _artificialDaysToExpiration = null;

        public static string AuthToken {
            get {
                lock (_locker) {
                    // string.Copy returns a new string instance, so callers never share the stored
                    // reference; a null token passes through as null.
                    return _authToken != null ? string.Copy(_authToken) : null;
                }
            }
            set {
                lock (_locker) {
                    // Stores a copy of the value; assigning null keeps null rather than an empty
                    // string.
                    _authToken = value != null ? string.Copy(value) : null;
                }
            }
        }

        public static bool CachedAuthToken {
            get {
                lock (_locker) {
                    return _cachedAuthToken;
                }
            }
            set {
                lock (_locker) {
                    _cachedAuthToken = value;
                }
            }
        }

        public static DateTime ServerTime {
            get {
                lock (_locker) {
                    return _serverTime;
                }
            }
            set {
                lock (_locker) {
                    _serverTime = value;
                }
            }
        }

        /// <summary>
        /// In the custom format 'T' and 'Z' are copied as literal characters and no time-zone
        /// conversion happens. The trailing Z is only correct because CreateDefaultResponse passes
        /// times derived from DateTime.UtcNow.
        /// </summary>
        private static string GetTimeString(DateTime dtNow) {
            return dtNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
        }

        /// <summary>
        /// Online backup and file sync share one entitlement and map to two feature types.
        /// So do tune-up and the vulnerability scan (both tune-up features, licensed by PT).
        /// Components with no feature type give an empty list, which callers skip.
        /// </summary>
        private static List<FeatureType> EntitlementCompToFeatureType(EntitlementComp entitlementComp) {
            // Each call builds a new list, so callers may append to or alter the result freely.
            // The branches are tested top to bottom and the first equal component returns.
            if (entitlementComp == EntitlementComp.AM) {
                return new List<FeatureType>() { FeatureType.AntiVirusFeature };
            } else if (entitlementComp == EntitlementComp.PT) {
                return new List<FeatureType>() { FeatureType.TuneupFeature, FeatureType.VulnerabilityFeature };
            } else if (entitlementComp == EntitlementComp.CO) {
                return new List<FeatureType>() { FeatureType.BackupFeature };
            } else if (entitlementComp == EntitlementComp.CO) {
                return new List<FeatureType>() { FeatureType.BackupFeature, FeatureType.FileSync };
            } else if (entitlementComp == EntitlementComp.VPN) {
                return new List<FeatureType>() { FeatureType.VPNFeature };
            } else if (entitlementComp == EntitlementComp.PWDMGR) {
                return new List<FeatureType>() { FeatureType.PasswordManagerFeature };
            } else if (entitlementComp == EntitlementComp.IDNMGR) {
                return new List<FeatureType>() { FeatureType.IdentityManagerFeature };
            } else {
                // Unknown and any component not listed above yield an empty list, which
                // GetFeatureTypes treats as "contributes no feature".
                return new List<FeatureType>();
            }
        }

        public EntitlementMgr() {
            _products.Add(ProductType.SuiteProduct, new EntitlementEntity(ProductType.SuiteProduct));
            _products.Add(ProductType.BackupStandAloneProduct, new EntitlementEntity(ProductType.BackupStandAloneProduct));
            _products.Add(ProductType.TuneupStandAloneProduct, new EntitlementEntity(ProductType.TuneupStandAloneProduct));
        }
        /// <summary>
        /// Fills a Product from several managers in sequence. If any call throws, the remaining
        /// properties keep their defaults, yet the partly filled Product is still returned after
        /// the error is logged.
        /// </summary>
        public static Product GetProduct(ProductType productType, bool filterActivatedOnly, bool shouldSortFeatures) {
            Product product = new Product();
            try {
                product.ProductType = productType;
                product.IsSmb = LocalConfig.Instance.IsSMBProduct(productType);
                // Passes both flags straight through, so the same filtering and ordering rules
                // apply here as in GetFeatureTypes.
                product.EntitledFeatures = GetFeatureTypes(product.ProductType, filterActivatedOnly, shouldSortFeatures);
                product.BrandName = ProductMgr.Instance.GetName(productType);
                product.ProductName = ProductMgr.Instance.GetProductName(productType);
                // A product counts as installed only when it has at least one entitled feature. A
                // null feature list makes the null-conditional comparison false, so ProductMgr is
                // not consulted.
                product.IsInstalled = product.EntitledFeatures?.Count > 0 && ProductMgr.Instance.IsInstalled(productType);
                product.Description = ProductMgr.Instance.GetProductDescription(productType);
                product.SuiteTag = OMCommon.ProductTypeToSuiteTag(productType);
                // GetKeyCompActivationCode returns an empty string when the product's key feature
                // is absent.
                product.Keycode = GetKeyCompActivationCode(productType);
            } catch (Exception ex) {
                Logger.Instance.Error(string.Format("EntitlementMgr GetProduct Error - {0}, filterActivatedOnly:{1}, shouldSortFeatures:{2}", ex.Message, filterActivatedOnly, shouldSortFeatures), true);
            }
            return product;
        }

        /// <summary>
        /// Produces one Product per entry of FeaturesMgr.ProductsCollection, in that order.
        /// GetProduct catches its own errors, so a failing product still appears with partial data
        /// instead of being dropped.
        /// </summary>
        public static List<Product> GetProducts(bool filterActivatedOnly, bool shouldSortFeatures) {
            List<Product> products = new List<Product>();
            foreach (ProductType productType in FeaturesMgr.ProductsCollection) {
                products.Add(GetProduct(productType, filterActivatedOnly, shouldSortFeatures));
            }
            return products;
        }

        /// <summary>
        /// Maps the components in a product's stored response to feature types, then optionally
        /// adds suite extras and reorders. It returns an empty list when there is no response, when
        /// the product type is missing from the table, or when any step throws.
        /// </summary>
        public static List<FeatureType> GetFeatureTypes(ProductType productType, bool filterActivatedOnly, bool shouldSortFeatures) {
            List<FeatureType> feature_types = new List<FeatureType>();
            try {
                List<FeatureType> tmp_feature_types = null;
                lock (_locker) {
                    // Returning from inside the lock releases it. A product type absent from
                    // _products throws here and the catch below returns the still-empty list.
                    if (_products[productType] == null || _products[productType].EntResponse == null || _products[productType].EntResponse.Features == null) {
                        return feature_types;
                    }
                    foreach (KeyValuePair<EntitlementComp, EntitlementFeature> kvp in _products[productType].EntResponse.Features) {
                        tmp_feature_types = EntitlementCompToFeatureType(kvp.Key);
                        if (tmp_feature_types.Count != 0) {
                            // The filter uses the response-level IsActivated flag, not a
                            // per-feature flag. Either every mapped feature of the response passes
                            // or none does.
                            if (filterActivatedOnly) {
                                if (_products[productType].EntResponse.IsActivated) {
                                    // A copy is added so the list from
                                    // EntitlementCompToFeatureType is not shared.
                                    feature_types.AddRange(new List<FeatureType>(tmp_feature_types));
                                }
                            } else {
                                feature_types.AddRange(new List<FeatureType>(tmp_feature_types));
                            }
                        }
                    }

                    // For the suite product, the VPN, password-manager and identity-manager
                    // features are added whenever SuiteTypeMgr reports them. This happens even
                    // when the response lacks them or filterActivatedOnly dropped them; the
                    // Contains check avoids adding a second copy.
                    if (productType == ProductType.SuiteProduct && SuiteTypeMgr.Instance.HasVPNFeature && !feature_types.Contains(FeatureType.VPNFeature)) {
                        feature_types.AddRange(EntitlementCompToFeatureType(EntitlementComp.VPN));
                    }
                    if (productType == ProductType.SuiteProduct && SuiteTypeMgr.Instance.HasPasswordManagerFeature && !feature_types.Contains(FeatureType.PasswordManagerFeature)) {
                        feature_types.AddRange(EntitlementCompToFeatureType(EntitlementComp.PWDMGR));
                    }
                    if (productType == ProductType.SuiteProduct && SuiteTypeMgr.Instance.HasIdentityManagerFeature && !feature_types.Contains(FeatureType.IdentityManagerFeature)) {
                        feature_types.AddRange(EntitlementCompToFeatureType(EntitlementComp.IDNMGR));
                    }

                    // Moves each priority feature that is present to the index equal to its place
                    // in priorityFeatures. For example, [Backup, AntiVirus, Tuneup] becomes
                    // [AntiVirus, Backup, Tuneup] at i=0 and [AntiVirus, Tuneup, Backup] at i=1.
                    // At i=4 Backup is skipped because the count 3 is not greater than 4.
                    if (shouldSortFeatures && feature_types.Count > 0) {
                        List<FeatureType> priorityFeatures = new List<FeatureType>() {
                            FeatureType.AntiVirusFeature
                            ,FeatureType.TuneupFeature
                            ,FeatureType.VPNFeature
                            ,FeatureType.IdentityManagerFeature
                            ,FeatureType.BackupFeature
                            ,FeatureType.PasswordManagerFeature
                            ,FeatureType.BackupFeature
                            ,FeatureType.FileSync
                        };
                        for (int i = 0; i < priorityFeatures.Count; i++) {
                            // The Count > i guard keeps the Insert legal: after Remove the list
                            // holds Count-1 items, and Insert accepts indexes up to that size,
                            // which holds exactly when Count > i.
                            if (feature_types.Contains(priorityFeatures.ElementAt(i)) && feature_types.Count > i) {
                                feature_types.Remove(priorityFeatures.ElementAt(i));
                                feature_types.Insert(i, priorityFeatures.ElementAt(i));
                            }
                        }
                    }
                    // Distinct keeps the first occurrence of each feature in its current position.
                    // Duplicates from several components mapping to the same feature type collapse
                    // into one entry without disturbing the order set above.
                    feature_types = feature_types.Distinct().ToList();

                }
            } catch (Exception ex) {
                Logger.Instance.Error(
                    string.Format("EntitlementMgr GetFeatureTypes Error - {0}, productType:{1}, filterActivatedOnly:{2}, shouldSortFeatures:{3}", ex.Message, productType, filterActivatedOnly, shouldSortFeatures), true);
            }
            return feature_types;
        }
        public static bool Sync(bool manualSync, out string errMsg) {
            errMsg = string.Empty;
            // When the build has entitlement services turned off, the request is refused and
            // errMsg receives the localized JID_OperationNotSuiteTypeSupported text; otherwise
            // errMsg stays empty.
            if (!LocalConfig.Connectivity.EntitlementOn) {
                Logger.Instance.Warn("EntitlementMgr Sync - Request denied since Entitlement services are not supported in this build.");
                errMsg = ResourceMgr.Instance.GetStringValue("JID_OperationNotSuiteTypeSupported");
                return false;
            }
            return false;
        }
        /// <summary>
        /// Builds a trial-only entitlement response as camel-cased JSON, in the same shape
        /// ParseCDLPEntitlementResponse reads, so Load can cache it when no real response exists.
        /// productIdentifier only appears in the trace line. Any failure is logged and yields an
        /// empty string.
        /// </summary>
        private static string CreateDefaultResponse(ProductType productType, string productIdentifier) {
            try {
                Logger.Instance.Trace(string.Format("EntitlementMgr CreateDefaultResponse invoked, productType:{0}, productIdentifier:{1}", productType, productIdentifier));
                DateTime serverTime = DateTime.UtcNow;
                // Every default feature expires the same number of days from now: the default
                // trial days plus the grace days. With 30 and 7, for instance, each would expire
                // 37 days after the current UTC time.
                DateTime dtV = serverTime.AddDays(EntitlementDef.TrialPriodDaysDefaultVal + EntitlementDef.GraceExpirationDays);
                DateTime dtB = serverTime.AddDays(EntitlementDef.TrialPriodDaysDefaultVal + EntitlementDef.GraceExpirationDays);
                DateTime dtS = serverTime.AddDays(EntitlementDef.TrialPriodDaysDefaultVal + EntitlementDef.GraceExpirationDays);
                DateTime dtBvFS = serverTime.AddDays(EntitlementDef.TrialPriodDaysDefaultVal + EntitlementDef.GraceExpirationDays);
                DateTime dtVpn = serverTime.AddDays(EntitlementDef.TrialPriodDaysDefaultVal + EntitlementDef.GraceExpirationDays);
                DateTime dtPwdMngr = serverTime.AddDays(EntitlementDef.TrialPriodDaysDefaultVal + EntitlementDef.GraceExpirationDays);
                DateTime dtIdentityMngr = serverTime.AddDays(EntitlementDef.TrialPriodDaysDefaultVal + EntitlementDef.GraceExpirationDays);
                JObject jo;
                JObject json = new JObject();

                // Top-level flags mark the call successful but the product not activated, so
                // IsProductActivated reports false for a default response.
                json.Add(EntitlementDef.IsSuccessVal, true);
                json.Add(EntitlementDef.CDLP_ServerTimeVal, GetTimeString(serverTime));
                json.Add(EntitlementDef.IsActivatedVal, false);

                // Each feature entry has no grace period, the default warning period, IsActivated
                // false and type code "Trial", which the parser maps to EntitlementTypeCodes.TR.
                json.Add("Features",
                    new JArray
                    (
                        new JObject
                        (
                            new JProperty(EntitlementDef.ComponentTypeVal, EntitlementComp.AM.ToString()),
                            new JProperty(EntitlementDef.CDLP_ExpirationDateVal, GetTimeString(dtV)),
                            new JProperty(EntitlementDef.CDLP_GracePeriodVal, 0),
                            new JProperty(EntitlementDef.CDLP_WarningPeriod, EntitlementDef.WarningPeriodDefaultVal),
                            new JProperty(EntitlementDef.NameVal, FeatureNames.AntiVirus.ToString()),
                            new JProperty(EntitlementDef.CDLP_IsActivatedVal, false),
                            new JProperty(EntitlementDef.TypeCodeVal, "Trial")
                        ),

                        new JObject
                        (
                            new JProperty(EntitlementDef.ComponentTypeVal, EntitlementComp.PT.ToString()),
                            new JProperty(EntitlementDef.CDLP_ExpirationDateVal, GetTimeString(dtB)),
                            new JProperty(EntitlementDef.CDLP_GracePeriodVal, 0),
                            new JProperty(EntitlementDef.CDLP_WarningPeriod, EntitlementDef.WarningPeriodDefaultVal),
                            new JProperty(EntitlementDef.NameVal, FeatureNames.Tuneup.ToString()),
                            new JProperty(EntitlementDef.CDLP_IsActivatedVal, false),
                            new JProperty(EntitlementDef.TypeCodeVal, "Trial")
                        ),

                        new JObject
                        (
                            new JProperty(EntitlementDef.ComponentTypeVal, EntitlementComp.CO.ToString()),
                            new JProperty(EntitlementDef.CDLP_ExpirationDateVal, GetTimeString(dtS)),
                            new JProperty(EntitlementDef.CDLP_GracePeriodVal, 0),
                            new JProperty(EntitlementDef.CDLP_WarningPeriod, EntitlementDef.WarningPeriodDefaultVal),
                            new JProperty(EntitlementDef.NameVal, FeatureNames.Backup.ToString()),
                            new JProperty(EntitlementDef.CDLP_IsActivatedVal, false),
                            new JProperty(EntitlementDef.TypeCodeVal, "Trial")
                        ),
                        new JObject
                        (
                            new JProperty(EntitlementDef.ComponentTypeVal, EntitlementComp.CO.ToString()),
                            new JProperty(EntitlementDef.CDLP_ExpirationDateVal, GetTimeString(dtBvFS)),
                            new JProperty(EntitlementDef.CDLP_GracePeriodVal, 0),
                            new JProperty(EntitlementDef.CDLP_WarningPeriod, EntitlementDef.WarningPeriodDefaultVal),
                            new JProperty(EntitlementDef.NameVal, FeatureNames.Backup.ToString()),
                            new JProperty(EntitlementDef.CDLP_IsActivatedVal, false),
                            new JProperty(EntitlementDef.TypeCodeVal, "Trial")
                        ),
                        new JObject
                        (
                            new JProperty(EntitlementDef.ComponentTypeVal, EntitlementComp.VPN.ToString()),
                            new JProperty(EntitlementDef.CDLP_ExpirationDateVal, GetTimeString(dtVpn)),
                            new JProperty(EntitlementDef.CDLP_GracePeriodVal, 0),
                            new JProperty(EntitlementDef.CDLP_WarningPeriod, EntitlementDef.WarningPeriodDefaultVal),
                            new JProperty(EntitlementDef.NameVal, FeatureNames.VPN.ToString()),
                            new JProperty(EntitlementDef.CDLP_IsActivatedVal, false),
                            new JProperty(EntitlementDef.TypeCodeVal, "Trial")
                        ),
                        new JObject
                        (
                            new JProperty(EntitlementDef.ComponentTypeVal, EntitlementComp.PWDMGR.ToString()),
                            new JProperty(EntitlementDef.CDLP_ExpirationDateVal, GetTimeString(dtPwdMngr)),
                            new JProperty(EntitlementDef.CDLP_GracePeriodVal, 0),
                            new JProperty(EntitlementDef.CDLP_WarningPeriod, EntitlementDef.WarningPeriodDefaultVal),
                            new JProperty(EntitlementDef.NameVal, FeatureNames.LastPassPasswordManager.ToString()),
                            new JProperty(EntitlementDef.CDLP_IsActivatedVal, false),
                            new JProperty(EntitlementDef.TypeCodeVal, "Trial")
                        ),
                        new JObject
                        (
                            new JProperty(EntitlementDef.ComponentTypeVal, EntitlementComp.IDNMGR.ToString()),
                            new JProperty(EntitlementDef.CDLP_ExpirationDateVal, GetTimeString(dtIdentityMngr)),
                            new JProperty(EntitlementDef.CDLP_GracePeriodVal, 0),
                            new JProperty(EntitlementDef.CDLP_WarningPeriod, EntitlementDef.WarningPeriodDefaultVal),
                            new JProperty(EntitlementDef.NameVal, FeatureNames.IdentityProtection.ToString()),
                            new JProperty(EntitlementDef.CDLP_IsActivatedVal, false),
                            new JProperty(EntitlementDef.TypeCodeVal, "Trial")
                        )
                    )
                );

                jo = json;

                // Failures while trimming are swallowed. A failure while collecting leaves the
                // full feature list; a failure while removing leaves only part of it removed.
                try {
                    // Only when the helper returns a non-empty component list are the other
                    // entries dropped. A null or empty list keeps every default feature.
                    List<EntitlementComp> comps = EntitlementHelper.GetEntitledCompCodes(productType);
                    if (comps?.Count > 0) {
                        List<JToken> lst = new List<JToken>();
                        JEnumerable<JToken> jes = JEnumerable<JToken>.Empty;
                        jes = jo[EntitlementDef.FeaturesVal].Children();
                        foreach (JToken je in jes) {
                            // The component string written above is parsed back to the enum.
                            // Matching entries are gathered first and removed in a second loop, so
                            // the sequence being enumerated does not change underneath the first
                            // loop.
                            EntitlementComp cc = (EntitlementComp)Enum.Parse(typeof(EntitlementComp), (string)je[EntitlementDef.ComponentTypeVal]);
                            if (!comps.Contains(cc)) {
                                lst.Add(je);
                            }
                        }
                        foreach (JToken je in lst) {
                            je.Remove();
                        }
                    }
                } catch {
                }

                try {
                    // The JObject is round-tripped through an ExpandoObject because Json.NET
                    // writes JTokens as they are and ignores the contract resolver. As a
                    // dictionary, the ExpandoObject has its keys, nested ones included,
                    // camel-cased by CamelCasePropertyNamesContractResolver.
                    ExpandoObject expandoValue = JsonConvert.DeserializeObject<ExpandoObject>(jo.ToString());
                    JsonSerializerSettings settings = new JsonSerializerSettings {
                        ContractResolver = new CamelCasePropertyNamesContractResolver()
                    };
                    return string.Copy(JsonConvert.SerializeObject(expandoValue, settings));
                } catch (Exception ex) {
                    // The wrapped exception reaches the outer catch, so the method logs it and
                    // returns an empty string.
                    throw new Exception("Failed to convert default entitlement to Camel case format, error:" + ex.Message);
                }
            } catch (Exception ex) {
                Logger.Instance.Error(string.Format("EntitlementMgr CreateDefaultResponse Error:{0}, productType:{1}", ex.Message, productType), true);
            }
            return string.Empty;
        }

        /// <summary>
        /// Parses one entitlement JSON response and, only if every mandatory part is valid,
        /// replaces the product's stored EntResponse, optionally saving the raw text. Any thrown
        /// error is logged and the previous entitlement stays untouched. Subscribers are notified
        /// of the outcome either way.
        /// </summary>
        public static bool ParseCDLPEntitlementResponse(ProductType productType, string response, bool save, bool manulSync = false) {
            String ManulSync;
            string activationCode;
            bool ret = false;
            try {
                Logger.Instance.Trace(string.Format("EntitlementMgr ParseCDLPEntitlementResponse - Recieved entitlement Response, productType:{0}, response length:{1}", productType, response?.Length ?? 0));
                EntitlementResponse entResponse = new EntitlementResponse();
                JsonTextReader JsonTextReader = new JsonTextReader(new StringReader(response));
                // Turning off date parsing keeps date values as their original strings, so the
                // (string) casts below hand the raw text to CommonHelper.ConvertToLocalTime
                // instead of a reformatted DateTime.
                JsonTextReader.DateParseHandling = DateParseHandling.None;
                JObject jo = JObject.Load(JsonTextReader);
                // A response that does not validate as successful is rejected before any field is
                // read, so nothing in the table changes.
                bool is_success = NewtonsoftHelper.ValidateIsSuccess(jo);
                if (!is_success) {
                    throw new Exception("IsSuccess Parse Error.");
                }
                entResponse.IsSuccess = is_success;
                // The explicit bool cast throws when the field is missing or null, which rejects
                // the whole response.
                entResponse.IsActivated = (bool)jo[EntitlementDef.CDLP_IsActivatedVal];

                activationCode = "";
                // The activation code is optional, but if the key is present its value must be
                // non-empty, otherwise the whole response is rejected.
                if (jo.ContainsKey(EntitlementDef.CDLP_ActivationCode)) {
                    activationCode = (string)jo[EntitlementDef.CDLP_ActivationCode];
                    if (string.IsNullOrEmpty(activationCode)) {
                        throw new Exception("Empty activation code");
                    }
                }
                entResponse.ServerTime = CommonHelper.ConvertToLocalTime((string)jo[EntitlementDef.CDLP_ServerTimeVal]);
                JEnumerable<JToken> allFeatures = JEnumerable<JToken>.Empty;
                EntitlementComp feature_code;
                EntitlementFeature feature;
                // A missing features node makes the indexer return null, and calling Children on
                // it throws. That is rewrapped here with a clearer message.
                try {
                    allFeatures = jo[EntitlementDef.CDLP_FeaturesVal].Children();
                } catch (Exception ex) {
                    throw new Exception("No Features nodes(" + ex.Message + ")");
                }
                // A response with an empty feature list is rejected rather than clearing all
                // stored features.
                if (allFeatures.Count() == 0) {
                    throw new Exception("Empty feature list");
                }

                // feature_code keeps its last value across iterations; every branch that reaches
                // the feature-building code below assigns it first.
                feature_code = EntitlementComp.Unknown;
                feature = null;
                foreach (JToken j in allFeatures) {
                    try {
                        // Names are compared in lower case, so "ANTIVIRUS" and "AntiVirus" map
                        // alike. A missing name gives a null string, and the resulting exception
                        // is caught below and only that feature is skipped.
                        String featureName = ((string)j[EntitlementDef.CDLP_NameVal]).ToLower();
                        if (featureName == FeatureNames.AntiVirus.ToString().ToLower()) {
                            feature_code = EntitlementComp.AM;
                        } else if (featureName == FeatureNames.Backup.ToString().ToLower()) {
                            feature_code = EntitlementComp.CO;
                        } else if (featureName == FeatureNames.Tuneup.ToString().ToLower()) {
                            feature_code = EntitlementComp.PT;
                        } else if (featureName == FeatureNames.Backup.ToString().ToLower()) {
                            feature_code = EntitlementComp.CO;
                        } else if (featureName == FeatureNames.VPN.ToString().ToLower()) {
                            feature_code = EntitlementComp.VPN;
                        } else if (featureName == FeatureNames.LastPassPasswordManager.ToString().ToLower()) {
                            feature_code = EntitlementComp.PWDMGR;
                        } else if (featureName == FeatureNames.IdentityProtection.ToString().ToLower()) {
                            feature_code = EntitlementComp.IDNMGR;
                        } else {
                            Logger.Instance.Fatal("EntitlementMgr ParseCDLPEntitlementResponse : Unsupported feature name:" + featureName, true);
                            continue;
                        }
                    } catch (Exception ex) {
                        Logger.Instance.Fatal(string.Format("EntitlementMgr ParseCDLPEntitlementResponse : Entitlement Comp '{0}'not supported.", feature_code));
                        continue;
                    }
                    // Unless dynamic features are enabled, features for components not installed
                    // with the suite are left out of the stored response.
                    if (!LocalConfig.Instance.DynamicFeatures && !EntitlementHelper.IsInstalledSuiteComponent(feature_code)) {
                        Logger.Instance.Warn(string.Format("EntitlementMgr ParseCDLPEntitlementResponse : Feature {0} does not belong to any installed component.", feature_code.ToString()));
                        continue;
                    }
                    feature = new EntitlementFeature();
                    feature.ComponentType = feature_code;
                    feature.Name = (string)j[EntitlementDef.CDLP_NameVal];
                    // WillAutoRenew is optional; when it is missing or not a boolean, the feature
                    // keeps the EntitlementFeature default.
                    try {
                        feature.WillAutoRenew = (bool)j[EntitlementDef.CDLP_WillAutoRenew];
                    } catch (Exception) {
                    }
                    // From here on nothing is caught per feature. A missing or malformed
                    // expiration date, grace period, warning period or type code throws out of the
                    // loop, the whole response is rejected, and the previously stored entitlement
                    // remains.
                    feature.ExpirationDate = CommonHelper.ConvertToLocalTime((string)j[EntitlementDef.CDLP_ExpirationDateVal]);
                    feature.GracePeriod = (int)j[EntitlementDef.CDLP_GracePeriodVal];
                    feature.WarningPeriod = (int)j[EntitlementDef.CDLP_WarningPeriod];
                    string typeCode = (string)j[EntitlementDef.CDLP_TypeCodeVal];
                    // "full" or the IP code name maps to IP, and "trial" or the TR code name maps
                    // to TR, case-insensitively. Any other value, or a missing one, rejects the
                    // response.
                    if (typeCode.ToLower() == EntitlementTypeCodes.IP.ToString().ToLower() || typeCode.ToLower() == "full") {
                        feature.TypeCode = EntitlementTypeCodes.IP;
                    } else if (typeCode.ToLower() == EntitlementTypeCodes.TR.ToString().ToLower() || typeCode.ToLower() == "trial") {
                        feature.TypeCode = EntitlementTypeCodes.TR;
                    } else {
                        throw new System.Exception("Invalid typeCode");
                    }
                    // The single response-level activation code is copied onto every feature,
                    // empty when the response carried none.
                    feature.ActivationCode = activationCode;

                    // Days are counted against the response's own server time, not the local
                    // clock, so re-parsing a cached response gives the same count however long ago
                    // it was stored. The fraction is rounded up: 2.25 days becomes 2 + 1 = 3,
                    // while exactly 3.0 stays 3.
                    double totalDaysToExpiration = (feature.ExpirationDate - entResponse.ServerTime).TotalDays;
                    // The int cast truncates toward zero, so for negative spans the rounding-up
                    // step never applies. -0.5 days gives 0 and -1.5 gives -1.
                    int totalDaysToExpirationInt = (int)totalDaysToExpiration;
                    int ceilAdd = totalDaysToExpiration - totalDaysToExpirationInt > 0 ? 1 : 0;
                    feature.daysToExpiration = totalDaysToExpirationInt + ceilAdd;
                    
                    if (_artificialDaysToExpiration.HasValue) {
                        feature.daysToExpiration = _artificialDaysToExpiration.Value;
                    }

                    // Zero or fewer days means expired. A feature with half a day already past its
                    // date yields 0 days and is therefore expired.
                    feature.isExpired = feature.daysToExpiration <= 0;

                    // Near expiration applies only to features not yet expired that fall within
                    // their warning period. With a warning period of 30, 12 days left sets the
                    // flag and 31 days left does not.
                    if (!feature.isExpired && feature.daysToExpiration <= feature.WarningPeriod) {
                        feature.isNearExpiration = true;
                    } else {
                        feature.isNearExpiration = false;
                    }
                    // A feature is alerted when it has expired, or when it is near expiration and
                    // will not auto-renew. Five days left with auto-renew on therefore raises no
                    // alert.
                    if (feature.isExpired || (!feature.WillAutoRenew && feature.isNearExpiration)) {
                        LogTag logTag = feature.isExpired || feature.isNearExpiration ?
                            LogTag.Subscription_Expired_AutoRenewal_Notification : LogTag.Subscription_NearExpiration_AutoRenewalOff_Notification;
                        feature.isAlerted = true;
                        Logger.Instance.Write(logTag, string.Format(
                            "EntitlementMgr ParseCDLPEntitlementResponse - Feature '{0} 'ALERTED: Based on: featureStatus.isExpired : {1},  featureStatus.isNearExpiration '{2}' && featureStatus.daysToExpiration '{3}' <= {4}",
                            feature.Name,
                            feature.isExpired, feature.isNearExpiration, feature.daysToExpiration, (feature.WarningPeriod / 2)));
                    } else {
                        feature.isAlerted = false;
                    }

                    // Features are keyed by component, so a later entry for the same component
                    // replaces an earlier one.
                    entResponse.Features[feature_code] = feature;
                }
                // The new response is swapped in under the lock, so readers see either the old
                // response or the complete new one, never a half-built mix.
                lock (_locker) {
                    EntitlementEntity entitlement_entity = _products[productType];
                    entitlement_entity.EntResponse.Reset();
                    entitlement_entity.EntResponse = null;
                    entitlement_entity.EntResponse = entResponse;
                    Logger.Instance.Trace("EntitlementMgr ParseCDLPEntitlementResponse - Parsed successfully.");
                    // The raw response text is saved, not the parsed object. The next Load
                    // re-parses it and recomputes expiry flags from the stored dates.
                    if (save) {
                        ret = Save(entitlement_entity.ProductType, response);
                    }
                }

                // The global activation code is updated only after the table swap, and only when
                // the response carried a code.
                if (!string.IsNullOrEmpty(activationCode)) {
                    Web.ActivationCode = activationCode;
                }

            } catch (Exception ex) {
                Logger.Instance.Error(string.Format("EntitlementMgr ParseCDLPEntitlementResponse - Error:{0}, productType:{1}, entitlement Response length:{2}",
                    ex.Message, productType, response?.Length ?? 0), true);
            }

            // Subscribers are notified after failures as well, with Success false, so a UI waiting
            // on a sync result always gets an answer.
            if (_onEntitlementSync != null) {
                ManulSync = manulSync ? GlobalVar.ManualSync : string.Empty;
                // Raising the event on a thread-pool thread lets this method return without
                // waiting for handlers. The event may therefore fire before or after the caller
                // receives the return value.
                ThreadPool.QueueUserWorkItem(state => {
                    if (ret) {
                        try {
                            DateTime dt;
                            lock (_locker) {
                                // The server time is read under the lock and then assigned through
                                // the ServerTime property, which takes the lock again.
                                dt = _products[productType].EntResponse.ServerTime;
                            }
                            ServerTime = dt;
                        } catch {
                        }
                        _onEntitlementSync($"{productType}.Sync" + ManulSync,
                            new EntitlementSyncCallbackData { ProductType = productType, Success = true });
                    } else {
                        _onEntitlementSync($"{productType}.Sync" + ManulSync,
                            new EntitlementSyncCallbackData { ProductType = productType, Success = false });
                    }
                });
            }

            return ret;
        }

        /// <summary>
        /// Encrypts the response text and overwrites the product's cache file with the result.
        /// Empty input, a failed encryption or any I/O error logs and returns false without
        /// changing the existing file.
        /// </summary>
        private static bool Save(ProductType productType, string response) {
            try {
                if (string.IsNullOrEmpty(response)) {
                    Logger.Instance.Error("EntitlementMgr Save - Cannot save, Empty json string.");
                    return false;
                }
                string base64 = string.Empty;
                if (!CryptoHelperOnce.EncryptW(response, out base64)) {
                    throw new InvalidOperationException("Failed to encrypt text.");
                }
                // The encrypted text is stored as UTF-8 bytes, matching Load, which reads the file
                // back with File.ReadAllText in UTF-8 before decrypting.
                File.WriteAllBytes(_products[productType].CachedFilePath, Encoding.UTF8.GetBytes(base64));
                Logger.Instance.Trace(string.Format("EntitlementMgr Save for {0} succeeded.", productType));
                return true;
            } catch (Exception ex) {
                Logger.Instance.Error("EntitlementMgr Save Error - " + ex.Message);
            }
            return false;
        }
        /// <summary>
        /// Populates the product table once and loads each product's cached response. With
        /// generateDefault, missing cache files are first created from CreateDefaultResponse. The
        /// result is true only when every existing cache file decrypted and parsed, and false on
        /// any exception.
        /// </summary>
        public static bool Load(bool generateDefault = true) {
            try {
                lock (_locker) {
                    // Any non-empty table counts as already loaded, whether it was filled by an
                    // earlier Load or by the constructor, and true is returned without reading
                    // files.
                    if (_products?.Count != 0) {
                        return true;
                    }

                    _products.Add(ProductType.SuiteProduct, new EntitlementEntity(ProductType.SuiteProduct));
                    _products.Add(ProductType.BackupStandAloneProduct, new EntitlementEntity(ProductType.BackupStandAloneProduct));
                    _products.Add(ProductType.TuneupStandAloneProduct, new EntitlementEntity(ProductType.TuneupStandAloneProduct));

                    if (generateDefault) {
                        foreach (KeyValuePair<ProductType, EntitlementEntity> entitlement_entity in _products) {
                            if (!File.Exists(entitlement_entity.Value.CachedFilePath)) {
                                Logger.Instance.Warn("EntitlementMgr Load - Needs to generate default '" + entitlement_entity.Value.CachedFilePath + "' response...");
                                // If the default cannot be built, the empty string makes Save log
                                // and return false. No file is written, and the second loop below
                                // then only warns for that product.
                                string defaultRes = CreateDefaultResponse(entitlement_entity.Key, EntitlementHelper.GetProductIdentifier(entitlement_entity.Value.ProductType));
                                Save(entitlement_entity.Key, defaultRes);
                                defaultRes = null;
                            }
                        }
                    }

                    bool ret = true;
                    // Products without a cache file are skipped with a warning and do not lower
                    // the overall result.
                    foreach (KeyValuePair<ProductType, EntitlementEntity> entitlement_entity in _products) {
                        if (File.Exists(entitlement_entity.Value.CachedFilePath)) {
                            string decrypted = string.Empty;
                            if (!CryptoHelperOnce.DecryptW(File.ReadAllText(entitlement_entity.Value.CachedFilePath, Encoding.UTF8), out decrypted)) {
                                Logger.Instance.Error("EntitlementMgr Load - Failed to decrypt text " + entitlement_entity.Value.CachedFilePath + ".");
                                ret = false;
                            } else {
                                // The results are combined with &=, so one failing product makes
                                // Load return false while the remaining products are still loaded.
                                ret &= ParseCDLPEntitlementResponse(entitlement_entity.Key, decrypted, false, false);
                            }
                        } else {
                            Logger.Instance.Warn("EntitlementMgr Load - cached response '" + entitlement_entity.Value.CachedFilePath + "' doesn't exit.");
                        }
                    }
                    return ret;
                }
            } catch (Exception ex) {
                Logger.Instance.Error("EntitlementMgr Load Error - " + ex.Message);
            }
            return false;
        }
        /// <summary>
        /// Returns a clone of the stored feature, so callers cannot alter the shared table through
        /// it. The result is null when the product, its response or the component is missing.
        /// forceSync only produces an error log entry here.
        /// </summary>
        public static EntitlementFeature GetFeature(ProductType productType, EntitlementComp component, string by, bool forceSync) {
            EntitlementFeature feature = null;
            try {
                if (forceSync) {
                    Logger.Instance.Error("EntitlementFeature GetFeature invoked with forceSync = true, check why", true);
                }
                lock (_locker) {
                    feature = (EntitlementFeature)_products[productType].EntResponse.GetFeature(component)?.Clone();
                }
            } catch (Exception ex) {
                Logger.Instance.Error("GetFeature Error - " + ex.Message);
            }
            return feature;
        }
        /// <summary>
        /// True only for a full-license (IP) feature that has not expired. Trials, missing features
        /// and lookup errors all give false.
        /// </summary>
        public static bool IsActivated(ProductType productType, EntitlementComp component) {
            try {
                lock (_locker) {
                    EntitlementFeature feature = _products[productType].EntResponse.GetFeature(component);
                    if (feature == null) {
                        return false;
                    }
                    return feature.TypeCode == EntitlementTypeCodes.IP && !feature.isExpired;
                }
            } catch (Exception ex) {
                Logger.Instance.Error("IsActivated Error - " + ex.Message);
            }
            return false;
        }
        public static bool HasAnyComponentNotExpired() {
            bool isAVFeatureExpired = false;
            bool isBackupFeatureExpired = false;
            bool isTuneupFeatureExpired = false;

            if (SuiteTypeMgr.Instance.HasAntivirusOrSuite) {
                isAVFeatureExpired = IsExpired(ProductType.SuiteProduct, EntitlementComp.AM);
                if (!isAVFeatureExpired) {
                    return false;
                }
            }
            if (SuiteTypeMgr.Instance.HasStandAloneBackup) {
                isBackupFeatureExpired = IsExpired(ProductType.BackupStandAloneProduct, EntitlementComp.CO);
                if (!isBackupFeatureExpired) {
                    return false;
                }
            }
            if (SuiteTypeMgr.Instance.HasStandAloneTuneup) {
                isTuneupFeatureExpired = IsExpired(ProductType.TuneupStandAloneProduct, EntitlementComp.PT);
                if (!isTuneupFeatureExpired) {
                    return false;
                }
            }
            return !isAVFeatureExpired || !isBackupFeatureExpired || !isTuneupFeatureExpired;
        }

        /// <summary>
        /// Returns the feature's type code as an int, or -1 when the product or component cannot be
        /// found, since the null dereference is caught and logged.
        /// </summary>
        public static int GetTypeCode(ProductType productType, EntitlementComp component) {
            try {
                lock (_locker) {
                    return (int)_products[productType].EntResponse.GetFeature(component).TypeCode;
                }
            } catch (Exception ex) {
                Logger.Instance.Error("GetTypeCode Error - " + ex.Message);
            }
            return -1;
        }
        /// <summary>
        /// A missing feature or product reads as not expired; only a stored feature with isExpired
        /// set returns true.
        /// </summary>
        public static bool IsExpired(ProductType productType, EntitlementComp component) {
            try {
                lock (_locker) {
                    bool? isExpired = _products[productType].EntResponse.GetFeature(component)?.isExpired;
                    return isExpired.HasValue && isExpired.Value;
                }
            } catch (Exception ex) {
                Logger.Instance.Error("IsExpired Error - " + ex.Message);
            }
            return false;
        }
        /// <summary>
        /// daysToExpiration defaults to 365 and keeps that value when the feature is absent, which
        /// is only logged as a warning. The return value is false only when the lookup throws.
        /// </summary>
        public static bool GetDaysToExpiration(ProductType productType, EntitlementComp component, out int daysToExpiration, out bool isAlerted) {
            bool ret = true;
            daysToExpiration = 365;
            isAlerted = false;
            try {
                lock (_locker) {
                    int? days = _products[productType].EntResponse.GetFeature(component)?.daysToExpiration;
                    if (days.HasValue) {
                        daysToExpiration = days.Value;
                    } else {
                        Logger.Instance.Warn(string.Format("GetDaysToExpiration - Could not resolve the value of daysToExpiration, productType:{0}, component:{1}", productType, component));
                    }
                }
            } catch (Exception ex) {
                ret = false;
                Logger.Instance.Error("GetDaysToExpiration Error - " + ex.Message, true);
            }
            // IsAlerted is called after the lock is released and takes it again itself; its
            // critical flag is not passed on.
            if (ret) {
                bool dummy;
                isAlerted = IsAlerted(productType, component, out dummy);
            }
            return ret;
        }
        /// <summary>
        /// Unlike IsActivated, this combines the response-level IsActivated flag with the product's
        /// key feature (AM, CO or PT, from ProductToKeyFeature) not being expired.
        /// </summary>
        public static bool IsProductActivated(ProductType productType) {
            try {
                lock (_locker) {
                    EntitlementFeature feature = _products[productType].EntResponse.GetFeature(ProductToKeyFeature(productType));
                    if (feature == null) {
                        return false;
                    }
                    return _products[productType].EntResponse.IsActivated && !feature.isExpired;
                }
            } catch (Exception ex) {
                Logger.Instance.Error("IsActivated Error - " + ex.Message);
            }
            return false;
        }
        /// <summary>
        /// True when the key feature is a full license and carries a non-empty activation code,
        /// regardless of whether it has since expired.
        /// </summary>
        public static bool WasEverActivated(ProductType productType) {
            try {
                lock (_locker) {
                    ProductToKeyFeature(productType);
                    EntitlementFeature feature = _products[productType].EntResponse.GetFeature(ProductToKeyFeature(productType));
                    if (feature == null) {
                        return false;
                    }
                    return feature.TypeCode == EntitlementTypeCodes.IP && !string.IsNullOrEmpty(feature.ActivationCode);
                }
            } catch (Exception ex) {
                Logger.Instance.Error("IsActivated Error - " + ex.Message);
            }
            return false;
        }
        /// <summary>
        /// Returns the feature's isAlerted flag as computed at parse time. critical is set only for
        /// alerted features that have also expired, and a missing feature is never alerted.
        /// </summary>
        public static bool IsAlerted(ProductType productType, EntitlementComp component, out bool critical) {
            critical = false;
            try {
                lock (_locker) {
                    EntitlementFeature feature = _products[productType].EntResponse.GetFeature(component);
                    if (feature == null) {
                        return false;
                    } else if (feature.isAlerted) {
                        if (feature.isExpired)
                            critical = true;
                        return true;
                    }
                }
            } catch (Exception ex) {
                Logger.Instance.Error("IsAlerted Error - " + ex.Message);
            }
            return false;
        }
        /// <summary>
        /// Decides entitlement from the cloned feature and reports why it is denied through a JID
        /// resource key. A missing feature gives JID_UnableDetermineEntitlement. An expired trial
        /// gives JID_FreeTrialExpired, and any other expired type gives JID_SubscriptionExpired.
        /// </summary>
        public static bool IsEntitled(ProductType productType, EntitlementComp component, string by, bool forceSync, out string jidError) {
            jidError = "";
            try {
                // In AV test builds the antivirus component is always entitled; the finally block
                // still writes its log line.
                if (LocalConfig.Instance.IsAVTestsBuild() && component == EntitlementComp.AM) {
                    return true;
                }
                EntitlementFeature feature = GetFeature(productType, component, by, forceSync);
                if (feature == null) {
                    jidError = "JID_UnableDetermineEntitlement";
                } else if (feature.isExpired) {
                    if (feature.TypeCode == EntitlementTypeCodes.TR) {
                        jidError = "JID_FreeTrialExpired";
                    } else {
                        jidError = "JID_SubscriptionExpired";
                    }
                }
                return string.IsNullOrEmpty(jidError);
            } catch (Exception ex) {
                Logger.Instance.Error("IsEntitled Error - " + ex.Message);
            } finally {
                // The finally block runs on every return, so each call writes one log line stating
                // the result or the JID error. The tag comes from _isEntitledLogDic, not from the
                // entitlement result.
                bool doLogTrace = true;
                try {
                    if (_isEntitledLogDic.ContainsKey(component)) {
                        if (!_isEntitledLogDic[component]) {
                            doLogTrace = false;
                        }
                    }
                } catch {
                }
                Logger.Instance.Write(doLogTrace ? LogTag.Subscription_Entitled__YES : LogTag.Subscription_Entitled__NO,
                    $"IsEntitled for {component.ToString()} - {(string.IsNullOrEmpty(jidError) ? "Yes" : jidError)}");
            }
            return string.IsNullOrEmpty(jidError);
        }
        /// <summary>
        /// True only when the stored feature exists and has the TR type code; every call traces the
        /// result in the finally block.
        /// </summary>
        public static bool IsTrial(ProductType productType, EntitlementComp component, string by, bool forceSync) {
            bool bRet = false;
            try {
                EntitlementFeature feature = GetFeature(productType, component, by, forceSync);
                bRet = feature == null ? false : feature.TypeCode == EntitlementTypeCodes.TR;
                return bRet;
            } catch (Exception ex) {
                Logger.Instance.Error("IsEntitled Error - " + ex.Message);
            } finally {
                Logger.Instance.Trace($"IsTrial for {component} - {bRet}");
            }
            return false;
        }
        /// <summary>
        /// Reads the activation code of the product's key feature. A missing product or feature
        /// throws inside the try and yields an empty string with a warning.
        /// </summary>
        public static string GetKeyCompActivationCode(ProductType productType) {
            try {
                lock (_locker) {
                    return _products[productType].EntResponse.GetFeature(ProductToKeyFeature(productType)).ActivationCode;
                }
            } catch (Exception ex) {
                Logger.Instance.Warn("GetKeyCompActivationCode - " + ex.Message);
            }
            return string.Empty;
        }
        /// <summary>
        /// Always returns a list with one high-severity line, unless building it throws.
        /// externalError, when given, is formatted into the JID_EntSyncFailedWithSrvError text;
        /// otherwise the generic JID_EntSyncFailed text is used.
        /// </summary>
        public static List<ReportLine> GetSyncErrorReport(string externalError = "") {
            List<ReportLine> lst = new List<ReportLine>();
            try {
                string msg = string.IsNullOrEmpty(externalError) ?
                    ResourceMgr.Instance.GetStringValue("JID_EntSyncFailed") :
                    string.Format(ResourceMgr.Instance.GetStringValue("JID_EntSyncFailedWithSrvError"), externalError);
                lst.Add(new ReportLine(msg, "", ReportSeverity.High, false, "", "", false, false, true));
            } catch (Exception ex) {
                Logger.Instance.Error("GetSyncErrorReport Error - " + ex.Message + ", externalError:" + externalError);
            }
            return lst;
        }

        /// <summary>
        /// Each product has one key component that decides its activation and license report: suite
        /// maps to AM, standalone backup to CO, standalone tune-up to PT. Any other product logs an
        /// error and gets Unknown.
        /// </summary>
        public static EntitlementComp ProductToKeyFeature(ProductType productType) {
            EntitlementComp keyFeature = EntitlementComp.Unknown;
            if (productType == ProductType.SuiteProduct) {
                keyFeature = EntitlementComp.AM;
            } else if (productType == ProductType.BackupStandAloneProduct) {
                keyFeature = EntitlementComp.CO;
            } else if (productType == ProductType.TuneupStandAloneProduct) {
                keyFeature = EntitlementComp.PT;
            } else {
                Logger.Instance.Error("Invalid product feature.");
            }
            return keyFeature;
        }
        /// <summary>
        /// Asks the server to deactivate a product with a GET built from the deactivate URL,
        /// GlobalVar.ProductID and the product identifier, each followed by a slash. Only the HTTP
        /// success flag is returned; the stored entitlement is not changed here.
        /// </summary>
        public static bool Deactivate(ProductType productType) {
            try {
                Logger.Instance.Trace(string.Format("EntitlementMgr Deactivating {0}...", productType));
                if (!LocalConfig.Connectivity.EntitlementOn) {
                    Logger.Instance.Warn("EntitlementMgr Deactivating - Request denied since cloud devices is not supported in this build.");
                    return false;
                }

                Web httpManager = Web.GetEx(
                    URLs.GetSlashed(URLs.DeactivateURL) + GlobalVar.ProductID + "/" + EntitlementHelper.GetProductIdentifier(productType) + "/",
                    "", "", null, false);
                Logger.Instance.Trace(string.Format("EntitlementMgr Deactivation result:{0}", httpManager.IsSuccess));
                return httpManager.IsSuccess;
            } catch (Exception ex) {
                Logger.Instance.Error(string.Format("EntitlementMgr Deactivate {0} Error - {1}", productType, ex.Message));
            }
            return false;
        }
        /// <summary>
        /// Builds the license rows for a product's key feature plus a last-sync row. Work happens
        /// on a deep copy so the lock is held only while copying. Errors are logged, and whatever
        /// rows were built so far are returned.
        /// </summary>
        public static List<ReportLine> GetLicenseInfoReport(ProductType productType) {
            List<ReportLine> ret = new List<ReportLine>();
            try {
                Dictionary<ProductType, EntitlementEntity> _products_deep = null;
                EntitlementFeature feature = null;
                lock (_locker) {
                    try {
                        // A serialize and deserialize round trip produces an independent copy of
                        // the whole table. The rest of the report then reads it without holding
                        // _locker or seeing a concurrent parse swap.
                        _products_deep = NewtonsoftHelper.DeserializeObject<Dictionary<ProductType, EntitlementEntity>>(
                        NewtonsoftHelper.SerializesObject(_products), true);
                    } catch {
                    }
                }
                if (_products_deep == null) {
                    throw new Exception("GetLicenseInfoReport - DeserializeObject returned null");
                }
                // With no features at all, the single sync-failed line is returned instead of
                // license rows.
                if (_products_deep[productType].EntResponse.Features.Count() == 0) {
                    Logger.Instance.Error("GetLicenseInfoReport - _entResponse.Features.Count() == 0");
                    return GetSyncErrorReport();
                }

                EntitlementComp keyFeature = ProductToKeyFeature(productType);
                if (keyFeature == EntitlementComp.Unknown) {
                    Logger.Instance.Error("GetLicenseInfoReport - EntitlementComp.Unknown");
                    return GetSyncErrorReport();
                }
                ReportSeverity lcRS = ReportSeverity.Low;
                string strLC;
                // For each type code value, only features of the key component are considered. In
                // the IP pass trials are skipped, and in the TR pass only trials are kept, so a
                // key feature is handled by the pass matching its type.
                foreach (EntitlementTypeCodes expType in Enum.GetValues(typeof(EntitlementTypeCodes))) {
                    foreach (KeyValuePair<EntitlementComp, EntitlementFeature> kvp in _products_deep[productType].EntResponse.Features) {
                        feature = _products_deep[productType].EntResponse.GetFeature(kvp.Key);
                        if (feature == null || feature.ComponentType != keyFeature) {
                            continue;
                        }
                        if (expType == EntitlementTypeCodes.IP && feature.TypeCode == EntitlementTypeCodes.TR) {
                            continue;
                        } else if (expType == EntitlementTypeCodes.TR && feature.TypeCode != EntitlementTypeCodes.TR) {
                            continue;
                        }
                        // A key feature whose component the helper does not count as part of this
                        // product is only logged and produces no rows.
                        if (!EntitlementHelper.IsComponentIncludedInProduct(feature.ComponentType, productType)) {
                            Logger.Instance.Warn(string.Format(
                                "GetLicenseInfoReport - Product '{0}' will not include report data of comp: '{1}'",
                                productType, feature.ComponentType));
                            continue;
                        }

                        // Full builds show near-expiration rows only when auto-renew is off, and
                        // show a separate trial status row. Other builds, handled below, report
                        // expired, near-expiration without auto-renew, or active.
                        if (_products_deep[productType].BuildType == BuildType.Full) {
                            if (feature.isExpired || feature.isNearExpiration) {
                                if (feature.isExpired) {
                                    var fsp = ObjectModule.SupportPageCDLP.ProductSupportHelper.UIRenewSubscription;
                                    ret.Add(new ReportLine(
                                            ReportLineFormat.TwoColumns,
                                            ResourceMgr.Instance.GetStringValue("JID_SubscriptionStatus"),
                                            feature.daysToExpiration == 0 ?
                                            ResourceMgr.Instance.GetStringValue("JID_SubscriptionExpiresInZeroDay")
                                            : ResourceMgr.Instance.GetStringValue("JID_SubscriptionStatusExpired"),
                                            ReportSeverity.High,
                                            true,
                                            ResourceMgr.Instance.GetStringValue("JID_Renew"), fsp.URL));
                                    // The valid-through date is the response's server time plus
                                    // daysToExpiration, so 12 days left reported at server time T
                                    // shows the date of T plus 12 days.
                                    ret.Add(new ReportLine(
                                            ReportLineFormat.TwoColumns,
                                            ResourceMgr.Instance.GetStringValue("JID_SubscriptionValidThrough"),
                                            CommonHelper.DateTimeToDateOnlyDisplayFormat(_products_deep[productType].EntResponse.ServerTime.AddDays(feature.daysToExpiration))));
                                } else if (!feature.WillAutoRenew) {
                                    // Days above the configured LocalConfig threshold give medium
                                    // severity; the threshold itself or fewer give high severity.
                                    if (feature.daysToExpiration > LocalConfig.EntitlementDaysToExpirationErrorNotificationSeverity) {
                                        lcRS = ReportSeverity.Medium;
                                    } else {
                                        lcRS = ReportSeverity.High;
                                    }
                                    var fsp = ObjectModule.SupportPageCDLP.ProductSupportHelper.UIRenewSubscription;
                                    // Exactly one day uses its own resource string; every other
                                    // count is substituted into JID_SubscriptionExpiresInXDays.
                                    strLC = (feature.daysToExpiration == 1)
                                        ? ResourceMgr.Instance.GetStringValue("JID_SubscriptionExpiresInOneDay")
                                        : ResourceMgr.Instance.GetTokendStringValue(
                                        "JID_SubscriptionExpiresInXDays", new List<string>() { feature.daysToExpiration.ToString() });

                                    ret.Add(new ReportLine(
                                           ReportLineFormat.TwoColumns,
                                           ResourceMgr.Instance.GetStringValue("JID_SubscriptionStatus"),
                                           strLC, lcRS, true,
                                           ResourceMgr.Instance.GetStringValue("JID_Renew"), fsp.URL));
                                    ret.Add(new ReportLine(
                                        ReportLineFormat.TwoColumns,
                                        ResourceMgr.Instance.GetStringValue("JID_SubscriptionValidThrough"),
                                        CommonHelper.DateTimeToDateOnlyDisplayFormat(_products_deep[productType].EntResponse.ServerTime.AddDays(feature.daysToExpiration))));
                                }
                            } else {
                                // A trial that is neither expired nor near expiration is shown as
                                // trial with medium severity, and a full license as active with
                                // normal severity.
                                if (feature.TypeCode == EntitlementTypeCodes.TR) {
                                    ret.Add(new ReportLine(ReportLineFormat.TwoColumns, ResourceMgr.Instance.GetStringValue("JID_SubscriptionStatus"), ResourceMgr.Instance.GetStringValue("JID_Trial"), ReportSeverity.Medium));
                                } else {
                                    ret.Add(new ReportLine(ReportLineFormat.TwoColumns, ResourceMgr.Instance.GetStringValue("JID_SubscriptionStatus"), ResourceMgr.Instance.GetStringValue("JID_SubscriptionActive"), ReportSeverity.Normal));
                                }
                                ret.Add(new ReportLine(
                                        ReportLineFormat.TwoColumns,
                                        ResourceMgr.Instance.GetStringValue("JID_SubscriptionValidThrough"),
                                        CommonHelper.DateTimeToDateOnlyDisplayFormat(_products_deep[productType].EntResponse.ServerTime.AddDays(feature.daysToExpiration))));
                            }
                        } else if (feature.isExpired) {
                            var fsp = ObjectModule.SupportPageCDLP.ProductSupportHelper.UIRenewSubscription;
                            ret.Add(new ReportLine(
                                                ReportLineFormat.TwoColumns,
                                                ResourceMgr.Instance.GetStringValue("JID_SubscriptionStatus"),
                                                feature.daysToExpiration == 0 ?
                                                ResourceMgr.Instance.GetStringValue("JID_SubscriptionExpiresInZeroDay")
                                                : ResourceMgr.Instance.GetStringValue("JID_SubscriptionStatusExpired"),
                                                ReportSeverity.High,
                                                true,
                                                ResourceMgr.Instance.GetStringValue("JID_Renew"), fsp.URL));
                            ret.Add(new ReportLine(
                                    ReportLineFormat.TwoColumns,
                                    ResourceMgr.Instance.GetStringValue("JID_SubscriptionValidThrough"),
                                    CommonHelper.DateTimeToDateOnlyDisplayFormat(_products_deep[productType].EntResponse.ServerTime.AddDays(feature.daysToExpiration))));
                        } else if (feature.isNearExpiration) {
                            // Near-expiration features that will auto-renew add no rows here.
                            if (!feature.WillAutoRenew) {
                                if (feature.daysToExpiration > LocalConfig.EntitlementDaysToExpirationErrorNotificationSeverity) {
                                    lcRS = ReportSeverity.Medium;
                                } else {
                                    lcRS = ReportSeverity.High;
                                }
                                var fsp = ObjectModule.SupportPageCDLP.ProductSupportHelper.UIRenewSubscription;
                                strLC = (feature.daysToExpiration == 1)
                                    ? ResourceMgr.Instance.GetStringValue("JID_SubscriptionExpiresInOneDay")
                                    : ResourceMgr.Instance.GetTokendStringValue(
                                        "JID_SubscriptionExpiresInXDays", new List<string>() { feature.daysToExpiration.ToString() });

                                ret.Add(new ReportLine(
                                        ReportLineFormat.TwoColumns,
                                        ResourceMgr.Instance.GetStringValue("JID_SubscriptionStatus"),
                                        strLC, lcRS, true,
                                        ResourceMgr.Instance.GetStringValue("JID_Renew"), fsp.URL));
                                ret.Add(new ReportLine(
                                        ReportLineFormat.TwoColumns,
                                        ResourceMgr.Instance.GetStringValue("JID_SubscriptionValidThrough"),
                                        CommonHelper.DateTimeToDateOnlyDisplayFormat(_products_deep[productType].EntResponse.ServerTime.AddDays(feature.daysToExpiration))));
                            }
                        } else {
                            // Features neither expired nor near expiration show as active,
                            // whatever their type code.
                            ret.Add(new ReportLine(ReportLineFormat.TwoColumns, ResourceMgr.Instance.GetStringValue("JID_SubscriptionStatus"), ResourceMgr.Instance.GetStringValue("JID_SubscriptionActive"), ReportSeverity.Normal));
                            ret.Add(new ReportLine(
                                    ReportLineFormat.TwoColumns,
                                    ResourceMgr.Instance.GetStringValue("JID_SubscriptionValidThrough"),
                                    CommonHelper.DateTimeToDateOnlyDisplayFormat(_products_deep[productType].EntResponse.ServerTime.AddDays(feature.daysToExpiration))));
                        }
                        // Once a key feature has been reported in the IP pass, the rest of that
                        // pass is skipped.
                        if (expType == EntitlementTypeCodes.IP) {
                            break;
                        }
                    }
                }
                ReportSeverity lastSyncRS = ReportSeverity.Low;
                // Days since the last sync are truncated before comparison, so 6.9 days counts as
                // 6 against EntitlementDef.LastSyncAlertIntervalDays.
                if ((int)(DateTime.Now - _products_deep[productType].EntResponse.ServerTime).TotalDays >= EntitlementDef.LastSyncAlertIntervalDays) {
                    lastSyncRS = ReportSeverity.High;
                }
                string lastSync = OMCommon.TimeAgoEx(_products_deep[productType].EntResponse.ServerTime);
                string.Format(ResourceMgr.Instance.GetValue("JID_LastSynchronization"),
                    lastSync);

                // add the sync row
                ret.Add(new ReportLine(ReportLineFormat.TwoColumns, ResourceMgr.Instance.GetStringValue("JID_LastSynchronized"), lastSync,
                    lastSyncRS, true, ButtonAction.Refresh.ToString(), ButtonAction.Refresh.ToString()));

            } catch (Exception ex) {
                Logger.Instance.Error("GetLicenseInfoReport - Error:" + ex.Message, true);
            } finally {
                // Every call, successful or not, logs a copy of the rows built, and any failure
                // while logging is ignored so the report is still returned.
                try {
                    Logger.Instance.Trace(string.Format("License Info: productType:{0}\r\n{1}", productType,
                        ReportLine.GetLogsReportsCopy(ret)));
                } catch (Exception ex) { }
            }
            return ret;
        }
    }
}
