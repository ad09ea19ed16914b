/*
 * Describes one entitled feature: its component, activation code, type, expiration, and grace and
 * warning periods, plus computed expiry flags and the number of days left. Equality compares every
 * field, including the computed ones.
 */
using System;

using Jalvivik.ObjectModule.Common;

namespace Jalvivik.ObjectModule.Entitlement 
{
    [Serializable]
    public class EntitlementFeature
    {
        public EntitlementComp ComponentType    = EntitlementComp.Unknown;
        public string Name;
        public bool WillAutoRenew               = false;
        public string ActivationCode;
        public EntitlementTypeCodes TypeCode    = EntitlementTypeCodes.None;
        public DateTime ExpirationDate;
        public int GracePeriod                  = 0;
        public int WarningPeriod                = 0;

        public bool isExpired                   = false;
        public bool isAlerted                   = false;
        public bool isNearExpiration            = false;

        public int daysToExpiration             = 0;

        public object Clone() {
            return OMCommon.Clone(this);
        }
        /// <summary>
        /// Every instance returns the same hash code, so hash-based collections put all features in
        /// one bucket and tell them apart only through Equals.
        /// </summary>
        public override int GetHashCode()
        {
            return -1;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            EntitlementFeature feature = obj as EntitlementFeature;
            if (feature == null)
                return false;

            // Two features with the same license data but a different isExpired or
            // daysToExpiration, for example after a recount on another day, compare unequal.
            return (this.ComponentType == feature.ComponentType) && 
                (this.Name == feature.Name) && 
                (this.ActivationCode == feature.ActivationCode) && 
                (this.WillAutoRenew == feature.WillAutoRenew) && 
                (this.TypeCode == feature.TypeCode) && 
                (this.ExpirationDate == feature.ExpirationDate) && 
                (this.GracePeriod == feature.GracePeriod) && 
                (this.WarningPeriod == feature.WarningPeriod) &&
                (this.isExpired == feature.isExpired) &&
                (this.isAlerted == feature.isAlerted) &&
                (this.isNearExpiration == feature.isNearExpiration) &&
                (this.daysToExpiration == feature.daysToExpiration);
        }
    }
}
