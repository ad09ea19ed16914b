namespace Jalvivik.ObjectModule.VPN
{
    /// <summary>
    /// Category the user gives a trusted network; the console sends it as the category's id.
    /// </summary>
    public enum NetworkCategoryType
    {
        /// <summary>
        /// The order gives the ids 0 to 3, and GetNetworkCategories labels each one.
        /// </summary>
        NetworkCategoryPublic,
        NetworkCategoryOffice,
        NetworkCategoryHome,
        NetworkCategoryOther
    }
}
