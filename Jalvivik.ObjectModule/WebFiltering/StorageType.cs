namespace Jalvivik.ObjectModule.WebFiltering
{
    /// <summary>
    /// Where web-filtering properties are kept.
    /// </summary>
    public enum StorageType
    {
        /// <summary>
        /// Sole member, so default(StorageType) is this value.
        /// </summary>
        StorageType_Domain
    }
}
