/*
 * Maps subscription flags and days to expiration onto four outputs: a console color, a message
 * key, a license status and whether real-time protection should be turned off. Rules are tried top
 * to bottom, and the first one that matches sets the outputs and returns. A combination that
 * matches no rule keeps the defaults, for example OPT_IN false, SOFT_CANCEL true and 45 days, or
 * OPT_IN true, SOFT_CANCEL false and CC_EXPIRING true.
 */
using Jalvivik.Common;
using static Jalvivik.Common.Logger;

namespace Jalvivik.ObjectModule.PelteVelLogic
{
    public class PelteVelLogic
    {
        public static bool TweaksEnabled = true;

        private static void SetInternalRenewIPMToNotDismissable()
        {

        }

        public static void GetStatusData(bool OPT_IN, bool SOFT_CANCEL, bool CC_EXPIRING, int daysToExpiration, out string consoleColor, out string consoleMessgae, out string accountLicenseStatus, out bool shouldDisableRealTime)
        {
            // Defaults returned when none of the rules below match.
            consoleColor = consoleMessgae = accountLicenseStatus = "";
            shouldDisableRealTime = false;
            Logger.Instance.Trace($"GetStatusData: OPT_IN:{OPT_IN}, SOFT_CANCEL:{SOFT_CANCEL}, CC_EXPIRING:{CC_EXPIRING}, daysToExpiration:{daysToExpiration}");
            Jalvivik.ObjectModule.PelteVelLogic.PelteVelLogic.SetInternalRenewIPMToNotDismissable();
            // Checked first, so an opted-out account with 1 to 30 days left gets this result
            // whatever SOFT_CANCEL and CC_EXPIRING are.
            if ((OPT_IN == false) && (1 <= daysToExpiration) && (daysToExpiration <= 30))
            {
                // Amber covers 4 to 30 days and Red covers 1 to 3 days: with 4 days the color is
                // Amber, and with 3 days it is Red.
                if (3 < daysToExpiration && daysToExpiration <= 30)
                    consoleColor = "Amber";
                else
                    consoleColor = "Red";
                accountLicenseStatus = "Active";
                consoleMessgae = "SUBSCRIPTION_EXPIRING_SOON";
                return;
            }

            if (OPT_IN == true && SOFT_CANCEL == false && CC_EXPIRING == false && daysToExpiration > 0)
            {
                consoleColor = "current notification center status: Red for Critical, Amber for Warnings like WTS OFF, or Green";
                accountLicenseStatus = "Active";
                consoleMessgae = "DEFAULT_NOT_SUBSCRIPTION_RELATED";
                return;
            }

            // Same flags as the rule above, but with no days left, so the subscription is reported
            // expired and real-time protection is turned off.
            if (OPT_IN == true && SOFT_CANCEL == false && CC_EXPIRING == false && daysToExpiration <= 0)
            {
                consoleColor = "Red";
                accountLicenseStatus = "Active";
                consoleMessgae = "SUBSCRIPTION_EXPIRED";
                shouldDisableRealTime = true;
                return;
            }

            // An opted-out account only gets here when days are outside 1 to 30, so the days > 0
            // test below in practice means more than 30 days.
            if (OPT_IN == false && SOFT_CANCEL == false)
            {
                if (CC_EXPIRING == true && daysToExpiration > 0)
                {
                    consoleColor = "current notification center status: Red for Critical, Amber for Warnings like WTS OFF, or Green";
                    accountLicenseStatus = "Active";
                    consoleMessgae = "DEFAULT_NOT_SUBSCRIPTION_RELATED";
                    return;
                }
            }
            if (OPT_IN == false && SOFT_CANCEL == false)
            {
                if (CC_EXPIRING == true && daysToExpiration <= 0)
                {
                    consoleColor = "Red";
                    if (SOFT_CANCEL == false)
                        accountLicenseStatus = "Active";
                    else
                        accountLicenseStatus = "Expired";
                    consoleMessgae = "DEFAULT_NOT_SUBSCRIPTION_RELATED";
                    shouldDisableRealTime = true;
                    return;
                }
            }
            // Opted-in but soft-cancelled: with days left the status is already Expired but real
            // time stays on; at zero or fewer days the expired message is shown and real time is
            // turned off.
            if (OPT_IN == true)
            {
                if (SOFT_CANCEL == true && daysToExpiration > 0)
                {
                    consoleColor = "Red";
                    accountLicenseStatus = "Expired";
                    consoleMessgae = "DEFAULT_NOT_SUBSCRIPTION_RELATED";
                    return;
                }
            }
            if (OPT_IN == true)
            {
                if (SOFT_CANCEL == true && daysToExpiration <= 0)
                {
                    consoleColor = "Red";
                    accountLicenseStatus = "Expired";
                    consoleMessgae = "SUBSCRIPTION_EXPIRED";
                    shouldDisableRealTime = true;
                    return;
                }
            }
        }

    }
}
