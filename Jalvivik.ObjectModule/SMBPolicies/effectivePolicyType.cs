namespace Jalvivik.ObjectModule.SMBPolicies
{
    /// <summary>
    /// Policy type names: the types the cloud sends (PrivatePolicy, ...) and the "effective..."
    /// types written into the policy files the product keeps.
    /// </summary>
    public enum effectivePolicyType
    {
        /// <summary>
        /// The members have no explicit numbers, so inserting one shifts the number of every member
        /// after it. New members therefore belong at the end wherever the numbers are stored.
        /// </summary>
        PrivatePolicy,
        ProviderPolicy,
        SecurityPolicy,
        WebFilteringPolicy,
        SuiteSupportPage,
        SATuneupSupportPage,
        SABKPSupportPage,
        effectivePrivatePolicies,
        effectiveProviderPolicies,
        effectiveSecurityPolicies,
        effectiveWebFilteringPolicies,
        effectiveWebFilteringCategoriesPolicies,
        effectiveMalwareCategoriesPolicies,
        effectiveAdsCategoriesPolicies,
        effectiveSupportPageSuitePolicies,
        effectiveSupportPageSATuneupPolicies,
        effectiveSupportPageSABackupPolicies
    }
}
