/*
 * Works out the per-product view state that the feature service hands out: which UI elements are
 * visible, hidden or greyed; which features a product is entitled to; which features are currently
 * unsecured, with a summary title; and which notification lines describe feature errors. Three of
 * the methods branch on ProductType. Three also branch on LocalConfig.Instance.DynamicFeatures,
 * which switches between asking EntitlementMgr or FeaturesMgr and reading the class's own feature
 * fields, such as _avFeature and the three firewall objects. Those fields, _backupSDKType and
 * _privayFeatureSupported are shared class state that is read here but not set here. Each method
 * catches its own exceptions, logs them through Logger and returns whatever it had built so far
 * instead of throwing.
 */
using Jalvivik.Common;
using Jalvivik.Common.Brands;
using Jalvivik.Features;
using Jalvivik.Gateway.Entitlement;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Backup;
using Jalvivik.ObjectModule.Common;
using Jalvivik.ObjectModule.DynamicFeatures;
using Jalvivik.ObjectModule.Features;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.NotificationCenter;
using Jalvivik.ObjectModule.Packets.Policies;
using static Jalvivik.ObjectModule.Protocol;
using RemediationCommand = Jalvivik.ObjectModule.Net.RemediationCommand;
using Jalvivik.ObjectModule.Reports;
using Jalvivik.ObjectModule.UIPolicy;
using Jalvivik.ObjectModule.WSA;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using ProductType = Jalvivik.ObjectModule.Net.ProductType;

namespace Jalvivik.ControlCenter.Net
{
    /// <summary>
    /// This is the feature service class.
    /// The ControlCenterService will call this class instance for feature api request.
    /// It is similar to a database access object, encapsulating, wrapping, the internal feature operations for outer calls.
    /// </summary>
    public partial class FeaturesService : ObjectModule.Net.IFeaturesService, IBaseProduct
    {
        /// <summary>
        /// Builds the visibility policy for one product and hands back, through mcSettings, the
        /// console settings it was based on. Entries are added in order: general defaults, then the
        /// dashboard checkbox, then suite-only or standalone-only elements, then the console tab
        /// and the devices page. If an exception escapes to the outer catch, the caller gets a
        /// partly filled policy. mcSettings is still null in that case if the failure came before
        /// the settings were read, and the policy itself is null only if its construction failed.
        /// </summary>
        private UIElementPolicy _getUIElementPolicy(Product product, out MCSettingsPacket mcSettings)
        {
            UIElementPolicy uiElementPolicy = null;
            mcSettings = null;

            try
            {
                // The policy is tagged with the product type so that the caller can tell which
                // product the entries belong to.
                uiElementPolicy = new UIElementPolicy() { _productType = product.ProductType };

                // This default hides the quarantine group view checkbox. The suite branch adds the
                // same element again as Visible when anti-virus is present, so what the UI finally
                // shows depends on how UIElementPolicy.Add treats a second entry for the same
                // element.
                uiElementPolicy.Add(RestrictionElementName.Settings.ConsoleSettingsSupportQuarantineGroupViewCheckBox, VisibilityType.NotVisible);

                // Activation is read once here and gates every greyed-out restriction below: the
                // console Save button, the anti-malware buttons and the devices page are only
                // greyed on an activated product.
                bool productIsActivated = EntitlementMgr.IsProductActivated(product.ProductType);

                // This stays null for any product type other than the three handled below, and in
                // that case the ElementAt call in the next try throws.
                List<string> productSettings = null;

                // Each product type reads the console settings policy subtype from its own feature
                // object. Only the first returned policy is used.
                if (product.ProductType == ProductType.SuiteProduct)
                {
                    productSettings = _productSuiteFeature.GetPolicies(new List<string> { Jalvivik.ObjectModule.Protocol.ControlCenter.SubTypMCSettings });
                }
                else if (product.ProductType == ProductType.TuneupStandAloneProduct)
                {
                    productSettings = _productTuneupSAFeature.GetPolicies(new List<string> { Jalvivik.ObjectModule.Protocol.ControlCenter.SubTypMCSettings });
                }
                else if (product.ProductType == ProductType.BackupStandAloneProduct)
                {
                    productSettings = _productBackupSAFeature.GetPolicies(new List<string> { Jalvivik.ObjectModule.Protocol.ControlCenter.SubTypMCSettings });
                }

                // A null list, an empty list (ElementAt(0) throws ArgumentOutOfRangeException) or
                // a packet that fails to parse all fall back to a default packet. From there on,
                // mcSettings is never null.
                try
                {
                    mcSettings = new MCSettingsPacket(productSettings.ElementAt(0));
                }
                catch
                {
                    mcSettings = new MCSettingsPacket();  //Use default values(checkbox is not checked).
                }

                // The dashboard checkbox always gets an explicit entry, Visible or NotVisible, so
                // that the UI never has to rely on its own default for it.
                if (mcSettings.SupportUserDashboards)
                {
                    uiElementPolicy.Add(RestrictionElementName.Settings.ConsoleSettingsSupportUserDashboardCheckBox, VisibilityType.Visible);
                }
                else
                {
                    uiElementPolicy.Add(RestrictionElementName.Settings.ConsoleSettingsSupportUserDashboardCheckBox, VisibilityType.NotVisible);
                }

                // The privacy tab, VPN reports, web protection, backup pages and firewall panel
                // rules apply only to the suite product.
                if (product.ProductType == ProductType.SuiteProduct)
                {
                    // In WSA mode, the privacy tab is hidden unless the cam/mic detector switch is
                    // on. Otherwise its visibility follows _privayFeatureSupported.
                    if (LocalConfig.wsaMode && !ObjectModule.TODO.TODO.EnableCamMicDetector)
                    {
                        uiElementPolicy.Add(RestrictionElementName.AntiMalware.SecuritySettingsPagePrivacySettingsTab, VisibilityType.NotVisible);
                    }
                    else
                    {
                        uiElementPolicy.Add(RestrictionElementName.AntiMalware.SecuritySettingsPagePrivacySettingsTab, _privayFeatureSupported ? VisibilityType.Visible : VisibilityType.NotVisible);
                    }

                    bool hasFeature = false;
                    // With dynamic features, VPN presence comes from the product's entitlement
                    // through FeaturesMgr. Otherwise it comes from whether the local VPN feature
                    // object reports itself as installed.
                    if (LocalConfig.Instance.DynamicFeatures)
                    {
                        hasFeature = FeaturesMgr.HasSuiteFeature(product, FeatureType.VPNFeature);
                    }
                    else
                    {
                        hasFeature = GetFeature(FeatureToType(FeatureType.VPNFeature)).IsInstalled();
                    }
                    if (hasFeature)
                    {
                        uiElementPolicy.Add(RestrictionElementName.VPN.VpnWifiProtectionReports, VisibilityType.Visible);
                    }
                    else
                    {
                        uiElementPolicy.Add(RestrictionElementName.VPN.VpnWifiProtectionReports, VisibilityType.NotVisible);
                    }

                    // Any exception in this block is swallowed, so the firewall panel entry after
                    // it and the console and devices entries further down are still added.
                    try
                    {
                        // Anti-virus presence is what decides "full web filtering" here. With it,
                        // the web protection tab and the quarantine checkbox are shown, and the
                        // ads blocker panel is hidden.
                        bool isFullWebFilteringSupported = false;
                        if (LocalConfig.Instance.DynamicFeatures)
                        {
                            isFullWebFilteringSupported = FeaturesMgr.HasSuiteFeature(product, FeatureType.AntiVirusFeature);
                        }
                        else
                        {
                            isFullWebFilteringSupported = GetFeature(FeatureToType(FeatureType.AntiVirusFeature)).IsInstalled();
                        }
                        if (isFullWebFilteringSupported)
                        {
                            uiElementPolicy.Add(RestrictionElementName.AntiMalware.SecuritySettingsPageWebProtectionTab, VisibilityType.Visible);
                            uiElementPolicy.Add(RestrictionElementName.AntiMalware.WebProtectionAdsBlockerSettingsPanel, VisibilityType.NotVisible);
                            uiElementPolicy.Add(RestrictionElementName.Settings.ConsoleSettingsSupportQuarantineGroupViewCheckBox, VisibilityType.Visible);

                            // WSA mode also hides the scan pause buttons, the application
                            // exclusions tab and both restrict-access checkboxes.
                            if (LocalConfig.wsaMode)
                            {
                                uiElementPolicy.Add(RestrictionElementName.AntiMalware.ScanPauseButton, VisibilityType.NotVisible);
                                uiElementPolicy.Add(RestrictionElementName.AntiMalware.ScanViewerScanPauseButton, VisibilityType.NotVisible);
                                uiElementPolicy.Add(RestrictionElementName.AntiMalware.SecuritySettingsPageApplicationExclusionsTab, VisibilityType.NotVisible);
                                uiElementPolicy.Add(RestrictionElementName.Settings.ConsoleSettingsRestrictAccessToAMCheckBox, VisibilityType.NotVisible);
                                uiElementPolicy.Add(RestrictionElementName.Settings.ConsoleSettingsRestrictAccessToDevicesCheckBox, VisibilityType.NotVisible);
                            }

                            // All four conditions must hold: the product is not SMB, it is
                            // activated, RestrictAMConfig is set in the console settings, and
                            // automated tests are not running. For example, an activated consumer
                            // suite with RestrictAMConfig on gets all 13 listed anti-malware
                            // buttons marked BlackGrayed.
                            if (!product.IsSmb && productIsActivated && mcSettings.RestrictAMConfig && !AutoTestsMgr.Enabled)
                            {
                                foreach (var item in
                                    new List<string>
                                    {
                                        RestrictionElementName.AntiMalware.ThreatSettingsSaveButton,
                                        RestrictionElementName.AntiMalware.SnoozeSnoozeButton,
                                        RestrictionElementName.AntiMalware.HomePageSecureNowButton,
                                        RestrictionElementName.AntiMalware.ThreatSettingsUnsnoozeButton,
                                        RestrictionElementName.AntiMalware.ThreatExclusionSaveThreatExclusionRecordsButton,
                                        RestrictionElementName.AntiMalware.ApplicationExclusionsApplyButton,
                                        RestrictionElementName.AntiMalware.PrivacySettingsApplyButton,
                                        RestrictionElementName.AntiMalware.PrivacyExclusionsApplyButton,
                                        RestrictionElementName.AntiMalware.WebProtectionApplyButton,
                                        RestrictionElementName.AntiMalware.ScheduleScanApplyButton,
                                        RestrictionElementName.AntiMalware.SecurityScheduleReportsApplyButton,
                                        RestrictionElementName.AntiMalware.QuarantinRestoreButton,
                                        RestrictionElementName.AntiMalware.QuarantineDeleteButton
                                    })
                                {
                                    uiElementPolicy.Add(item, VisibilityType.BlackGrayed);
                                }
                            }
                        }
                        else
                        {
                            uiElementPolicy.Add(RestrictionElementName.AntiMalware.SecuritySettingsPageWebProtectionTab, VisibilityType.NotVisible);
                        }

                        // With an unknown backup SDK, the backup settings, reports and schedule
                        // pages are hidden on a suite that has the backup feature. This check
                        // always goes through FeaturesMgr, whatever DynamicFeatures says.
                        if (_backupSDKType == BackupSDKType.UnknownSDK)
                        {
                            if (FeaturesMgr.HasSuiteFeature(product, FeatureType.BackupFeature) == true)
                            {
                                uiElementPolicy.Add(RestrictionElementName.Backup.BackupPageSettings, VisibilityType.NotVisible);
                                uiElementPolicy.Add(RestrictionElementName.Backup.BackupPageReports, VisibilityType.NotVisible);
                                uiElementPolicy.Add(RestrictionElementName.Backup.BackupPageSchedule, VisibilityType.NotVisible);
                            }
                        }
                    }
                    catch (Exception)
                    {

                    }

                    // The firewall panel shows on every brand except NordeVik; on NordeVik it
                    // shows only with full web filtering.
                    if (SuiteTypeMgr.Instance.HasFullWebFilteringFeature || !Brands.IsBrand(Brands.NordeVik))
                    {
                        uiElementPolicy.Add(RestrictionElementName.AntiMalware.WebProtectionFireWallSettingsPanel, VisibilityType.Visible);
                    }
                    else
                    {
                        uiElementPolicy.Add(RestrictionElementName.AntiMalware.WebProtectionFireWallSettingsPanel, VisibilityType.NotVisible);
                    }
                }
                else if (product.ProductType == ProductType.BackupStandAloneProduct || product.ProductType == ProductType.TuneupStandAloneProduct)
                {
                    // Standalone backup and tuneup products never show the anti-malware
                    // restriction checkbox. In WSA mode, the devices restriction checkbox is
                    // hidden as well.
                    uiElementPolicy.Add(RestrictionElementName.Settings.ConsoleSettingsRestrictAccessToAMCheckBox, VisibilityType.NotVisible);

                    if (LocalConfig.wsaMode)
                    {
                        uiElementPolicy.Add(RestrictionElementName.Settings.ConsoleSettingsRestrictAccessToDevicesCheckBox, VisibilityType.NotVisible);
                    }

                    // Only the backup standalone product hides the three backup pages when the SDK
                    // type is unknown. Tuneup standalone has no backup pages to hide.
                    if (_backupSDKType == BackupSDKType.UnknownSDK)
                    {
                        if (product.ProductType == ProductType.BackupStandAloneProduct)
                        {
                            uiElementPolicy.Add(RestrictionElementName.Backup.BackupPageSettings, VisibilityType.NotVisible);
                            uiElementPolicy.Add(RestrictionElementName.Backup.BackupPageReports, VisibilityType.NotVisible);
                            uiElementPolicy.Add(RestrictionElementName.Backup.BackupPageSchedule, VisibilityType.NotVisible);
                        }
                    }
                }

                // The console tab is hidden for SMB and non-NordeVik products; otherwise the Save
                // button is greyed only once the product is activated.
                if (product.IsSmb || !Brands.IsBrand(Brands.NordeVik))
                {
                    uiElementPolicy.Add(RestrictionElementName.Settings.SettingsPageConsoleTab, VisibilityType.NotVisible);
                }
                else if (productIsActivated)
                {
                    uiElementPolicy.Add(RestrictionElementName.Settings.ConsoleSettingsSaveButton, VisibilityType.BlackGrayed);
                }

                // Both conditions are needed: on a product that is not activated, or with
                // RestrictDevicesAccess off, the devices page and its Apply and Delete buttons
                // keep their normal state.
                if (productIsActivated && mcSettings.RestrictDevicesAccess)
                {
                    uiElementPolicy.Add(RestrictionElementName.Devices.MainWindowDevicesPage, VisibilityType.BlackGrayed);
                    uiElementPolicy.Add(RestrictionElementName.Devices.DevicesPageApplyButton, VisibilityType.BlackGrayed);
                    uiElementPolicy.Add(RestrictionElementName.Devices.DevicesPageDeleteButton, VisibilityType.BlackGrayed);
                }
            }
            catch (Exception e)
            {
                // Only the message is logged. The caller still gets the policy and mcSettings as
                // they stood when the exception was thrown.
                Logger.Instance.Error("_getUIElementPolicy Error - " + e.Message, false);
            }

            return uiElementPolicy;
        }

        /// <summary>
        /// Returns the features the product is entitled to. With dynamic features on, a non-empty
        /// list from EntitlementMgr is returned as is. Otherwise the product's suite tag selects a
        /// fixed set from the table below. On an exception, the error is logged and the list built
        /// so far is returned.
        /// </summary>
        private List<FeatureType> _getEntitledFeatures(ProductType productType)
        {
            List<FeatureType> entitledFeatures = new List<FeatureType>();
            try
            {
                if (LocalConfig.Instance.DynamicFeatures)
                {
                    // A non-empty result ends the method here. An empty result falls through, and
                    // the table below appends to it.
                    entitledFeatures = EntitlementMgr.GetFeatureTypes(productType, true, true);
                    if ((entitledFeatures?.Count) > 0)
                        return entitledFeatures;
                }

                // Worked example: a product mapping to ISP yields AntiVirus, FireWall and Backup.
                // Invalid is treated like ISS, Premium and Ultimate both yield the full set of
                // eight features, and any other tag leaves the list unchanged.
                switch (OMCommon.ProductTypeToSuiteTag(productType))
                {
                    case SuiteTypeTag.AntiVirus:
                        // Anti Malware
                        entitledFeatures.Add(FeatureType.AntiVirusFeature);
                        break;
                    case SuiteTypeTag.ISS:
                    case SuiteTypeTag.Invalid:
                        // Anti Malware
                        entitledFeatures.Add(FeatureType.AntiVirusFeature);
                        // Fire Wall
                        entitledFeatures.Add(FeatureType.FireWallFeature);
                        break;
                    case SuiteTypeTag.ISP:
                        // Anti Malware
                        entitledFeatures.Add(FeatureType.AntiVirusFeature);
                        // Fire Wall
                        entitledFeatures.Add(FeatureType.FireWallFeature);
                        // Backup
                        entitledFeatures.Add(FeatureType.BackupFeature);
                        break;
                    case SuiteTypeTag.Premium:
                    case SuiteTypeTag.Ultimate:
                        // Anti Malware
                        entitledFeatures.Add(FeatureType.AntiVirusFeature);
                        // Fire Wall
                        entitledFeatures.Add(FeatureType.FireWallFeature);
                        // Tune Up
                        entitledFeatures.Add(FeatureType.TuneupFeature);
                        // Vulnerability
                        entitledFeatures.Add(FeatureType.VulnerabilityFeature);
                        // Backup                        
                        entitledFeatures.Add(FeatureType.BackupFeature);
                        // VPN
                        entitledFeatures.Add(FeatureType.VPNFeature);
                        // Password Manager
                        entitledFeatures.Add(FeatureType.PasswordManagerFeature);
                        // Identity Manager
                        entitledFeatures.Add(FeatureType.IdentityManagerFeature);
                        break;
                    case SuiteTypeTag.BackupSA:
                        // Backup SA
                        entitledFeatures.Add(FeatureType.BackupFeature);
                        break;
                    case SuiteTypeTag.TuneupSA:
                        // Tune Up SA
                        entitledFeatures.Add(FeatureType.TuneupFeature);
                        // Vulnerability
                        entitledFeatures.Add(FeatureType.VulnerabilityFeature);
                        break;
                    default:
                        break;
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error(string.Format("FeatureService _getEntitledFeatures - Product:{0}, Error:{1}", productType, e.Message), true);
            }

            return entitledFeatures;
        }

        /// <summary>
        /// Collects the features that are currently not secured and sets a summary Title from
        /// resources. The dynamic path asks each applicable feature object. The static path checks
        /// a fixed set of feature fields chosen by product type and suite tag. Unsupported tags or
        /// product types throw, and the catch logs the error and returns whatever had been
        /// gathered.
        /// </summary>
        private UnSecuredFeatures _getUnsecuredFeatures(ProductType productType)
        {
            UnSecuredFeatures unSecuredFeatures = new UnSecuredFeatures();
            try
            {
                if (LocalConfig.Instance.DynamicFeatures)
                {
                    // Here the product comes from EntitlementMgr so that its entitled features and
                    // its anti-malware status can decide whether the firewalls count.
                    var product = EntitlementMgr.GetProduct(productType, true, false);
                    //Get Features supported by product and not secured (contribute to product "secure")
                    List<IBaseFeature> features = _getApplicableBaseFeatures(productType, true, false, false, new List<FeatureType> { FeatureType.FireWallFeature });
                    //For non-"envelope" products (such as Antimalware), fetch only supported features other than FWs
                    if (!product.EntitledFeatures.Contains(FeatureType.AntiVirusFeature) || FeaturesMgr.IsAMProduct(product))
                    {
                        // Remove returns false when a firewall object is not in the list, so these
                        // calls are harmless when the firewalls were never added.
                        features.Remove(_privateFireWall);
                        features.Remove(_publicFireWall);
                        features.Remove(_domainFireWall);
                    }

                    // Disabled features are skipped before IsSecured is called. Each unsecured one
                    // is recorded by the _featureType of its concrete BaseFeature.
                    foreach (IBaseFeature feat in features)
                    {
                        if (!feat.IsDisabled())
                        {
                            FeatureStatus status = feat.IsSecured();
                            if (feat != null && !status.IsSecured)
                            {
                                unSecuredFeatures.Features.Add(((BaseFeature)feat)._featureType);
                            }
                        }
                    }

                    // Suite and backup standalone products get the protected or not-protected
                    // title, and tuneup standalone gets the optimized or not-optimized title. For
                    // example, one unsecured feature on the suite gives JID_YouAre_NotProtected.
                    // Any other product type leaves Title unset.
                    if (productType == ProductType.SuiteProduct || productType == ProductType.BackupStandAloneProduct)
                    {
                        if (unSecuredFeatures.Features.Count > 0)
                        {
                            unSecuredFeatures.Title = ResourceMgr.Instance.GetValue("JID_YouAre_NotProtected");
                        }
                        else
                        {
                            unSecuredFeatures.Title = ResourceMgr.Instance.GetValue("JID_YouAre_Protected");
                        }
                    }
                    else if (productType == ProductType.TuneupStandAloneProduct)
                    {
                        if (unSecuredFeatures.Features.Count > 0)
                        {
                            unSecuredFeatures.Title = ResourceMgr.Instance.GetValue("JID_YouAre_NotOptimized");
                        }
                        else
                        {
                            unSecuredFeatures.Title = ResourceMgr.Instance.GetValue("JID_YouAre_Optimized");
                        }
                    }

                    // The dynamic path ends here, so the fixed-field checks below run only when
                    // DynamicFeatures is off.
                    return unSecuredFeatures;
                }

                // This is the static path. The suite product is split further by its suite tag,
                // while the standalone products check their own SA feature fields.
                if (productType == ProductType.SuiteProduct)
                {
                    switch (OMCommon.ProductTypeToSuiteTag(productType))
                    {
                        case SuiteTypeTag.AntiVirus:
                            // Because of the null-conditional operator, a missing feature field
                            // gives null, and null == false is false. A feature that was never
                            // created therefore counts as secured, and in that case the title is
                            // Protected.
                            if (_avFeature?.IsSecured().IsSecured == false)
                            {
                                unSecuredFeatures.Features.Add(FeatureType.AntiVirusFeature);
                                unSecuredFeatures.Title = ResourceMgr.Instance.GetValue("JID_YouAre_NotProtected");
                            }
                            else
                            {
                                unSecuredFeatures.Title = ResourceMgr.Instance.GetValue("JID_YouAre_Protected");
                            }
                            break;
                        case SuiteTypeTag.ISS:
                        case SuiteTypeTag.ISP:
                        case SuiteTypeTag.Premium:
                        case SuiteTypeTag.Ultimate:
                        case SuiteTypeTag.Invalid:
                        // The guard also sends any tag value lying strictly between ISS and
                        // Premium into this shared case.
                        case SuiteTypeTag tag when tag > SuiteTypeTag.ISS && tag < SuiteTypeTag.Premium:
                            if (_avFeature?.IsSecured().IsSecured == false)
                            {
                                unSecuredFeatures.Features.Add(FeatureType.AntiVirusFeature);
                            }
                            if (_privateFireWall?.IsSecured().IsSecured == false)
                            {
                                unSecuredFeatures.Features.Add(FeatureType.PrivateWindowsFirewallFeature);
                            }
                            if (_publicFireWall?.IsSecured().IsSecured == false)
                            {
                                unSecuredFeatures.Features.Add(FeatureType.PublicWindowsFirewallFeature);
                            }
                            if (_domainFireWall?.IsSecured().IsSecured == false)
                            {
                                unSecuredFeatures.Features.Add(FeatureType.DomainWindowsFirewallFeature);
                            }
                            if (_tuneupFeature?.IsSecured().IsSecured == false)
                            {
                                unSecuredFeatures.Features.Add(FeatureType.TuneupFeature);
                            }
                            if (_vulnerabilityFeature?.IsSecured().IsSecured == false)
                            {
                                unSecuredFeatures.Features.Add(FeatureType.VulnerabilityFeature);
                            }
                            if (_backupFeature?.IsSecured().IsSecured == false)
                            {
                                unSecuredFeatures.Features.Add(FeatureType.BackupFeature);
                            }
                            if (_restoreFeature?.IsSecured().IsSecured == false)
                            {
                                unSecuredFeatures.Features.Add(FeatureType.RestoreFeature);
                            }

                            // VPN, password manager and identity manager are checked only for
                            // Ultimate and Premium, which matches the entitlement table that gives
                            // those features to these two tags only.
                            if (OMCommon.ProductTypeToSuiteTag(productType) == SuiteTypeTag.Ultimate ||
                                OMCommon.ProductTypeToSuiteTag(productType) == SuiteTypeTag.Premium)
                            {
                                if (_vpnFeature?.IsSecured().IsSecured == false)
                                {
                                    unSecuredFeatures.Features.Add(FeatureType.VPNFeature);
                                }
                                if (_passwordManagerFeature?.IsSecured().IsSecured == false)
                                {
                                    unSecuredFeatures.Features.Add(FeatureType.PasswordManagerFeature);
                                }
                                if (_identityManagerFeature?.IsSecured().IsSecured == false)
                                {
                                    unSecuredFeatures.Features.Add(FeatureType.IdentityManagerFeature);
                                }
                            }

                            if (unSecuredFeatures.Features.Count > 0)
                            {
                                unSecuredFeatures.Title = ResourceMgr.Instance.GetValue("JID_YouAre_NotProtected");
                            }
                            else
                            {
                                unSecuredFeatures.Title = ResourceMgr.Instance.GetValue("JID_YouAre_Protected");
                            }
                            break;
                        default:
                            // For example, a BackupSA or TuneupSA tag reached through the suite
                            // product lands here. The catch logs it, and the caller gets an object
                            // with no features and no title.
                            throw new Exception(string.Format("Unsupported SuiteTag: {0}", OMCommon.ProductTypeToSuiteTag(productType)));
                    }
                }
                else if (productType == ProductType.TuneupStandAloneProduct)
                {
                    // Standalone tuneup reports the SA-specific feature types, not the suite's
                    // tuneup and vulnerability types.
                    if (_tuneupSAFeature?.IsSecured().IsSecured == false)
                    {
                        unSecuredFeatures.Features.Add(FeatureType.TuneupSAFeature);
                    }
                    if (_vulnerabilitySAFeature?.IsSecured().IsSecured == false)
                    {
                        unSecuredFeatures.Features.Add(FeatureType.VulnerabilitySAFeature);
                    }

                    if (unSecuredFeatures.Features.Count > 0)
                    {
                        unSecuredFeatures.Title = ResourceMgr.Instance.GetValue("JID_YouAre_NotOptimized");
                    }
                    else
                    {
                        unSecuredFeatures.Title = ResourceMgr.Instance.GetValue("JID_YouAre_Optimized");
                    }
                }
                else if (productType == ProductType.BackupStandAloneProduct)
                {
                    if (_backupSAFeature?.IsSecured().IsSecured == false)
                    {
                        unSecuredFeatures.Features.Add(FeatureType.BackupSAFeature);
                    }
                    if (_restoreSAFeature?.IsSecured().IsSecured == false)
                    {
                        unSecuredFeatures.Features.Add(FeatureType.RestoreSAFeature);
                    }

                    if (unSecuredFeatures.Features.Count > 0)
                    {
                        unSecuredFeatures.Title = ResourceMgr.Instance.GetValue("JID_YouAre_NotProtected");
                    }
                    else
                    {
                        unSecuredFeatures.Title = ResourceMgr.Instance.GetValue("JID_YouAre_Protected");
                    }
                }
                else
                {
                    // Any other product type ends up in the catch below, which returns an empty
                    // UnSecuredFeatures with no title.
                    throw new Exception(string.Format("Unsupported ProductType: {0}", productType));
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error(string.Format("FeatureService _getUnsecuredFeatures - Product:{0}, Error:{1}", productType, e.Message), true);
            }

            return unSecuredFeatures;
        }

        /// <summary>
        /// Turns every unsecured, enabled feature into notification lines, one per remediation
        /// entry in its status. Renew gives an expiry notification, GoToDescription gives an error
        /// notification carrying the serialized hosting services, and every other command gives a
        /// plain error notification. Renew lines are then deduplicated by ID, and null lines are
        /// removed before the list is returned.
        /// </summary>
        private List<ReportLineNotificationCenter> _getFeaturesErrors(ProductType productType)
        {
            List<ReportLineNotificationCenter> retVal = new List<ReportLineNotificationCenter>();

            try
            {
                List<IBaseFeature> features = _getApplicableBaseFeatures(productType, true, false, false, new List<FeatureType> { FeatureType.FireWallFeature });

                // A null list is turned into an exception, which the catch below logs, so the
                // caller gets an empty list.
                if (features == null)
                {
                    throw new ArgumentNullException("features cannot be null");
                }

                // Disabled features are dropped first, so IsSecured is never called on them and
                // they produce no notifications.
                features.RemoveAll(delegate (IBaseFeature x)
                {
                    return x.IsDisabled();
                });

                FeatureStatus temp = null;
                List<FeatureStatus> featuresStatus = new List<FeatureStatus>();

                foreach (IBaseFeature baseFeature in features)
                {
                    temp = baseFeature.IsSecured();

                    if (!temp.IsSecured)
                    {
                        featuresStatus.Add(temp);
                    }
                }

                // When every remaining feature is secured, the empty list is returned straight
                // away.
                if (featuresStatus.Count == 0)
                {
                    return retVal;
                }

                foreach (FeatureStatus feature in featuresStatus)
                {
                    // A single feature can produce several lines, one for each remediation command
                    // in its RemediationList.
                    foreach (var item in feature.RemediationList)
                    {
                        switch (item.Key)
                        {
                            case RemediationCommand.Renew:
                                // Example: DaysToExpiration of 0 or -3 gives the expired
                                // notification, and 5 gives the near-expiration notification
                                // carrying the day count.
                                if (feature.DaysToExpiration <= 0)
                                {
                                    retVal.Add(NotificationBuilder.Subscription.GetExpiredNotification(productType, feature.FeatureType, feature.DaysToExpiration));
                                }
                                else
                                {
                                    retVal.Add(NotificationBuilder.Subscription.GetNearExpirationNotification(productType, feature.FeatureType, feature.DaysToExpiration));
                                }
                                break;

                            case RemediationCommand.GoToDescription:
                                // Only anti-virus, the malware plugin and the three firewalls get
                                // their hosting services serialized. For any other feature, or
                                // when serialization throws (for example because a field is null),
                                // the payload stays empty and no line is added for this command.
                                string xml = "";
                                //Expose hosting services only for features that prevent getting into one of the error states (Not Installed, Not Running, Invalid Hash)
                                //in order to notify appropriately, when UI is verified
                                try
                                {
                                    if (feature.FeatureType == FeatureType.AntiVirusFeature)
                                    {
                                        xml = NewtonsoftHelper.SerializesObject(_avFeature._hostingServices);
                                    }
                                    else if (feature.FeatureType == FeatureType.MalwarePluginFeature)
                                    {
                                        xml = NewtonsoftHelper.SerializesObject(_malwarePlgFeature._hostingServices);
                                    }
                                    else if (feature.FeatureType == FeatureType.PrivateWindowsFirewallFeature)
                                    {
                                        xml = NewtonsoftHelper.SerializesObject(_privateFireWall._hostingServices);
                                    }
                                    else if (feature.FeatureType == FeatureType.PublicWindowsFirewallFeature)
                                    {
                                        xml = NewtonsoftHelper.SerializesObject(_publicFireWall._hostingServices);
                                    }
                                    else if (feature.FeatureType == FeatureType.DomainWindowsFirewallFeature)
                                    {
                                        xml = NewtonsoftHelper.SerializesObject(_domainFireWall._hostingServices);
                                    }
                                }
                                catch
                                {

                                }

                                if (!String.IsNullOrEmpty(xml))
                                {
                                    retVal.Add(NotificationBuilder.FeatureError.GetErrorNotification(productType, feature.FeatureType, item.Key, -1, xml));
                                }
                                break;
                            default:
                                // Every command other than Renew and GoToDescription, Install
                                // included, produces a generic error notification with -1 and an
                                // empty payload.
                                if ((item.Key == RemediationCommand.Install)
                                        && ((feature.FeatureType == FeatureType.AntiVirusFeature)
                                            || (feature.FeatureType == FeatureType.MalwarePluginFeature)))
                                {
                                    retVal.Add(NotificationBuilder.FeatureError.GetErrorNotification(productType, feature.FeatureType, item.Key, -1, ""));
                                }
                                else
                                {
                                    retVal.Add(NotificationBuilder.FeatureError.GetErrorNotification(productType, feature.FeatureType, item.Key, -1, ""));
                                }
                                break;
                        }
                    }
                }

                // Remove duplicated notification as AV and MalPlug are having the same
                List<ReportLineNotificationCenter> renewCount = retVal.Where(x => x.RemediationCommand == RemediationCommand.Renew).ToList();

                // Worked example: Renew lines with IDs A, B, A. Every line whose ID is B is
                // removed, whatever its command, while both lines with ID A stay, because A is the
                // ID of the first Renew line.
                if (renewCount != null && renewCount.Count > 1)
                {
                    retVal.RemoveAll(x => renewCount.Where(y => y.ID == x.ID && x.ID != renewCount.ElementAt(0).ID).Any());
                }
            }
            catch (Exception e)
            {
                // The catch keeps whatever lines were built before the failure. If a null line
                // made the Renew filter throw, the list is left undeduplicated, and the null sweep
                // below still runs.
                Logger.Instance.Error("FeatureService _getFeaturesErrors Error - " + e.Message, true);
            }

            // Don't include null items in the retVal list
            if (retVal != null)
            {
                // This sweep sits after the catch, so it also cleans lists that were only partly
                // built when an exception was thrown.
                retVal.RemoveAll(x => x == null);
            }

            return retVal;
        }
    }
}
