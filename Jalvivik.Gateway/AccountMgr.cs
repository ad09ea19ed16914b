/*
 * Sends account requests to the server and turns each reply into a result object. VerifyARCode
 * posts a two-factor code as a URL-encoded form, Login posts node id, user name and password as
 * JSON, and GetAccountDetailes fetches the account for GlobalVar.ProductID. Each method creates
 * its result first and returns it even when an exception is caught, so callers get an object
 * filled only as far as the code got rather than an exception.
 */
using Jalvivik.ObjectModule;
using Jalvivik.Common;
using Jalvivik.ObjectModule.Entitlement;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.Web;
using System;
using System.Collections.Generic;

namespace Jalvivik.Gateway
{
    public class AccountMgr
    {
        /// <summary>
        /// The outcome is read from the HTTP status alone: 200 sets Authenticated, 403 sets the
        /// localized invalid-code message, and any other status sets the generic
        /// server-communication message.
        /// </summary>
        public static AccountInfo VerifyARCode(string verificationCode, string privateData)
        {
            AccountInfo accountInfo = new AccountInfo();

            try
            {
                accountInfo.ForgotMyPasswordUrl = string.Empty;

                // The form body ends up as
                // userAccountId=<privateData>&verificationCode=<code>&deviceName=<machine name>.
                string loginJsonReq = "userAccountId=" + privateData;

                loginJsonReq += "&verificationCode=" + verificationCode;
                loginJsonReq += "&deviceName=" + System.Environment.MachineName;

                Jalvivik.ObjectModule.Web.Web smWeb = new Jalvivik.ObjectModule.Web.Web();
                // The status checks below decide the result without using the response body.
                smWeb.ValidateIsSuccessField = false;
                smWeb.PostUrlEncoded(Jalvivik.Common.URLs.smb2FactorAuthUrl, loginJsonReq, string.Empty);

                if (smWeb.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    Logger.Instance.Trace("VerifyARCode - Code validated successfully.");
                    accountInfo.Authenticated = true;
                }
                else if (smWeb.StatusCode == System.Net.HttpStatusCode.Forbidden)
                {
                    Logger.Instance.Warn("VerifyARCode - Code was denied.", false);
                    accountInfo.Authenticated = false;
                    accountInfo.Error = ResourceMgr.Instance.GetStringValue("JID_InvalidVerificationCode", "");
                }
                else
                {
                    Logger.Instance.Warn(string.Format("VerifyARCode - Unexpected status code:{0}, assumming server error.", smWeb.StatusCode), false);
                    accountInfo.Authenticated = false;
                    accountInfo.Error = ResourceMgr.Instance.GetStringValue("JID_ErrorCommunicateWithServer", "");
                }
                return accountInfo;
            }
            catch (Exception ex)
            {
                // The object is returned as it was when the exception hit; the finally block still
                // runs afterwards.
                Logger.Instance.Error("VerifyARCode Error - " + ex.Message, false);
                return accountInfo;
            }
            finally
            {
                // This runs after every return path, so a failed verification is logged again with
                // its error text.
                if (accountInfo?.Authenticated == false)
                    Logger.Instance.Warn("VerifyARCode Error - " + accountInfo.Error, false);
            }
        }

        /// <summary>
        /// Returns an AccountInfo whose Error and ForgotMyPasswordUrl depend on the kind of
        /// failure, or whose profile fields are filled on success.
        /// </summary>
        public static AccountInfo Login(string nodeID, string username, string password)
        {
            AccountInfo accountInfo = new AccountInfo();

            try
            {
                var js = new Dictionary<string, string>()
                {
                    { "nodeId", nodeID },
                    { "userName", username },
                    { "password", password }
                };

                var json = NewtonsoftHelper.SerializesObject(js);

                Web web = Web.PostEx(URLs.Auth, json, string.Empty, true);

                // A transport failure is checked first and gives the generic message with no
                // forgot-password link; only a rejection by the server offers that link.
                if (web.RequestError) 
                {
                    accountInfo.Authenticated = false;
                    accountInfo.ForgotMyPasswordUrl = string.Empty;
                    accountInfo.Error = ResourceMgr.Instance.GetStringValue("JID_ErrorCommunicateWithServer", "");
                    return accountInfo;
                }

                // Authenticated follows IsSuccess; the server's ErrorMsg is preferred, with the
                // localized login-failed text used only when it is null or empty.
                accountInfo.Authenticated = web.IsSuccess;
                if (!accountInfo.Authenticated)
                {
                    accountInfo.Error = web.ErrorMsg;
                    if (string.IsNullOrEmpty(accountInfo.Error))
                    {
                        accountInfo.Error = ResourceMgr.Instance.GetStringValue("JID_LoginFailed", "");
                    }
                    accountInfo.ForgotMyPasswordUrl = Jalvivik.Common.URLs.ForgotMyPassword;
                }
                else
                {
                    // If the reply has no "Result" object, indexing null throws, and the catch
                    // returns the object with Authenticated already true but no names set.
                    Newtonsoft.Json.Linq.JObject res = Newtonsoft.Json.Linq.JObject.Parse(web.Response);
                    accountInfo.FirstName = (string)res["Result"]["FirstName"];
                    accountInfo.LastName = (string)res["Result"]["LastName"];
                    accountInfo.EmailAddress = (string)res["Result"]["EmailAddress"];
                    accountInfo.MyAccountUrl = (string)res["Result"]["MyAccountUrl"];
                }

                return accountInfo;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("AccountInfo Login Error - " + ex.Message, false);
                return accountInfo;
            }
            finally
            {
                if (accountInfo?.Authenticated == false)
                    Logger.Instance.Warn("Login - " + accountInfo.Error, false);
            }
        }

        /// <summary>
        /// Issues a GET to the node URL with ProductID appended; on a failed request or an
        /// exception it returns an empty object with no error recorded.
        /// </summary>
        public static AccountDetailesByNodeID GetAccountDetailes()
        {
            AccountDetailesByNodeID accountInfo = new AccountDetailesByNodeID();

            try
            {
                Web web = Web.GetEx(URLs.GetSlashed(Jalvivik.Common.URLs.NodeByIDUrl) + GlobalVar.ProductID);

                if (web.IsSuccess)
                {
                    Newtonsoft.Json.Linq.JObject res = Newtonsoft.Json.Linq.JObject.Parse(web.Response);

                    accountInfo.FirstName = (string)res["Result"]["FirstName"];
                    accountInfo.LastName = (string)res["Result"]["LastName"];
                    // The email key here is "Email", not the "EmailAddress" key read by Login.
                    accountInfo.EmailAddress = (string)res["Result"]["Email"];                    
                    // The inner try keeps the names already read if reading the URL throws; a null
                    // or empty value then falls back to URLs.MyAccountUrl.
                    try 
                      {
                        accountInfo.MyAccountURL = (string) res["Result"]["MyAccountURL"];
                    }
                    catch (Exception) { }
                    if (string.IsNullOrEmpty(accountInfo.MyAccountURL)) 
                    { 
                        accountInfo.MyAccountURL = URLs.MyAccountUrl; 
                    }
                    Logger.Instance.Trace("GetAccountDetailes: modeID:" + GlobalVar.ProductID + ", Account:" + NewtonsoftHelper.SerializesObject(accountInfo));
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("GetAccountDetailes Error - " + e.Message, false);
            }

            return accountInfo;
        }
    }

}
