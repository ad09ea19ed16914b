/*
 * Queries accounts on the local machine through System.DirectoryServices.AccountManagement and
 * System.Security.Principal. It checks whether a user exists by SAM account name, lists local
 * users as WindowsMember objects and translates between SIDs and account names. Each method
 * catches its own exceptions, logs them and returns a neutral value instead of throwing: false,
 * the list built so far, or an empty string. No state is kept between calls.
 */
using Jalvivik.Common;
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Security.Principal;

namespace Jalvivik.ObjectModule.WindowsAccounts
{
    public class WindowsAccountsMgr
    {
        public static void Test()
        {
        }

        /// <summary>
        /// Returns true only when the machine context finds a user with that SAM name; the finally
        /// block logs the outcome whether the lookup returned or threw.
        /// </summary>
        public static bool DoesUserExist(string accountName)
        {
            bool result = false;
            try
            {
                using (PrincipalContext pc = new PrincipalContext(ContextType.Machine))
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
                Logger.Instance.Error("WindowsAccountsMgr DoesUserExist - accountName:" + accountName + ", Error - " + ex.Message);
                return result;
            }
            finally
            {
                Logger.Instance.Trace($"WindowsAccountsMgr DoesUserExist - accountName:{accountName}, found:{result}");
            }
        }

        /// <summary>
        /// Builds one WindowsMember per local user that belongs to at least one group, optionally
        /// skipping disabled users; an exception partway through stops the loop but keeps the
        /// members already added.
        /// </summary>
        public static List<WindowsMember> GetLocalMachineWindowsAccount(bool FilterDisabledAccounts = false)
        {
            List<WindowsMember> result = new List<WindowsMember>();
            try
            {
                // The query is bound to the local machine by its own name.
                UserPrincipal queryUser = new UserPrincipal(new PrincipalContext(ContextType.Machine, Environment.MachineName));
                // The wildcard name makes this query-by-example match every local user.
                queryUser.Name = "*";
                using (PrincipalSearcher search = new PrincipalSearcher())
                {
                    search.QueryFilter = queryUser;
                    foreach (UserPrincipal sam in search.FindAll())
                    {
                        using (UserPrincipal user = (UserPrincipal)sam)
                        {
                            var userGroups = user.GetGroups();
                            // Users with no groups are left out of the result entirely.
                            if (userGroups != null && userGroups.Count() == 0)
                            {
                                Logger.Instance.Trace("GetLocalMachineWindowsAccount - Account:" + sam.Name + " doesn't belong to any group.");
                                continue;
                            }
                            if (FilterDisabledAccounts && !user.Enabled.Value)
                            {
                                continue;
                            }
                            // A failure while building the debug line is swallowed so the account
                            // is still added.
                            try
                            {
                                Logger.Instance.Debug($"GetLocalMachineWindowsAccount - Account:{sam.Name}, Enabled:{user.Enabled}, SID:{user.Sid.ToString()}");
                            }
                            catch (Exception)
                            {
                            }
                            // CommonName falls back to the SAM name when DisplayName is empty;
                            // local accounts are always marked as non-domain.
                            result.Add(new WindowsMember(sam.Name, user.Enabled.Value ? WindowsMemberStatus.Enabled : WindowsMemberStatus.Disabled, user.Sid.ToString(), !string.IsNullOrEmpty(sam.DisplayName) ? sam.DisplayName : sam.Name, false));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);
            }
            return result;
        }

        public static string SIDToName(string sid)
        {
            try
            {
                // Translates the SID to its account name, then passes it through
                // CommonHelper.RemoveDomainFromAccount; any failure, such as an unmappable or
                // malformed SID, yields an empty string.
                return CommonHelper.RemoveDomainFromAccount(((NTAccount)new SecurityIdentifier(sid).Translate(typeof(NTAccount))).ToString());
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("WindowsAccountsMgr SIDToName - sid:" + sid + ", Error - " + ex.Message);
            }
            return string.Empty;
        }

        public static string NameToSID(string name)
        {
            try
            {
                // The name is translated as given; an unknown name throws and ends up as an empty
                // string.
                return ((SecurityIdentifier)new NTAccount(name).Translate(typeof(SecurityIdentifier))).ToString();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("WindowsAccountsMgr NameToSID - name:" + name + ", Error - " + ex.Message);
            }
            return string.Empty;
        }
    }
}
