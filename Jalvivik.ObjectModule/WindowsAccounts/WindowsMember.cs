/*
 * Account snapshot built by both account managers. The constructor sets every member, with Name
 * holding the account name and CommonName a display name for it.
 */
namespace Jalvivik.ObjectModule.WindowsAccounts
{
    public class WindowsMember
    {
        public string SID;

        public WindowsMember(string name, WindowsMemberStatus status, string sid, string commonName, bool isDomainAccount)
        {
            Name = name;
            CommonName = commonName;
            Status = status;
            SID = sid;
            IsDomainAccount = isDomainAccount;
        }

        public string Name { get; set; }

        public string CommonName { get; set; }

        public WindowsMemberStatus Status { get; set; }

        /// <summary>
        /// True for members from the domain lookup, false for local ones.
        /// </summary>
        public bool IsDomainAccount { get; set; }
    }
}
