namespace Jalvivik.ObjectModule.SMBPolicies
{
    /// <summary>
    /// Day keys of the "timeLimits" rule of a web-filtering profile.
    /// </summary>
    public enum eMy20TimeLimit
    {
        /// <summary>
        /// monday is 0 here, while System.DayOfWeek has Sunday as 0, so the two enums cannot be
        /// cast into each other.
        /// </summary>
        monday,
        tuesday,
        wednesday,
        thursday,
        friday,
        saturday,
        sunday
    }
}
