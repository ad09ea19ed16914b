namespace Jalvivik.ObjectModule.SMBPolicies
{
    /// <summary>
    /// Keys inside the "attributes" of the web-filtering policy document.
    /// </summary>
    public enum attributes
    {
        /// <summary>
        /// The names are the key text, so a renamed member would no longer match its key in the
        /// document.
        /// </summary>
        version,
        profiles,
        globalSettings,
        account,
        name,
        sid,
        isDomainAccount,
        category,
        age,
        imageUrl,
        rules,
        categoryGroups,
        blockAllSitesExceptListed,
        domains,
        timeLimits
    }
}
