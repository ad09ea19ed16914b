/*
 * Collects the key names used for entitlement data, along with default day counts for the trial,
 * grace, warning and sync-alert periods. Each key comes in a PascalCase form and, under the CDLP_
 * prefix, a camelCase form. The camelCase spelling matches the field names of EntitlementCDLP's
 * Feature and Entitlement classes, such as serverTimeUtc and gracePeriodDays. All members are
 * static and not readonly, so any code may reassign them at runtime.
 */
using System;

namespace Jalvivik.ObjectModule.Entitlement
{
    public class EntitlementDef
    {
        public static string IsSuccessVal                   = "IsSuccess";
        public static string IsActivatedVal                 = "IsActivated";
        /// <summary>
        /// The CDLP_ variants differ from their partners in case and sometimes in wording, for
        /// example ServerTime versus serverTimeUtc, so each set matches only data spelled its own
        /// way.
        /// </summary>
        public static string CDLP_IsActivatedVal            = "isActivated";
        public static string ErrorVal                       = "Error";
        public static string ServerTimeVal                  = "ServerTime";
        public static string CDLP_ServerTimeVal             = "serverTimeUtc";
        public static string ActivationUrl                  = "ActivationUrl";
        public static string TokenVal                       = "Token";
        /// <summary>
        /// The integer members below count days, not dates or hours.
        /// </summary>
        public static int TrialPriodDaysDefaultVal          = 30;
        public static int GraceExpirationDays               = 2;
        public static int GracePriodDaysDefaultVal          = 30;
        public static int WarningPeriodDefaultVal           = 30;
        public static int LastSyncAlertIntervalDays         = 5;
        public static string FeaturesVal                    = "Features";
        public static string CDLP_FeaturesVal               = "features";
        public static string ComponentTypeVal               = "ComponentType";
        public static string NameVal                        = "Name";
        public static string CDLP_NameVal                   = "name";
        public static string ActionVal                      = "Action";
        public static string ActionUrlVal                   = "ActionUrl";
        public static string ActivationCode                 = "ActivationCode";
        public static string CDLP_ActivationCode            = "activationCode";
        public static string TypeCodeVal                    = "TypeCode";
        public static string CDLP_TypeCodeVal               = "typeCode";
        public static string ExpirationDateVal              = "ExpirationDate";
        public static string CDLP_ExpirationDateVal         = "expirationDateUtc";
        public static string GracePeriodVal                 = "GracePeriod";
        public static string CDLP_GracePeriodVal            = "gracePeriodDays";
        public static string WarningPeriod                  = "WarningPeriod";
        public static string CDLP_WarningPeriod             = "warningPeriodDays";
        public static string WillAutoRenew                  = "WillAutoRenew";
        public static string CDLP_WillAutoRenew             = "willAutoRenew";
    }
}
