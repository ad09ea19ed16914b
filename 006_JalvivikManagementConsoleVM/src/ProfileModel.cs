namespace Jalvivik.ManagementConsole.VM
{
    /// <summary>
    /// One avatar picture offered on the profile pages.
    /// </summary>
    public class ProfileModel
    {
        public string Source { get; set; }
    }
}
