namespace Jalvivik.ObjectModule.Setup
{
    /// <summary>
    /// The "launch the application" choice on the last setup page.
    /// </summary>
    public class SetLaunchAppProperties
    {
        /// <summary>
        /// show and selected start false and text starts empty until the setup fills them in.
        /// </summary>
        public bool show;
        public bool selected;
        public string text = string.Empty;
    }
}
