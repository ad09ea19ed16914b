/*
 * Maps products and suite tiers to build types, short identifier strings and component lists.
 * Product and component answers come from flags on SuiteTypeMgr.Instance, while
 * GetProductIdentifierByFeatures asks FeaturesMgr about a given Product instead. Both identifier
 * paths yield the same strings, and the av and isp tiers become business for SMB products. Each
 * method checks its conditions in a fixed order and returns the first match, so when several suite
 * flags are set the earliest branch wins. Unmatched inputs get false, an empty string or an empty
 * list, and some of them are logged.
 */
using System;
using System.Collections.Generic;

using Jalvivik.Common;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.Common;
using Jalvivik.ObjectModule.DynamicFeatures;

namespace Jalvivik.ObjectModule.Entitlement
{
    public class EntitlementHelper
    {
        /// <summary>
        /// Reads the build type name stored under the product's uninstall registry key, passing the
        /// text of Full as the default value. If the key lookup, the read or Enum.Parse throws, for
        /// example on an unknown name or a case mismatch, the error is logged and Full is returned.
        /// </summary>
        public static BuildType GetBuildType(ProductType productType)
        {
            BuildType buildType = BuildType.Full;

            try
            {
                string uninstallRegKey = OMCommon.ProductTypeToUninstallKey(productType);
                
                string regVal = RegHelper.GetValue(uninstallRegKey, GlobalVar.BuildTypeRegVal, BuildType.Full.ToString());
                // Enum.Parse also accepts a numeric string, so a stored number becomes that enum
                // value even if no member has that name.
                buildType = (BuildType)Enum.Parse(typeof(BuildType), regVal);

            }
            catch (Exception ex)
            {
                Logger.Instance.Error(string.Format("GetBuildType {0}Error - ", productType) + ex.Message);
            }

            return buildType;

        }

        /// <summary>
        /// Reports whether a suite component is present, using SuiteTypeMgr feature flags; only AM,
        /// CO, PT and PR are checked, and any other component, or an exception while reading a
        /// flag, yields false.
        /// </summary>
        public static bool IsInstalledSuiteComponent(EntitlementComp comp)
        {
            try
            {
                if (comp == EntitlementComp.AM)
                {
                    return SuiteTypeMgr.Instance.HasAntiVirusFeature;
                }
                else if (comp == EntitlementComp.CO)
                {
                    // Uses HasBackupFeature here, whereas IsComponentIncludedInProduct checks
                    // HasSuiteBackupFeature or HasStandAloneBackup depending on the product.
                    return SuiteTypeMgr.Instance.HasBackupFeature;
                }
                else if (comp == EntitlementComp.PT)
                {
                    return SuiteTypeMgr.Instance.HasTuneupFeature;
                }
                else if (comp == EntitlementComp.PR)
                {
                    return SuiteTypeMgr.Instance.HasParentalControlFeature;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Decides whether a component belongs to the given product. AM, PR, VPN, PWDMGR and IDNMGR
        /// belong only to the suite, while CO and PT may belong to the suite or to their own
        /// standalone product. For example, CO with BackupStandAloneProduct is true exactly when
        /// HasStandAloneBackup is set, and CO with TuneupStandAloneProduct is always false.
        /// </summary>
        public static bool IsComponentIncludedInProduct(EntitlementComp comp, ProductType product)
        {
            try
            {
                if (comp == EntitlementComp.AM)
                {
                    return (product == ProductType.SuiteProduct) && SuiteTypeMgr.Instance.HasAntiVirusFeature;
                }
                else if (comp == EntitlementComp.CO)
                {
                    return ((product == ProductType.SuiteProduct) && SuiteTypeMgr.Instance.HasSuiteBackupFeature) || ((product == ProductType.BackupStandAloneProduct) && SuiteTypeMgr.Instance.HasStandAloneBackup);
                }
                else if (comp == EntitlementComp.PT)
                {
                    return ((product == ProductType.SuiteProduct) && SuiteTypeMgr.Instance.HasSuiteTuneupFeature) || ((product == ProductType.TuneupStandAloneProduct) && SuiteTypeMgr.Instance.HasStandAloneTuneup);
                }
                else if (comp == EntitlementComp.PR)
                {
                    return (product == ProductType.SuiteProduct) && SuiteTypeMgr.Instance.HasParentalControlFeature;
                }
                else if (comp == EntitlementComp.VPN)
                {
                    return (product == ProductType.SuiteProduct) && SuiteTypeMgr.Instance.HasVPNFeature;
                }
                else if (comp == EntitlementComp.PWDMGR)
                {
                    return (product == ProductType.SuiteProduct) && SuiteTypeMgr.Instance.HasPasswordManagerFeature;
                }
                else if (comp == EntitlementComp.IDNMGR)
                {
                    return (product == ProductType.SuiteProduct) && SuiteTypeMgr.Instance.HasIdentityManagerFeature;
                }
                else
                {
                    // A component with no branch is logged as a warning and falls through to
                    // false.
                    Logger.Instance.Warn(string.Format("IsComponentIncludedInProduct - '{0}' is not included in '{1}'.", comp, product));
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Resolves a product type to its identifier. For the suite, the tier flags are tried from
        /// AntiVirus down to PremiumNoTuneup and the first set flag decides, so a machine reporting
        /// both HasAntivirus and HasUltimate gets the AntiVirus identifier. Standalone backup and
        /// tuneup also go through GetProductIdentifierBySuite, while Android and Mac return fixed
        /// strings.
        /// </summary>
        public static string GetProductIdentifier(ProductType productType)
        {
            if (productType == ProductType.SuiteProduct)
            {
                if (SuiteTypeMgr.Instance.HasAntivirus)
                {
                    return GetProductIdentifierBySuite(SuiteTypeTag.AntiVirus);
                }
                else if (SuiteTypeMgr.Instance.HasPremium)
                {
                    return GetProductIdentifierBySuite(SuiteTypeTag.Premium);
                }
                else if (SuiteTypeMgr.Instance.HasUnlimited)
                {
                    return GetProductIdentifierBySuite(SuiteTypeTag.Unlimited);
                }
                else if (SuiteTypeMgr.Instance.HasUltimate)
                {
                    return GetProductIdentifierBySuite(SuiteTypeTag.Ultimate);
                }
                else if (SuiteTypeMgr.Instance.HasISP)
                {
                    return GetProductIdentifierBySuite(SuiteTypeTag.ISP);
                }
                else if (SuiteTypeMgr.Instance.HasPremiumNoTuneup)
                {
                    return GetProductIdentifierBySuite(SuiteTypeTag.PremiumNoTuneup);
                }
                else
                {
                    // A suite with no tier flag set is logged and yields an empty string, the same
                    // value returned for an unrecognised product type below.
                    Logger.Instance.Error(string.Format("GetProductIdentifier - Missing suite type for: {0}", productType));
                    return string.Empty;
                }

            }
            else if (productType == ProductType.BackupStandAloneProduct)
            {
                return GetProductIdentifierBySuite(SuiteTypeTag.BackupSA);
            }
            else if (productType == ProductType.TuneupStandAloneProduct)
            {
                return GetProductIdentifierBySuite(SuiteTypeTag.TuneupSA);
            }
            else if (productType == ProductType.AndroidProduct)
            {
                return "android";
            }
            else if (productType == ProductType.MacProduct)
            {
                return "mac";
            }

            Logger.Instance.Error(string.Format("GetProductIdentifier - invalid input: {0}", productType));
            return string.Empty;
        }

        /// <summary>
        /// Gives the same mapping as GetProductIdentifierBySuite, but decides it through
        /// FeaturesMgr checks on the given product and its IsSmb flag instead of SuiteTypeMgr and
        /// LocalConfig. The product must not be null, since its ProductType is read outside any try
        /// block.
        /// </summary>
        public static string GetProductIdentifierByFeatures(Product product)
        {
            if (product.ProductType == ProductType.SuiteProduct)
            {
                if (Jalvivik.ObjectModule.DynamicFeatures.FeaturesMgr.IsAMProduct(product))
                {
                    if (product.IsSmb == true)
                        return "business";
                    else
                        return "av";
                }
                else if (Jalvivik.ObjectModule.DynamicFeatures.FeaturesMgr.IsPremiumProduct(product))
                {
                    return "premium";
                }
                else if (Jalvivik.ObjectModule.DynamicFeatures.FeaturesMgr.IsUnlimitedProduct(product))
                {
                    return "unlimited";
                }
                else if (Jalvivik.ObjectModule.DynamicFeatures.FeaturesMgr.IsUltimateProduct(product))
                {
                    return "ultimate";
                }
                else if (Jalvivik.ObjectModule.DynamicFeatures.FeaturesMgr.IsISPProduct(product))
                {
                    if (product.IsSmb == true)
                        return "business";
                    else
                        return "isp";
                }
                else if (Jalvivik.ObjectModule.DynamicFeatures.FeaturesMgr.IsPremiumNoTuneupProduct(product))
                {
                    return "premiumnotuneup";
                }
            }
            else if (product.ProductType == ProductType.BackupStandAloneProduct)
            {
                return "olb";
            }
            else if (product.ProductType == ProductType.TuneupStandAloneProduct)
            {
                return "pctu";
            }
            else
            {
                Logger.Instance.Error("GetProductIdentifierByFeatures - invalid input: " + NewtonsoftHelper.SerializesObject(product), true);
            }
            
            // A suite product that matches no FeaturesMgr check reaches here without being logged;
            // Android, Mac and unknown types are logged above first.
            return string.Empty;
        }

        /// <summary>
        /// Turns a suite tier tag into its identifier string. AntiVirus and ISP both become
        /// business when LocalConfig reports the suite as an SMB product, so in that case the
        /// identifier alone cannot tell these two tiers apart. An unlisted tag is logged and gives
        /// an empty string.
        /// </summary>
        public static string GetProductIdentifierBySuite(SuiteTypeTag suiteTag)
        {

            if (suiteTag == SuiteTypeTag.AntiVirus)
            {
                // Check if SMB product
                if (LocalConfig.Instance.IsSMBProduct(ProductType.SuiteProduct) == true)
                    return "business";
                else
                    return "av";
            }
            else if (suiteTag == SuiteTypeTag.Premium)
            {
                return "premium";
            }
            else if (suiteTag == SuiteTypeTag.Unlimited)
            {
                return "unlimited";
            }
            else if (suiteTag == SuiteTypeTag.Ultimate)
            {
                return "ultimate";
            }
            else if (suiteTag == SuiteTypeTag.ISP)
            {
                // Check if SMB product
                if (LocalConfig.Instance.IsSMBProduct(ProductType.SuiteProduct) == true)
                    return "business";
                else
                    return "isp";
            }
            else if (suiteTag == SuiteTypeTag.PremiumNoTuneup)
            {
                return "premiumnotuneup";
            }
            else if (suiteTag == SuiteTypeTag.BackupSA)
            {
                return "olb";
            }
            else if (suiteTag == SuiteTypeTag.TuneupSA)
            {
                return "pctu";
            }

            Logger.Instance.Error(string.Format("GetProductIdentifierBySuite - invalid input: {0}", suiteTag));
            return string.Empty;
        }

        /// <summary>
        /// Lists the components entitled for a product, checking suite tiers in the same order as
        /// GetProductIdentifier. The tiers build on one another: AntiVirus has AM only, ISP adds
        /// PR, Premium and PremiumNoTuneup add CO, Unlimited adds PT, and Ultimate adds VPN, PWDMGR
        /// and IDNMGR for seven in all.
        /// </summary>
        public static List<EntitlementComp> GetEntitledCompCodes(ProductType productType)
        {
            // Starts empty, so a suite with no tier flag, or any other product type such as
            // Android or Mac, returns an empty list rather than null.
            List<EntitlementComp> codes = new List<EntitlementComp>();

            if (productType == ProductType.SuiteProduct)
            {
                if (SuiteTypeMgr.Instance.HasAntivirus)
                {
                    codes = new List<EntitlementComp>() { 
                        EntitlementComp.AM
                    };
                }
                else if (SuiteTypeMgr.Instance.HasPremium)
                {
                    codes = new List<EntitlementComp>() { 
                        EntitlementComp.AM,
                        EntitlementComp.PR,
                        EntitlementComp.CO
                    };
                }
                else if (SuiteTypeMgr.Instance.HasUnlimited)
                {
                    codes = new List<EntitlementComp>() { 
                        EntitlementComp.AM,
                        EntitlementComp.PR,
                        EntitlementComp.CO,
                        EntitlementComp.PT,
                    };
                }
                else if (SuiteTypeMgr.Instance.HasUltimate)
                {
                    codes = new List<EntitlementComp>() { 
                        EntitlementComp.AM,
                        EntitlementComp.PR,
                        EntitlementComp.CO,
                        EntitlementComp.PT,
                        EntitlementComp.VPN,
                        EntitlementComp.PWDMGR,
                        EntitlementComp.IDNMGR
                    };
                }
                else if (SuiteTypeMgr.Instance.HasISP)
                {
                    codes = new List<EntitlementComp>() { 
                        EntitlementComp.AM,
                        EntitlementComp.PR
                    };
                }
                else if (SuiteTypeMgr.Instance.HasPremiumNoTuneup)
                {
                    codes = new List<EntitlementComp>() { 
                        EntitlementComp.AM,
                        EntitlementComp.PR,
                        EntitlementComp.CO
                    };
                }
            }
            else if (productType == ProductType.BackupStandAloneProduct)
            {
                codes = new List<EntitlementComp>() { 
                    EntitlementComp.CO
                };
            }
            else if (productType == ProductType.TuneupStandAloneProduct)
            {
                codes = new List<EntitlementComp>() { 
                    EntitlementComp.PT
                };
            }
            return codes;
        }
    }
}
