namespace Jalvivik.ManagementConsole.VM
{
    /// <summary>
    /// Entry of the account combo boxes on the profile pages: the shown name and the Windows SID
    /// (null for "none", "*" for all profiles). Disabled accounts are shown but greyed.
    /// </summary>
    public class WindowsMember
    {
        public string DisplayName { get; set; }
        /// <summary>
        /// Null and "*" are sentinel values, so check for them before treating SID as a real
        /// account.
        /// </summary>
        public string SID { get; set; }
        public bool Disabled { get; set; }
    }
}
