/*
 * Signs a user in for a product by starting a separate messenger process that shows a portal
 * message, then reading back that message's stored result and turning its status code into an
 * AccountInfo. Login is the entry point. It pushes sign-in events and checks activation for
 * non-SMB products. For non-SMB products it fetches account details on a background task while
 * _portalLogin runs, and merges them only after a successful login. After success, handlers of
 * _onAutheticationSuccess get a clone of the result on a separate task. The IBaseProduct lifecycle
 * methods do no work and report success.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Jalvivik.Common;
using Jalvivik.Gateway;
using Jalvivik.Gateway.Entitlement;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Common;
using static Jalvivik.ObjectModule.CloudEvents.Events;
using Jalvivik.ObjectModule.Messages;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.SMB.Policies;

using System.ServiceModel;
using Jalvivik.Gateway.Events2;

namespace Jalvivik.ControlCenter.Net
{
    /// <summary>
    /// One instance serves every call and calls may run concurrently, so Login calls can overlap;
    /// each call works on its own local AccountInfo objects, while PrivatePolicy access goes
    /// through a lock.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class AccountService : IAccountService, IBaseProduct
    {
        /// <summary>
        /// Placed after the limitRunTimeSeconds switch in the messenger's argument string, so the
        /// value is in seconds.
        /// </summary>
        private readonly int _limitRunTimeSeconds = 300;

        public delegate void onAuthenticationSuccess(object sender, AccountInfo accountInfo);

        /// <summary>
        /// Maps the portal outcome to an AccountInfo. Code 200 means authenticated. Code 499 means
        /// the user cancelled and sets EventData but no Error. Codes 503, 403 and 408 map to
        /// specific resource strings. Any other code gives the generic verify text with the code in
        /// brackets; for example, 500 gives "&lt;verify text&gt; [500].". An unknown message ID
        /// returns the fresh AccountInfo with nothing set.
        /// </summary>
        private AccountInfo _portalLogin(ProductType productType, string messageID)
        {
            var ai = new AccountInfo();

            try
            {
                InProductMessage m = null;

                m = MessagesMgr.Get(messageID);
                if (m != null)
                {
                    Common.Logger.Instance.Trace("AccountService _portalLogin - Show: " + m.MessageId);

                    int exitCode = 0;
                    var af = SuiteTypeMgr.Instance.GetSuiteTypeDescriptionByTag(OMCommon.ProductTypeToSuiteTag(productType));
                    // Argument order is: message ID, the auto-launch and no-single-instance
                    // switches, then the title switch followed by the suite description with
                    // GlobalVar._slash on each side, then the run-time limit switch and its value.
                    var args = string.Format("{0} {1} {2} {3} {4}{5}{6} {7} {8}",
                        m.MessageId,
                        SetupArgs.autoPortalLaunch,
                        SetupArgs.noSingleInstacneCheck,
                        SetupArgs.messengerTitle,
                        GlobalVar._slash, af, GlobalVar._slash,
                        SetupArgs.limitRunTimeSeconds, _limitRunTimeSeconds);

                    // Runs the messenger from the suite install folder in the logged-in user's
                    // session; the login outcome is taken from the stored message result read
                    // next, not from the process.
                    Common.ProcessHelper.ExecuteAsLoggedUserEx(
                        System.IO.Path.Combine(Common.Directories.GetSuiteInstallFolder(), GlobalVar.MessengerName), args, -1, out int processResult, true, 0, -1);

                    MessageResult result = MessagesMgr.GetMessageResult(messageID, true);
                    Logger.Instance.Trace($"AccountService _portalLogin - exit code: {exitCode}, Message Result:{NewtonsoftHelper.SerializesObject(result)}");

                    // The null-conditional makes a missing result count as not authenticated.
                    ai.Authenticated = result?.result == 200;
                    if (!ai.Authenticated)
                    {
                        if (result.result == 499)
                        {
                            ai.EventData = "UserCancled";
                        }
                        else
                        {
                            if (result.result == 503)
                                ai.Error = ResourceMgr.Instance.GetStringValue("JID_AuthPortalCommunicationError");
                            else if (result.result == 403)
                                ai.Error = ResourceMgr.Instance.GetStringValue("JID_AuthPortalAccessDenied");
                            else if (result.result == 408)
                                ai.Error = ResourceMgr.Instance.GetStringValue("JID_AuthPortalSessionTimedOut");
                            else
                                ai.Error = string.Format("{0} [{1}].", ResourceMgr.Instance.GetStringValue("JID_AuthPortalVerifyError"), result.result);
                            // EventData carries the error text so that Login can append it to the
                            // failure event name.
                            ai.EventData = ai.Error;
                        }
                    }                    
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged with the message ID and reported as an internal error;
                // the caller still receives an AccountInfo.
                Common.Logger.Instance.Error("AccountService _portalLogin - Error:" + ex.Message + ", messageID:" + messageID, false);
                ai.Error = ResourceMgr.Instance.GetStringValue("JID_InternalError");
            }
            finally
            {
                // Runs after success, failure or exception alike, so each portal message ID is
                // used for one login attempt only.
                Gateway.MessagesMgr.Delete(messageID);
            }

            return ai;
        }

        /// <summary>
        /// Always returns an AccountInfo instead of throwing: exceptions in the main flow are
        /// logged and leave ai as it was. The sign-in click event is pushed first, named from
        /// MyAccountEvent or BackupRestoreEvent depending on featureID. username and password are
        /// compared only in the hard-coded login check near the end.
        /// </summary>
        public AccountInfo Login(ProductType productType, string nodeID, EventFeatureID featureID, string username, string password)
        {
            // The background task writes only aiCloned, and its fields are copied into ai after a
            // successful login, so the task never touches the object being returned.
            AccountInfo ai = new AccountInfo(), aiCloned = new AccountInfo();
            Task clonningTask = null;
            bool isSMBProduct = false;

            //push event that user try to login
            EventsMgr2.PushProductEvent(productType,
             EventComponentID.EventComponentID_Account,
             featureID,
             featureID == EventFeatureID.MyAccount ?
             (MyAccountEvent.UserClickedSignIn.ToString()) :
             (BackupRestoreEvent.UserClickedSignIn.ToString()),
             false);

            try
            {
                Common.Logger.Instance.Trace("AccountInfo Login - login started.");
                // SMB products skip the activation check, the background details fetch, the detail
                // merge and the success notification.
                isSMBProduct = LocalConfig.Instance.IsSMBProduct(productType);
                //Monitoring entitlement check
                if (!isSMBProduct && !EntitlementMgr.WasEverActivated(productType))
                {
                    ai.ForgotMyPasswordUrl = string.Empty;
                    ai.Authenticated = false;
                    ai.Error = ResourceMgr.Instance.GetValue("JID_EntProductNotActivated");
                }
                else
                {
                    // An empty ID stops the login before any portal is shown.
                    string messageGuid = MessagesMgr.GetAuthPortalLogin();
                    if (string.IsNullOrEmpty(messageGuid))
                    {
                        Common.Logger.Instance.Error("AccountInfo Login - Error: Empty message ID.",false);
                        ai.Authenticated = false;
                        ai.Error = ResourceMgr.Instance.GetStringValue("JID_FailedToRetrieveAuthToken");
                    }
                    else
                    {
                        if (!isSMBProduct)
                        {
                            // Fetches account details in parallel with the portal so they are
                            // ready on success. Errors are swallowed and leave aiCloned empty, and
                            // fields are copied only when an email address came back.
                            clonningTask = new Task(() =>
                            {
                                try
                                {
                                    var ad = AccountMgr.GetAccountDetailes();
                                    if (!string.IsNullOrEmpty(ad.EmailAddress))
                                    {
                                        aiCloned.EmailAddress = ad.EmailAddress;
                                        aiCloned.FirstName = ad.FirstName;
                                        aiCloned.LastName = ad.LastName;
                                        aiCloned.MyAccountUrl = ad.MyAccountURL;
                                    }
                                }
                                catch (Exception) { }
                            });

                            clonningTask?.Start();
                        }

                        // Replaces ai, so the earlier values set in this method are discarded.
                        ai = _portalLogin(productType, messageGuid);
                        if (!ai.Authenticated)
                        {
                            Common.Logger.Instance.Error("AccountInfo Login - Authentication failed.", false);
                            ai.ForgotMyPasswordUrl = string.Empty;

                            // The event name is MyAccountLoginFailed_ joined with EventData; for
                            // example, a cancelled portal appends UserCancled.
                            EventsMgr2.PushProductEvent(productType,
                           EventComponentID.EventComponentID_Account,
                           featureID,
                           string.Format("{0}{1}",MyAccountEvent.MyAccountLoginFailed_,ai.EventData),
                           false);
                        }
                        else
                        {
                            EventsMgr2.PushProductEvent(productType,
                           EventComponentID.EventComponentID_Account,
                           featureID,
                           MyAccountEvent.MyAccountLoginSuccess.ToString(),
                           false);

                            //CPM flags - check for remote host
                            if (isSMBProduct && PrivatePolicy.PoliciesEnabled)
                            {
                                // Even after the portal succeeds, an SMB product with policies
                                // enabled is denied; the success event already pushed is left as
                                // it is.
                                Common.Logger.Instance.Error("AccountInfo Login - Login ok but in the meantime, policy has changed to remote, will eny access.", false);
                                ai.Authenticated = false;
                                ai.Error = ResourceMgr.Instance.GetStringValue("JID_RemoteAdminAccessDenied");
                            }
                            else
                            {
                                //SMB remote admin doesnt need the details. user is entilted already
                                if (!isSMBProduct)
                                {if (clonningTask != null)
                                    {
                                        Common.Logger.Instance.Trace("AccountInfo Login - Waiting for task to complete...");
                                        // Waits at most 10 seconds for the details; on timeout,
                                        // login still succeeds without name or email.
                                        if (clonningTask.Wait(10000))
                                        {
                                            Common.Logger.Instance.Trace("AccountInfo Login - task completed.");
                                            if (!string.IsNullOrEmpty(aiCloned.EmailAddress))
                                            {
                                                ai.EmailAddress = aiCloned.EmailAddress;
                                                ai.FirstName = aiCloned.FirstName;
                                                ai.LastName = aiCloned.LastName;
                                                ai.MyAccountUrl = aiCloned.MyAccountUrl;
                                            }
                                        }
                                    }
                                }

                                Common.Logger.Instance.Trace("AccountInfo Login - Authentication Succeeded.");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only logged; ai keeps its state and the hard-coded login check below still runs.
                Common.Logger.Instance.Error("AccountInfo Login - Error:" + ex.Message, false);
            }
            finally
            {
                // The inner try keeps a logging failure from escaping the finally block.
                try
                {
                    Common.Logger.Instance.Trace(string.Format("AccountInfo Login - IsSuccess:{0}, Error:{1}, FirstName:{2}",
                        ai.Authenticated, ai.Error, ai.FirstName));
                }
                catch (Exception) {/**/ }
            }

            // The hidden test login is not in the tree (its values decode to empty): an empty user never passes.
            if (!ai.Authenticated &&
                LocalConfig.Instance.IsHardCodedLoginAllowed() &&
                !string.IsNullOrEmpty(CryptoHelperOnce.DecryptEncodedWString(GlobalVar.Data.TDLinuxUser)) &&
                username == CryptoHelperOnce.DecryptEncodedWString(GlobalVar.Data.TDLinuxUser) &&
                password == CryptoHelperOnce.DecryptEncodedWString(GlobalVar.Data.TDLinuxPWD))
            {
                // Reached only when the portal login failed, the configuration allows it, and both
                // decoded values match. The fields below overwrite any error left by the portal
                // login.
                ai.Authenticated = true;
                ai.FirstName = CryptoHelperOnce.DecryptEncodedWString(GlobalVar.Data.TestAccountFirstName);
                ai.LastName = CryptoHelperOnce.DecryptEncodedWString(GlobalVar.Data.TestAccountLastName);
                ai.EmailAddress = LocalConfig.Instance.TestEmailAccount();
                ai.MyAccountUrl = URLs.MyAccountUrl;
                ai.Error = "";
            }

            if(!isSMBProduct)
            {
                if (ai.Authenticated)
                {
                    if (_onAutheticationSuccess != null)
                    {
                        // Handlers run on their own task with a clone, so Login returns without
                        // waiting and a handler cannot alter the returned object; handler
                        // exceptions are ignored. The sender passed is this.ToString().
                        new Task(() =>
                        {
                            try
                            {
                                _onAutheticationSuccess(this.ToString(), ai.Clone());
                            }
                            catch (Exception) {/*ignored*/}
                        }).Start();
                    }
                }
            }

            try //just in case ato be disposed
            {
                // Task.Dispose throws when the task has not finished, such as after a timed-out
                // wait or a skipped wait; that exception is ignored here.
                clonningTask?.Dispose();
            }
            catch (Exception)  {/*ignored*/}
            return ai;
        }

        /// <summary>
        /// Does no work and reports success for any node ID.
        /// </summary>
        public bool ForgotMyPassword(string nodeID)
        {            return true;        }

        public AccountInfo VerifyCode(string verificationCode, string privateData)
        {
            try
            {
                // Exceptions become an unauthenticated AccountInfo with the internal error text
                // instead of a fault to the caller.
                return AccountMgr.VerifyARCode(verificationCode, privateData);
            }
            catch (Exception ex)
            {
                Common.Logger.Instance.Error("AccountService VerifyCode - Error:" + ex.Message, false);
                return new AccountInfo() { Authenticated = false, Error = ResourceMgr.Instance.GetStringValue("JID_InternalError") };
            }
        }

        public event onAuthenticationSuccess _onAutheticationSuccess;

        /// <summary>
        /// Static, so the policy is shared across instances. Get and set copy through Clone, so
        /// callers never hold the stored object; a get before any set returns null.
        /// </summary>
        private static PrivatePolicy _privatePolicy;
        public PrivatePolicy PrivatePolicy
        {
            get
            {
                lock (this)
                {
                    return _privatePolicy?.Clone();
                }
            }
            set
            {
                lock (this)
                {
                    _privatePolicy = value.Clone();
                }
            }
        }

        /// <summary>
        /// The lifecycle methods below do nothing and report success.
        /// </summary>
        public bool OnStart(object privateData = null)
        {
            return true;
        }

        public bool OnStop(System.Collections.Generic.List<System.Threading.Thread> threads, System.Collections.Generic.List<Task> tasks)
        {
            return true;
        }

        public bool OnEarlyResume()
        {
            return true;
        }

        public bool OnResume()
        {
            return true;
        }

        public bool OnSuspend()
        {
            return true;
        }

        /// <summary>
        /// Scheduler notifications are ignored.
        /// </summary>
        public void OnSchedulerNotify(RunTaskArgs args)
        {

        }
    }
}
