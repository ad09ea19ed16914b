namespace Jalvivik.ObjectModule.Tuneup
{
    /// <summary>
    /// The area a tune-up finding belongs to.
    /// </summary>
    public enum ScanCategory
    {
        /// <summary>
        /// Zero is the default, so an unset category reads as UnknownCategories.
        /// </summary>
        UnknownCategories = 0,
        PERFORMANCE = 1,
        SPEED = 2,
        STABILITY = 3,
        CLEAN = 4
    }
}
