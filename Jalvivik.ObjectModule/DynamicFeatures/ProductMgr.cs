/*
 * Keeps an in-memory snapshot of the user's installed products and answers entitlement questions
 * from it. Product data is also read from the registry and cached per product type.
 * EntitlementMgrUpdate replaces the snapshot, and every getter and Has* property then reads it
 * under the single shared lock, handing out clones rather than the stored objects. GetName and
 * IsInstalled fill a per-type cache on first use. Each cache entry holds a brand name read from
 * the product's uninstall key and an installed flag from the comma-separated "SuiteTypes" value.
 * In this class an entry is never cleared, so later calls reuse the first registry read.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using Jalvivik.ObjectModule.Common;
using Jalvivik.ObjectModule.Net;
using Jalvivik.Common;

namespace Jalvivik.ObjectModule.DynamicFeatures
{
    public class ProductMgr
    {
        /// <summary>
        /// Reads the "SuiteTypes" value under the product root key and reports whether any of its
        /// comma-separated tokens appears in the token list for the given type. Tokens are compared
        /// exactly and case-sensitively and are not trimmed, so "am, tuneup" yields " tuneup",
        /// which does not match "tuneup". Example: with "am,tuneup", SuiteProduct matches "am" and
        /// returns true, while BackupStandAloneProduct finds no "backup" and returns false.
        /// Registry or split exceptions are logged and give false.
        /// </summary>
        private bool _existsInSuiteRegsitry(ProductType productType)
        {
            bool forceInstalled = false;
            try
            {
                List<string> _suiteTypes = new List<string>();

                // A missing value falls back to "", so the matching block is skipped and the
                // method reports false.
                string value = RegHelper.GetValue(GlobalVar.ProductRootKey, "SuiteTypes", "");
                if (!String.IsNullOrEmpty(value))
                {
                    _suiteTypes = value.Split(new char[] { ',' }).ToList();

                    if (productType == ProductType.SuiteProduct)
                    {
                        if (_suiteTypes.Any(x => _suiteStr.Any(y => y == x)))
                        {
                            forceInstalled = true;
                            return true;
                        }
                    }

                    if (productType == ProductType.BackupStandAloneProduct)
                    {
                        if (_suiteTypes.Any(x => _saBackupStr.Any(y => y == x)))
                        {
                            forceInstalled = true;
                            return true;
                        }
                    }

                    if (productType == ProductType.TuneupStandAloneProduct)
                    {
                        if (_suiteTypes.Any(x => _saTuneupStr.Any(y => y == x)))
                        {
                            forceInstalled = true;
                            return true;
                        }
                    }

                    Logger.Instance.Warn(string.Format("ProductMgr existsInSuiteRegsitry: Product:{0} doesn't exist in suite regstiry:{1}", productType, _suiteTypes), false);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(@"ProductMgr _existsInSuiteRegsitry Error:" + ex.Message, true);
            }

            // Every successful match returns early, so this point is reached only after an empty
            // value, no match or an exception, and this warning is then logged as well.
            if (!forceInstalled)
            {
                Logger.Instance.Warn(string.Format("ProductMgr _existsInSuiteRegsitry: productType:{0} has no suite entry", productType), false);
            }

            return forceInstalled;
        }


        /// <summary>
        /// Picks the uninstall registry key for the product type and reads its brand value. Types
        /// other than the three handled ones return "" without touching the registry. A missing
        /// brand is logged and comes back as "", which IsInstalled and GetName treat as not
        /// installed.
        /// </summary>
        private static string _getBrandName(ProductType productType)
        {
            string root = string.Empty;

            if (productType == ProductType.SuiteProduct)
                root = GlobalVar.PRODUCT_UNINSTALL_AM_KEY;
            else if (productType == ProductType.TuneupStandAloneProduct)
                root = GlobalVar.PRODUCT_UNINSTALL_TUNEUPSA_KEY;
            else if (productType == ProductType.BackupStandAloneProduct)
                root = GlobalVar.PRODUCT_UNINSTALL_BACKUPSA_KEY;
            else
                return "";

            string brandName = RegHelper.GetValue(root, GlobalVar.BrandRegVal, "");
            if (string.IsNullOrEmpty(brandName))
            {
                Logger.Instance.Warn(string.Format("ProductMgr _getBrandName: productType:{0} has no name in uninstall regsitry", productType), false);
            }
            return brandName;
        }

        /// <summary>
        /// Eagerly created singleton; all state below is static, so every instance would share it
        /// anyway.
        /// </summary>
        private static readonly ProductMgr instance = new ProductMgr();
        public static ProductMgr Instance { get { return instance; } }

        /// <summary>
        /// One lock guards both the product snapshot and the properties cache, so readers of either
        /// serialize with each other.
        /// </summary>
        private static object _locker = new object();

        /// <summary>
        /// Tokens that count as a suite entry in the "SuiteTypes" registry value; the two lists
        /// below play the same role for the stand-alone products.
        /// </summary>
        private static List<string> _suiteStr = new List<string>() { "am", "iss", "isp", "issps", "isspsnt", "tdus", "tdults" };
        private static List<string> _saTuneupStr = new List<string>() { "tuneup" };
        private static List<string> _saBackupStr = new List<string>() { "backup" };

        /// <summary>
        /// Cached registry facts for one product type. Installed is nullable but is always set when
        /// an entry is created here; IsInstalled still treats a null as not installed.
        /// </summary>
        private class JalvivikProperties
        {
            public string BrandName;
            public bool? Installed;
        }

        private static Dictionary<ProductType, JalvivikProperties> _dicProductPropertiesCache = new Dictionary<ProductType, JalvivikProperties>();
 
        #region Update interface


        /// <summary>
        /// Replaces the whole snapshot: clears it, then stores a clone of each product flagged
        /// installed, keyed by its ProductType, so a later product of the same type overwrites an
        /// earlier one. If the list is null or a clone throws, the exception leaves the lock after
        /// Clear. The snapshot then stays empty or partly filled, and the method returns false.
        /// </summary>
        public bool EntitlementMgrUpdate(List<Product> products)
        {
            try
            {
                lock (_locker)
                {
                    _products.Clear();
                    foreach (var product in products)
                    {
                        // Products not flagged installed are dropped entirely, so no Has* property
                        // can ever see them.
                        if(product.IsInstalled == true)
                            _products[product.ProductType] = OMCommon.Clone<Product>(product);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(@"ProductMgr GetEntitlementMgrUpdateName Error:" + ex.Message, true);
            }
            
            return false;
        }
        #endregion

        #region Product interface

        /// <summary>
        /// Holds at most one product per type; it is filled only by EntitlementMgrUpdate.
        /// </summary>
        private static Dictionary<ProductType, Product> _products = new Dictionary<ProductType, Product>();
        /// <summary>
        /// Returns a clone so callers cannot change the shared snapshot. An absent type makes the
        /// indexer throw KeyNotFoundException. That is caught and logged, and a new empty Product
        /// is returned instead, so callers cannot tell "missing" from the exception path except by
        /// its contents.
        /// </summary>
        public Product GetProduct(ProductType productType)
        {
            Product product = new Product();
            try
            {
                lock (_locker)
                {
                   return OMCommon.Clone<Product>(_products[productType]);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(string.Format(@"ProductMgr GetProduct Error - {0}, productType:{1}", ex.Message, productType), true);
            }
            return product;
        }

        /// <summary>
        /// Clones every stored product; if a clone fails partway, the products cloned so far are
        /// still returned.
        /// </summary>
        public List<Product> GetProducts()
        {
            List<Product> products = new List<Product>();
            try
            {
                lock (_locker)
                {
                    foreach (var item in _products)
                    {
                        products.Add(OMCommon.Clone<Product>(item.Value));
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(@"ProductMgr GetProducts Error - " + ex.Message, true);
            }
            return products;
        }

        public int ProductsCount
        {
            get
            {
                lock (_locker)
                {
                    return _products.Count();
                }
            }
        }

        /// <summary>
        /// Each Has* property below evaluates its predicate over the snapshot while holding the
        /// lock, and returns false when the snapshot is empty.
        /// </summary>
        public bool HasAntivirus
        {
            get
            {
                lock (_locker)
                {
                    return _products.Any(x => FeaturesMgr.IsAMProduct(x.Value));
                }
            }
        }

        public bool HasISS
        {
            get
            {
                lock (_locker)
                {
                    return _products.Any(x => FeaturesMgr.IsISSProduct(x.Value));
                }
            }
        }

        public bool HasPremium
        {
            get
            {
                lock (_locker)
                {
                    return _products.Any(x => FeaturesMgr.IsPremiumProduct(x.Value));
                }
            }
        }

        public bool HasUnlimited
        {
            get
            {
                lock (_locker)
                {
                    return _products.Any(x => FeaturesMgr.IsUnlimitedProduct(x.Value));
                }
            }
        }

        public bool HasUltimate
        {
            get
            {
                lock (_locker)
                {
                    return _products.Any(x => FeaturesMgr.IsUltimateProduct(x.Value));
                }
            }
        }

        public bool HasISP
        {
            get
            {
                lock (_locker)
                {
                    return _products.Any(x => FeaturesMgr.IsISPProduct(x.Value));
                }
            }
        }

        public bool HasPremiumNoTuneup
        {
            get
            {
                lock (_locker)
                {
                    return _products.Any(x => FeaturesMgr.IsPremiumNoTuneupProduct(x.Value));
                }
            }
        }

        public bool HasStandAloneTuneup
        {
            get
            {
                lock (_locker)
                {
                    return _products.Any(x => FeaturesMgr.IsStandAloneTuneupProduct(x.Value));
                }
            }
        }

        public bool HasStandAloneBackup
        {
            get
            {
                lock (_locker)
                {
                    return _products.Any(x => FeaturesMgr.IsStandAloneBackupProduct(x.Value));
                }
            }
        }

        /// <summary>
        /// Any product that FeaturesMgr does not classify as stand-alone counts as a suite.
        /// </summary>
        public bool HasSuite
        {
            get
            {
                lock (_locker)
                {
                    return _products.Any(x => !FeaturesMgr.IsStandAloneProduct(x.Value));
                }
            }
        }

        /// <summary>
        /// True for a product entitled to antivirus, or for any product that is not stand-alone,
        /// whether or not it carries that feature.
        /// </summary>
        public bool HasAntivirusOrSuite
        {
            get
            {
                lock (_locker)
                {
                    return _products.Any(x => x.Value.EntitledFeatures.Contains(FeatureType.AntiVirusFeature) || (!FeaturesMgr.IsStandAloneProduct(x.Value)));
                }
            }
        }

        public bool HasAny
        {
            get
            {
                lock (_locker)
                {
                    return (_products.Count > 0);
                }
            }
        }

        /// <summary>
        /// Goes through HasAny, which takes the lock itself.
        /// </summary>
        public bool HasNone
        {
            get
            {
                return !HasAny;
            }
        }

        public bool HasStandAloneProduct
        {
            get
            {
                lock (_locker)
                {
                    return _products.Any(x => FeaturesMgr.IsStandAloneProduct(x.Value));
                }
            }
        }

        /// <summary>
        /// Requires the backup feature on the entry stored under SuiteProduct; a stand-alone backup
        /// product does not count here, unlike HasBackupFeature below.
        /// </summary>
        public bool HasSuiteBackupFeature
        {
            get
            {
                lock (_locker)
                {
                    return _products.Any(x => (x.Key == ProductType.SuiteProduct && x.Value.EntitledFeatures.Contains(FeatureType.BackupFeature)));
                }
            }
        }

        /// <summary>
        /// Accepts either the suite backup feature or the stand-alone one, on any product.
        /// </summary>
        public bool HasBackupFeature
        {
            get
            {
                lock (_locker)
                {
                    return _products.Any(x => x.Value.EntitledFeatures.Contains(FeatureType.BackupFeature) || x.Value.EntitledFeatures.Contains(FeatureType.BackupSAFeature));
                }
            }
        }

        public bool HasSuiteTuneupFeature
        {
            get
            {
                lock (_locker)
                {
                    return _products.Any(x => (x.Key == ProductType.SuiteProduct && x.Value.EntitledFeatures.Contains(FeatureType.TuneupFeature)));
                }
            }
        }

        /// <summary>
        /// Combines the suite tuneup entitlement with the suite type reported by SuiteTypeMgr. Only
        /// the first part is read under this class's lock.
        /// </summary>
        public bool HasSuiteTuneupCleanFeature
        {
            get
            {
                return HasSuiteTuneupFeature && (SuiteTypeMgr.Instance.HasUltimate || SuiteTypeMgr.Instance.HasUnlimited);
            }
        }

        public bool HasTuneupFeature
        {
            get
            {
                lock (_locker)
                {
                    return _products.Any(x => x.Value.EntitledFeatures.Contains(FeatureType.TuneupFeature) || x.Value.EntitledFeatures.Contains(FeatureType.TuneupSAFeature));
                }
            }
        }

        public bool HasVulnerabilityFeature
        {
            get
            {
                lock (_locker)
                {
                    return _products.Any(x => x.Value.EntitledFeatures.Contains(FeatureType.VulnerabilityFeature) || x.Value.EntitledFeatures.Contains(FeatureType.VulnerabilitySAFeature));
                }
            }
        }

        public bool HasAntiVirusFeature
        {
            get
            {
                lock (_locker)
                {
                    return _products.Any(x => x.Value.EntitledFeatures.Contains(FeatureType.AntiVirusFeature));
                }
            }
        }

        public bool HasParentalControlFeature
        {
            get
            {
                lock (_locker)
                {
                    return _products.Any(x => x.Value.EntitledFeatures.Contains(FeatureType.myKidsFeature));
                }
            }
        }

        /// <summary>
        /// Full web filtering is granted exactly when the parental control feature is.
        /// </summary>
        public bool HasFullWebFilteringFeature
        {
            get
            {
                return HasParentalControlFeature;
            }
        }

        /// <summary>
        /// Checked per product: one product must carry antivirus without the myKids feature. So a
        /// snapshot holding one product with both features and another with antivirus only still
        /// returns true.
        /// </summary>
        public bool HasPartialWebFilteringFeature
        {
            get
            {
                lock (_locker)
                {
                    return _products.Any(x => x.Value.EntitledFeatures.Contains(FeatureType.AntiVirusFeature) && !x.Value.EntitledFeatures.Contains(FeatureType.myKidsFeature));
                }
            }
        }

        public bool HasVPNFeature
        {
            get
            {
                lock (_locker)
                {
                    return _products.Any(x => x.Value.EntitledFeatures.Contains(FeatureType.VPNFeature));
                }
            }
        }

        public bool HasPasswordManagerFeature
        {
            get
            {
                lock (_locker)
                {
                    return _products.Any(x => (x.Key == ProductType.SuiteProduct && x.Value.EntitledFeatures.Contains(FeatureType.PasswordManagerFeature)));
                }
            }
        }

        public bool HasIdentityManagerFeature
        {
            get
            {
                lock (_locker)
                {
                    return _products.Any(x => (x.Key == ProductType.SuiteProduct && x.Value.EntitledFeatures.Contains(FeatureType.IdentityManagerFeature)));
                }
            }
        }
        #endregion

        #region Products Static functions
        /// <summary>
        /// Returns the Product Brand Name.
        /// This information is read from the uninstall registry.
        /// </summary>
        public string GetName(ProductType productType)
        {
            // Serves the brand name from the cache when present. Otherwise it reads the brand
            // outside the lock, to keep the registry read off the lock. It then stores brand and
            // installed flag together, so a later IsInstalled for the same type also hits the
            // cache. Example: brand "X" and "SuiteTypes" = "am" for SuiteProduct caches Installed
            // = true and returns "X". Exceptions are logged and give "".
            try
            {
                string brandName;
                
                lock (_locker)
                {
                    if (_dicProductPropertiesCache.ContainsKey(productType)) 
                        return _dicProductPropertiesCache[productType].BrandName;
                }

                brandName = _getBrandName(productType);

                lock (_locker)
                {
                    // Another thread may have cached this type between the two lock blocks.
                    // Dictionary.Remove returns false rather than throwing on a missing key, and
                    // removing first keeps Add from throwing on a duplicate.
                    try { _dicProductPropertiesCache.Remove(productType); }
                    catch { }

                    _dicProductPropertiesCache.Add(productType, new JalvivikProperties
                    {
                        BrandName = brandName,
                        Installed = _existsInSuiteRegsitry(productType) && !string.IsNullOrEmpty(brandName)
                    });

                    return _dicProductPropertiesCache[productType].BrandName;
                }

            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Product.GetName Error:" + ex.Message, true);
            }
            return "";
        }

        /// <summary>
        /// Maps a product type to a fixed suite type description. SuiteProduct always yields the
        /// Ultimate description, whatever suite the snapshot holds. Unhandled types and exceptions
        /// give "".
        /// </summary>
        public string GetProductName(ProductType productType)
        {
            try
            {
                if (productType == ProductType.SuiteProduct)
                    return SuiteTypeMgr.Instance.GetSuiteTypeDescriptionByTag(SuiteTypeTag.Ultimate);
                else if (productType == ProductType.TuneupStandAloneProduct)
                    return SuiteTypeMgr.Instance.GetSuiteTypeDescriptionByTag(SuiteTypeTag.TuneupSA);
                else if (productType == ProductType.BackupStandAloneProduct)
                    return SuiteTypeMgr.Instance.GetSuiteTypeDescriptionByTag(SuiteTypeTag.BackupSA);
                else
                    return "";
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Product.GetProductName Error:" + ex.Message, true);
            }
            return "";
        }

        /// <summary>
        /// Returns true if the product IsInstalled.
        /// This information is checked using the Registry
        /// </summary>
        /// <param name="productType"></param>
        public bool IsInstalled(ProductType productType)
        {
            // Uses the same fill-on-miss path as GetName and caches both fields. A product counts
            // as installed only if its uninstall key has a non-empty brand and "SuiteTypes"
            // contains a matching token. Example: brand "X" but "SuiteTypes" = "tuneup" gives
            // false for SuiteProduct. That false stays cached, so a later registry change is not
            // seen.
            try
            {
                string brandName;

                lock (_locker)
                {
                    if (_dicProductPropertiesCache.ContainsKey(productType))
                        return (_dicProductPropertiesCache[productType].Installed.HasValue && _dicProductPropertiesCache[productType].Installed.Value);
                }

                brandName = _getBrandName(productType);

                lock (_locker)
                {
                    try { _dicProductPropertiesCache.Remove(productType); }
                    catch { }

                    _dicProductPropertiesCache.Add(productType, new JalvivikProperties
                    {
                        BrandName = brandName,
                        Installed = _existsInSuiteRegsitry(productType) && !string.IsNullOrEmpty(brandName)
                    });

                    return (_dicProductPropertiesCache[productType].Installed.HasValue && _dicProductPropertiesCache[productType].Installed.Value);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(@"Product.IsInstalled Error:" + ex.Message, true);
            }
            return false;
        }
        #endregion

        #region Products Non-Static functions
        /// <summary>
        /// Looks only at the entitlement snapshot, not the registry cache, and returns the literal
        /// "Invalid" when no suite product is stored.
        /// </summary>
        public string GetInstalledSuiteDescription
        {
            get
            {
                lock (_locker)
                {
                    if (_products.ContainsKey(ProductType.SuiteProduct))
                        return GetProductDescription(ProductType.SuiteProduct);
                    else
                        return "Invalid";
                }
            }
        }


        /// <summary>
        /// Joins the stand-alone descriptions with ", ", backup first. Example: both present give
        /// "backupDesc, tuneupDesc", and neither gives "". The Has* properties take the lock again
        /// while it is already held; C# lock is re-entrant on the same thread, so this does not
        /// deadlock.
        /// </summary>
        public string GetInstalledStandAloneProductDescription
        {
            get
            {
                string desc = string.Empty;
                lock (_locker)
                {
                    if (HasStandAloneBackup)
                        desc = GetProductDescription(ProductType.BackupStandAloneProduct);
                    if (HasStandAloneTuneup)
                    {
                        if (!string.IsNullOrEmpty(desc))
                            desc += ", ";
                        desc += GetProductDescription(ProductType.TuneupStandAloneProduct);
                    }

                    return desc;
                }
            }
        }

          
        /// <summary>
        /// This functions returns the suite type description of the product
        /// </summary>
        public string GetProductDescription(ProductType productType)
        {
            // Converts the product type to a suite tag and looks up its description. Any failure
            // in either step is logged and falls back to the overall brand name constant rather
            // than "".
            try
            {
                SuiteTypeTag suiteTypeTag = OMCommon.ProductTypeToSuiteTag(productType);
                return SuiteTypeMgr.Instance.GetSuiteTypeDescriptionByTag(suiteTypeTag);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(string.Format(@"ProductMgr GetProductDescription Error:{0}, productType:{1}", ex.Message, productType), true);
            }
            return GlobalVar.OVERALL_BRAND_NAME;
        }
        #endregion
    }
}
