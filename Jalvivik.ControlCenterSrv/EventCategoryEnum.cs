namespace Jalvivik.ControlCenterSrv
{
    /// <summary>
    /// Category of a VPN in-product message (InProductMessageV2.Category holds its name).
    /// </summary>
    public enum EventCategoryEnum
    {
        /// <summary>
        /// Renaming a member changes the name that Category holds.
        /// </summary>
        WIFIConnectionDetection,
        LocationServicesRequired
    }
}
