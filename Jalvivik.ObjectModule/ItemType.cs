namespace Jalvivik.ObjectModule
{
    /// <summary>
    /// The kind of item a network-filter detection packet names in its "ItemType" value: a URL
    /// (a download, shown by its file name) or a whole site (shown in full). 0 is a plain file.
    /// </summary>
    public enum ItemType
    {
        /// <summary>
        /// No member has the value 0, so a plain file from a packet casts to an ItemType with no
        /// name.
        /// </summary>
        Url = 1,
        Site = 2,
    }
}
