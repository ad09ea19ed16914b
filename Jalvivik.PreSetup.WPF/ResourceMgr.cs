namespace Jalvivik.PreSetup.WPF
{
    /// <summary>
    /// The pre-setup's static access to the suite's resource table (Jalvivik.ObjectModule.ResourceMgr):
    /// Init loads the setup UI texts of the language folder beside the program
    /// (&lt;Lang&gt;\resource_setup.json, or resource_setup.json when Lang is empty).
    /// </summary>
    public static class ResourceMgr
    {
        public static bool Init(string lang)
        {
            // A null language is turned into empty, so the file is looked up without a language
            // folder.
            return Jalvivik.ObjectModule.ResourceMgr.Instance.AddSetupUIResource(lang ?? string.Empty);
        }

        /// <summary>
        /// An unknown ID gives what the suite's table gives for it (empty), and callers then keep
        /// their own text.
        /// </summary>
        public static string GetValue(string id)
        {
            return Jalvivik.ObjectModule.ResourceMgr.Instance.GetValue(id);
        }
    }
}
