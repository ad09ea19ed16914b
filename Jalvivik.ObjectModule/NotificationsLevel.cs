namespace Jalvivik.ObjectModule
{
    /// <summary>
    /// Values of the user's notification level (CommonHelper.GetNotificationsLevel), as the
    /// notifications slider stores them.
    /// </summary>
    public static class NotificationsLevel
    {
        /// <summary>
        /// Constants are compiled into callers, so a changed value needs them rebuilt.
        /// </summary>
        public const string all = "all";
        public const string off = "off";
    }
}
