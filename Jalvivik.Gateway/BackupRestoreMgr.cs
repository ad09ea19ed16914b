/*
 * Calls the backup service under URLs.Backup followed by the account id to get a one-time
 * dashboard URL, the account status, an auth token, and a validation check. The nested classes
 * give the JSON shapes used for responses. Every method catches exceptions and returns an empty or
 * default value instead of throwing. Three methods use the static accountID captured once from
 * GlobalVar.ProductID, while ValidateAccount reads GlobalVar.ProductID at call time.
 */
using Jalvivik.ObjectModule;
using Jalvivik.Common;
using Jalvivik.Gateway.Entitlement;
using Jalvivik.ObjectModule.Entitlement;
using Jalvivik.ObjectModule.Web;
using System;
using System.Collections.Generic;
using Jalvivik.ObjectModule.Net;

namespace Jalvivik.Gateway
{
    public class BackupRestoreMgr
    {
        /// <summary>
        /// Describes a used-space listing: one entry per system with device type, system name and
        /// used bytes, plus a TotalResults count.
        /// </summary>
        public class UsedBySystemResponse
        {
            public bool IsSuccess;
            public List<UsedBySystemResult> Results;
            public int TotalResults;

            public class UsedBySystemResult
            {
                public string DeviceType;
                public string SystemName;
                public long UsedSpace;
            }
        }

        /// <summary>
        /// GetAccountStatus deserializes the backup GET response directly into this shape, so these
        /// field names decide which JSON values get filled.
        /// </summary>
        public class AccountStatus
        {
            public bool IsSuccess;
            public string Error;
            public AccountStatusResult Result;

            public class AccountStatusResult
            {
                public string Username;
                public string AccountEmail;
                public bool IsSuspended;
                public long UsedSpaceBytes;
                public long TotalSpaceBytes;
                public string Status;
            }
        }

        /// <summary>
        /// Set once when the type is initialized; a later change to GlobalVar.ProductID does not
        /// reach it.
        /// </summary>
        static string accountID = GlobalVar.ProductID;

        /// <summary>
        /// Returns Result.Url from the OneTimeToken call, or an empty string if the request fails
        /// or throws. A non-empty ErrorMsg is traced even when the call succeeds.
        /// </summary>
        public static string GetAccountDashboardUrl()
        {
            string url = string.Empty;
            try
            {
                Web web = Web.GetEx(URLs.GetSlashed(URLs.Backup) + accountID + "/OneTimeToken");

                if (web.IsSuccess)
                {
                    if (!string.IsNullOrEmpty(web.ErrorMsg))
                    {
                        Logger.Instance.Trace("Backup GetOneTimeToken Get Error message - " + web.ErrorMsg);
                    }

                    Newtonsoft.Json.Linq.JObject res = Newtonsoft.Json.Linq.JObject.Parse(web.Response);

                    return res["Result"]["Url"].ToString();
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Backup GetOneTimeToken Get Error - " + ex.Message, false);
            }
            return url;
        }

        /// <summary>
        /// Has three outcomes: the deserialized status on success, null when the request fails, and
        /// a fresh empty AccountStatus when an exception is thrown, including during
        /// deserialization. Callers must handle the null case.
        /// </summary>
        public static AccountStatus GetAccountStatus()
        {
            AccountStatus status = new AccountStatus();

            try
            {
                Web web = Web.GetEx(URLs.GetSlashed(URLs.Backup) + accountID);

                if (web.IsSuccess)
                {
                    status = NewtonsoftHelper.DeserializeObject<BackupRestoreMgr.AccountStatus>(web.Response);
                    if (!string.IsNullOrEmpty(web.ErrorMsg))
                    {
                        Logger.Instance.Trace("Backup GetAccountStatus Get Error message - " + web.ErrorMsg);
                    }
                }
                else
                {
                    Logger.Instance.Trace("Backup GetAccountStatus Get Error message - " + web.ErrorMsg);
                    return null;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Backup GetAccountStatus Get Error - " + ex.Message, false);
            }
            return status;
        }

        /// <summary>
        /// Returns Result.Token from the AuthToken call, or an empty string when the request fails
        /// or throws.
        /// </summary>
        public static string Login()
        {
            string sessionID = string.Empty;
            try
            {
                Web web = Web.GetEx(URLs.GetSlashed(URLs.Backup) + accountID + "/AuthToken");

                if (web.IsSuccess)
                {                    
                    if (!string.IsNullOrEmpty(web.ErrorMsg))
                    {
                        Logger.Instance.Trace("Backup Login Get Error message - " + web.ErrorMsg);
                    }

                    Newtonsoft.Json.Linq.JObject res = Newtonsoft.Json.Linq.JObject.Parse(web.Response);

                    return res["Result"]["Token"].ToString();
                }
                else
                    Logger.Instance.Trace("Backup Login failed. Error message - " + web.ErrorMsg);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Backup Login Get Error - " + ex.Message, false);
            }
            return sessionID;
        }

        /// <summary>
        /// Local activation is checked before any request, so an unactivated product gets the
        /// localized activation message without a network call. An exception returns false with err
        /// left empty.
        /// </summary>
        public static bool ValidateAccount(ProductType productType, out string err)
        {
            bool isValid = false;
            err = string.Empty;
            try
            {
                if (!EntitlementMgr.IsProductActivated(productType))
                {
                    err = ResourceMgr.Instance.GetStringValue("JID_EntActivateToBackup", "");
                    return isValid;
                }

                // Reads GlobalVar.ProductID at call time rather than using the cached accountID.
                Web web = Web.GetEx(URLs.GetSlashed(URLs.Backup) + GlobalVar.ProductID + "/Validate");

                if (web.IsSuccess)
                {
                    isValid = true;
                }
                else
                {
                    Logger.Instance.Trace("Backup ValidateAccount Error: " + web.ErrorMsg);
                    err = web.ErrorMsg;
                    return isValid;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Backup ValidateAccount Exception: " + ex.Message, false);
            }
            return isValid;
        }
    }
}
