/*
 * Domain counterpart of the local account helpers. Each call opens its own domain
 * PrincipalContext, finds a user by SAM name or SID, and returns existence, a translated name, a
 * SID string or a WindowsMember. Errors are logged and turned into false, an empty string or null.
 * Callers cannot tell "not found" from "lookup failed" by the return value alone. No state is kept
 * between calls.
 */
using Jalvivik.Common;
using System;
using System.DirectoryServices.AccountManagement;
using System.Security.Principal;

namespace Jalvivik.ObjectModule.WindowsAccounts
{
    public class WindowsDomainAccountsMgr
    {
        /// <summary>
        /// Same flow as the local check but against the domain; the finally block logs the result
        /// on every path.
        /// </summary>
        public static bool DoesUserExist(string accountName)
        {
            bool result = false;
            try
            {
                using (PrincipalContext pc = new PrincipalContext(ContextType.Domain))
                {
                    using (UserPrincipal user = UserPrincipal.FindByIdentity(pc, IdentityType.SamAccountName, accountName))
                    {
                        result = user != null;
                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("WindowsDomainAccountsMgr DoesUserExist - accountName:" + accountName + ", Error - " + ex.Message);
                return result;
            }
            finally
            {
                Logger.Instance.Trace($"WindowsDomainAccountsMgr DoesUserExist - accountName:{accountName}, found:{result}");
            }
        }

        /// <summary>
        /// Unlike the local SIDToName, the returned account name is not passed through domain
        /// removal.
        /// </summary>
        public static string SIDToName(string sid)
        {
            try
            {
                using (PrincipalContext pc = new PrincipalContext(ContextType.Domain))
                {
                    using (UserPrincipal account = UserPrincipal.FindByIdentity(pc, IdentityType.Sid, sid))
                    {
                        // A SID that matches no user falls through the null-conditional chain to
                        // an empty string.
                        return account?.Sid.Translate(typeof(NTAccount))?.ToString() ?? string.Empty;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("WindowsDomainAccountsMgr SIDToName - sid:" + sid + ", Error - " + ex.Message);
            }
            return string.Empty;
        }

        public static string NameToSID(string name)
        {
            try
            {
                using (PrincipalContext pc = new PrincipalContext(ContextType.Domain))
                {
                    using (UserPrincipal account = UserPrincipal.FindByIdentity(pc, IdentityType.SamAccountName, name))
                    {
                        // Empty string when no user has that SAM name.
                        return account?.Sid.ToString() ?? string.Empty;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("WindowsDomainAccountsMgr NameToSID - accountName:" + name + ", Error - " + ex.Message);
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns null when the SID matches no user or the lookup throws; the finally block logs
        /// the result and elapsed seconds either way.
        /// </summary>
        public static WindowsMember GetWindowsMemberBySid(string sid)
        {
            WindowsMember member = null;
            // Start time for the elapsed-seconds trace in the finally block.
            var sT = DateTime.Now;
            try
            {
                using (PrincipalContext pc = new PrincipalContext(ContextType.Domain))
                {
                    using (UserPrincipal user = UserPrincipal.FindByIdentity(pc, IdentityType.Sid, sid))
                    {
                        if (user == null)
                        {
                            return member;
                        }
                        // Name gets the translated account name while CommonName gets the
                        // principal's Name; IsDomainAccount is always true here.
                        member = new WindowsMember(user.Sid.Translate(typeof(NTAccount)).ToString(), user.Enabled.Value ? WindowsMemberStatus.Enabled : WindowsMemberStatus.Disabled, user.Sid.ToString(), user.Name, true);
                        return member;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("WindowsDomainAccountsMgr GetWindowsMemberBySid " + sid + " Error -  " + ex.Message);
                return member;
            }
            finally
            {
                Logger.Instance.Trace($"WindowsDomainAccountsMgr GetWindowsMemberBySid sid:{sid} produced:{member?.Name},{member?.Status} , Measurement time:{(DateTime.Now - sT).TotalSeconds}");
            }
        }
    }
}
