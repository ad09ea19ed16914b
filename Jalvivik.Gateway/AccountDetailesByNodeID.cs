namespace Jalvivik.Gateway
{
    /// <summary>
    /// Account owner details the cloud returns for this node (AccountMgr.GetAccountDetailes).
    /// </summary>
    public class AccountDetailesByNodeID
    {
        /// <summary>
        /// Each property stays null unless set; nothing here gives a default.
        /// </summary>
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string EmailAddress { get; set; }
        public string MyAccountURL { get; set; }
    }
}
