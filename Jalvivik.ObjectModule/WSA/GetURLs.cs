/*
 * Fetches a JSON URL catalogue through WSABridgeAPIs.GetURLsBridge and reads single URLs out of
 * it. The catalogue holds account and legal maps of name to URL plus a list of named downloads.
 * The fetching helpers call the bridge themselves and return the caller's default on empty JSON,
 * failed parsing, a missing or empty entry, or any exception. The UI helpers take an already
 * parsed GetURLs instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jalvivik.Common;
using static Jalvivik.Common.Marshaling;

namespace Jalvivik.ObjectModule.WSA
{
    /// <summary>
    /// One named download entry; GetDownloadURL matches name exactly and uses the first match.
    /// </summary>
    public class downloads
    {
        public string name;
        public string url;
    }

    public class GetURLs
    {
        public Dictionary<string, string> account = new Dictionary<string, string>();

        public List<downloads> downloads = new List<downloads>();

        public Dictionary<string, string> legal = new Dictionary<string, string>();
    }

    public class GetURLsHelper
    {
        /// <summary>
        /// Key names for the lookups below; of these, only myAccountLoginUrlStr, renewUrl,
        /// addDeviceUrl and manageDevicesUrl are read in this file, each against account.
        /// </summary>
        public static string myAccountLoginUrlStr = "myAccountLoginUrl";
        public static string renewUrl = "renewUrl";
        public static string vpnDownloadUrl = "vpn";
        public static string eulaURL = "eulaUrl";
        public static string addDeviceUrl = "addDeviceUrl";
        /// <summary>
        /// Lookups with this value must match the account key exactly.
        /// </summary>
        public static string manageDevicesUrl = "manageDevicesUrl";
        /// <summary>
        /// Works on an already parsed GetURLs; a missing or empty value is logged and Default
        /// returned. A null urls or account throws into the empty catch and also yields Default.
        /// </summary>
        public static string UIGetAccountURL(GetURLs urls, string Default)
        {
            try
            {
                // TryGetValue leaves retVal null when the key is missing, so one IsNullOrEmpty
                // check covers both a missing and an empty value.
                urls.account.TryGetValue(myAccountLoginUrlStr, out string retVal);
                if (string.IsNullOrEmpty(retVal))
                    Logger.Instance.Error("UIGetAccountURL Error, key:" + myAccountLoginUrlStr + " not found, fall back to default:" + Default, true);
                return !string.IsNullOrEmpty(retVal) ? retVal : Default;
            }
            catch
            {
            }

            return Default;
        }
        public static string UIGetRenewURL(GetURLs urls, string Default)
        {
            try
            {
                urls.account.TryGetValue(renewUrl, out string retVal);
                if (string.IsNullOrEmpty(retVal))
                    Logger.Instance.Error("UIGetRenewURL Error, key:" + renewUrl + " not found, fall back to default:" + Default, true);
                return !string.IsNullOrEmpty(retVal) ? retVal : Default;
            }
            catch
            {
            }

            return Default;
        }

        /// <summary>
        /// Each call makes a fresh bridge request, waiting up to 240000 ms, with no caching here.
        /// If account maps key to an empty string, the result is Default after an error log.
        /// </summary>
        public static string GetAccountURL(string key, string Default)
        {
            try
            {
                string jsonURLs;
                WSABridgeAPIs.GetURLsBridge(out jsonURLs, 240000 /* 4 minutes */);

                // Empty JSON skips straight to Default without any log entry.
                if (!string.IsNullOrEmpty(jsonURLs))
                {
                    GetURLs urls = NewtonsoftHelper.DeserializeObject<GetURLs>(jsonURLs, true);
                    if (null == urls)
                    {
                        Logger.Instance.Error("GetAccountURL Error, key:" + key + ", json:" + (!string.IsNullOrEmpty(jsonURLs) ? jsonURLs : ""));
                        return Default;
                    }

                    urls.account.TryGetValue(key, out string retVal);
                    if (string.IsNullOrEmpty(retVal))
                        Logger.Instance.Error("GetAccountURL Error, key:" + key + " not found, json:" + (!string.IsNullOrEmpty(jsonURLs) ? jsonURLs : "") + ", fall back to default:" + Default, true);
                    return !string.IsNullOrEmpty(retVal) ? retVal : Default;
                }
            }
            catch
            {
            }

            return Default;
        }

        /// <summary>
        /// Same flow as GetAccountURL but reads the legal map and waits at most 10000 ms.
        /// </summary>
        public static string GetLegalUrl(string key, string Default)
        {
            try
            {
                string jsonURLs;
                WSABridgeAPIs.GetURLsBridge(out jsonURLs, 10000);

                if (!string.IsNullOrEmpty(jsonURLs))
                {
                    GetURLs urls = NewtonsoftHelper.DeserializeObject<GetURLs>(jsonURLs, true);
                    if (null == urls)
                    {
                        Logger.Instance.Error("GetLegalUrl Error, key:" + key + ", json:" + (!string.IsNullOrEmpty(jsonURLs) ? jsonURLs : ""));
                        return Default;
                    }

                    urls.legal.TryGetValue(key, out string retVal);
                    if (string.IsNullOrEmpty(retVal))
                        Logger.Instance.Error("GetLegalUrl Error, key:" + key + " not found, json:" + (!string.IsNullOrEmpty(jsonURLs) ? jsonURLs : "") + ", fall back to default:" + Default, true);
                    return !string.IsNullOrEmpty(retVal) ? retVal : Default;
                }
            }
            catch
            {
            }

            return Default;
        }

        /// <summary>
        /// Both outputs start at the fallback URL, so after any failure they still hold it. Each
        /// URL found replaces its output independently, and the result is true only when both are
        /// found.
        /// </summary>
        public static bool UIGetSeatCountAddMManageDeviceURLs(out string addDeviceURL, out string manageDeviceUrl)
        {
            addDeviceURL = manageDeviceUrl = SupportPageCDLP.ProductSupportHelper.FallbackManageSubscriptionOnlineUrl;
            try
            {
                string jsonURLs;
                WSABridgeAPIs.GetURLsBridge(out jsonURLs, 10000);

                // Empty JSON or a failed parse throws into the catch, which logs and returns false
                // with both outputs still at the fallback.
                if (string.IsNullOrEmpty(jsonURLs))
                {
                    // This should never never 
                    throw new InvalidOperationException("Marshaling.WSABridgeAPIs.GetURLsBridge Error, jsonURLs is null or empty.");
                }

                GetURLs urls = NewtonsoftHelper.DeserializeObject<GetURLs>(jsonURLs, true);
                if (null == urls)
                {
                    // This should never never 
                    throw new InvalidOperationException("Failed to deserialize jsonURLs, json:" + (!string.IsNullOrEmpty(jsonURLs) ? jsonURLs : ""));
                }

                // Holds the last failure text, so when both URLs are missing it names the
                // add-device URL.
                string errorMessage = ""; // Fail safe, will use default url if json is mal-formatted
                urls.account.TryGetValue(manageDevicesUrl, out string tmp);
                if (!string.IsNullOrEmpty(tmp))
                    manageDeviceUrl = tmp;
                else
                {
                    errorMessage = "Failed to retrieve the 'manage device url', please alert the developer.";
                    // This should never never 
                    Logger.Instance.Error("UIGetSeatCountAddMManageDeviceURLs Error, manageDevicesUrl attribute not present in json, json:" + (!string.IsNullOrEmpty(jsonURLs) ? jsonURLs : ""));
                }

                tmp = "";
                urls.account.TryGetValue(addDeviceUrl, out tmp);
                if (!string.IsNullOrEmpty(tmp))
                    addDeviceURL = tmp;
                else
                {
                    errorMessage = "Failed to retrieve the 'add device url', please alert the developer.";
                    // This should never never 
                    Logger.Instance.Error("UIGetSeatCountAddMManageDeviceURLs Error, addDeviceUrl attribute not present in json, json:" + (!string.IsNullOrEmpty(jsonURLs) ? jsonURLs : ""));
                }


                // Only in dev builds, launches the messenger executable from this program's folder
                // as the logged-in user to show the error text; the return code is ignored and the
                // result is unchanged.
                if (GlobalVar.bDevBuild)
                {
                    if (!string.IsNullOrEmpty(errorMessage))
                    {
                        // ERROR show user message box, getting/parsing manage devices url
                        ReportSeverity severity = ReportSeverity.High;
                        int tempReturnCode;

                        ProcessHelper.ExecuteAsLoggedUserEx(
                                    System.IO.Path.Combine(new string[] { System.IO.Path.Combine(System.IO.Path.GetDirectoryName(CommonHelper.GetSelfName()), GlobalVar.MessengerName) }),
                                    $"{SetupArgs.showMessageDialog} {GlobalVar._slash}{errorMessage}{GlobalVar._slash} {SetupArgs.messageDialogSubTitle} {GlobalVar._slash}{"Pipe status:"}{GlobalVar._slash} {SetupArgs.noSingleInstacneCheck} {SetupArgs.noSlideAnimation} {SetupArgs.ReportSeverity} {severity}",
                                    0, out tempReturnCode, true, 0, -1);
                    }
                }
                return string.IsNullOrEmpty(errorMessage);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("UIGetSeatCountAddMManageDeviceURLs Error: " + ex.Message);
            }

            return false;
        }

        public static string GetDownloadURL(string key, string Default, Jalvivik.Common.LogTag logTag = Jalvivik.Common.LogTag.UI)
        {
            try
            {
                string jsonURLs;
                WSABridgeAPIs.GetURLsBridge(out jsonURLs, 240000 /* 4 minutes */);

                if (!string.IsNullOrEmpty(jsonURLs))
                {
                    GetURLs urls = NewtonsoftHelper.DeserializeObject<GetURLs>(jsonURLs, true);
                    if (null == urls)
                    {
                        Logger.Instance.Write(logTag, "GetDownloadURL Error, key:" + key + ", json:" + (!string.IsNullOrEmpty(jsonURLs) ? jsonURLs : ""), true);
                        return Default;
                    }

                    // Names are compared case-sensitively; a null entry in the list throws, which
                    // the catch turns into Default.
                    var result = urls.downloads.Where(x => x.name == key).FirstOrDefault();
                    // No entry with that name returns Default without logging; an entry with an
                    // empty url logs through the caller's tag and returns Default.
                    if (null != result)
                    {
                        if (string.IsNullOrEmpty(result.url))
                            Logger.Instance.Write(logTag, "GetDownloadURL Error, key:" + key + " not found, json:" + (!string.IsNullOrEmpty(jsonURLs) ? jsonURLs : "") + ", fall back to default:" + Default, true);
                        return !string.IsNullOrEmpty(result.url) ? result.url : Default;
                    }
                }
            }
            catch
            {
            }

            return Default;
        }
    }
}
