/*
 * Builds the support page and account page objects that the packets carry, forming every link by
 * appending a fixed path to the brand site address. Each builder starts from a page whose fields
 * already hold empty defaults and fills them in order inside a try block. On any exception it logs
 * the message and returns the page as far as it got, so callers always get a non-null object.
 */
using Jalvivik.Common;
using Jalvivik.ObjectModule.Common;
using Jalvivik.ObjectModule.Net;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Jalvivik.ObjectModule.SupportPageCDLP
{
    /// <summary>
    /// Builds the support and account pages and the links they show. The links rest on the brand
    /// site address, SupportPageCDLP.BrandSiteUrl.
    /// </summary>
    public static class ProductSupportHelper
    {
        /// <summary>
        /// Read through on every use, so a later change to the public SupportPageCDLP.BrandSiteUrl
        /// field shows in every link built afterwards.
        /// </summary>
        private static string BrandSiteUrl { get { return SupportPageCDLP.BrandSiteUrl; } }

        /// <summary>
        /// The account page always uses this address for its manage-subscription link.
        /// </summary>
        public static string FallbackManageSubscriptionOnlineUrl { get { return BrandSiteUrl + "/account"; } }

        /// <summary>
        /// Each read builds a new object and looks up the localized text again, so a caller may
        /// change the returned link without affecting others.
        /// </summary>
        public static FeatureSupportProperties EULA
        {
            get { return new FeatureSupportProperties(ResourceMgr.Instance.GetStringValue("JID_EULA"), BrandSiteUrl + "/eula"); }
        }

        public static FeatureSupportProperties UIRenewSubscription
        {
            get { return new FeatureSupportProperties(ResourceMgr.Instance.GetStringValue("JID_Renew"), BrandSiteUrl + "/renew"); }
        }

        /// <summary>
        /// One help link per feature the product is entitled to, in the product's order.
        /// </summary>
        public static List<FeatureSupportProperties> GetFeaturesSupportProperties(Product product)
        {
            List<FeatureSupportProperties> list = new List<FeatureSupportProperties>();
            try
            {
                // A null product or a null feature list gives an empty list, never null.
                if (product?.EntitledFeatures == null)
                {
                    return list;
                }
                foreach (FeatureType feature in product.EntitledFeatures)
                {
                    list.Add(new FeatureSupportProperties()
                    {
                        FeatureType = feature,
                        Name = feature.ToString(),
                        URL = BrandSiteUrl + "/support/" + feature.ToString().ToLower()
                    });
                }
            }
            catch (Exception ex)
            {
                // Features added before the failure stay in the returned list.
                Logger.Instance.Error("Error - " + ex.Message);
            }
            return list;
        }

        /// <summary>
        /// The support page for the product. Setup (forSetup) has no product yet and shows only the
        /// general links.
        /// </summary>
        public static SupportPageCDLP BuildTheSupportPage(ProductType productType, Product product, bool forSetup)
        {
            SupportPageCDLP page = new SupportPageCDLP();
            try
            {
                // The name comes from the product type, not from the product, so it is filled
                // during setup too.
                page.AboutProductName = OMCommon.GetBrandName(OMCommon.ProductTypeToSuiteTag(productType));
                // This is the version of the assembly holding this code, whatever the product
                // passed in.
                page.ProductVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                // The year is taken from the local clock each time the page is built.
                page.CopyRightText = "\u00a9 " + DateTime.Now.Year + " " + page.AboutProductName;
                page.GeneralHelp = new FeatureSupportProperties(ResourceMgr.Instance.GetStringValue("JID_GeneralHelp"), BrandSiteUrl + "/support");
                page.TermsAndConditions = new FeatureSupportProperties(ResourceMgr.Instance.GetStringValue("JID_TermsAndConditions"), BrandSiteUrl + "/terms");
                page.PrivatePolicy = new FeatureSupportProperties(ResourceMgr.Instance.GetStringValue("JID_PrivacyPolicy"), BrandSiteUrl + "/privacy");
                // When skipped, KeyCode stays empty and Features stays an empty list from the
                // defaults.
                if (!forSetup && product != null)
                {
                    page.KeyCode = product.Keycode;
                    page.Features = GetFeaturesSupportProperties(product);
                }
            }
            catch (Exception ex)
            {
                // Fields set before the failure keep their values and the rest keep their
                // defaults.
                Logger.Instance.Error("Error - " + ex.Message);
            }
            return page;
        }

        /// <summary>
        /// The account page: the product's name and key code and the licence lines the entitlement
        /// gives.
        /// </summary>
        public static AccountPageData BuildTheAccountPage(ProductType productType, Product product, List<ReportLine> licenseInfo)
        {
            AccountPageData page = new AccountPageData();
            try
            {
                // The product's own name wins; a null product or an empty name falls back to the
                // brand name for the product type.
                page.FullSubscriptionName = product != null && !string.IsNullOrEmpty(product.ProductName) ? product.ProductName : OMCommon.GetBrandName(OMCommon.ProductTypeToSuiteTag(productType));
                page.ProductVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                // Both a null product and a product with a null key code give an empty string.
                page.KeyCode = product?.Keycode ?? string.Empty;
                // Depends only on whether a product was given, not on whether it has a key code.
                page.SupportKeySwitch = product != null;
                // The caller's list is stored by reference, so later changes to it show in the
                // page; null gives an empty list.
                page.SubscriptionReport = licenseInfo ?? new List<ReportLine>();
                // AccountCapabilites is not filled by this method and stays the empty default
                // list.
                page.ManageSubscriptionOnline = new FeatureSupportProperties(ResourceMgr.Instance.GetStringValue("JID_ManageSubscriptionOnline"), FallbackManageSubscriptionOnlineUrl);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);
            }
            return page;
        }
    }
}
