/*
 * Data holder for one account entry: name, domain, SID, status, policy and role strings and an
 * admin flag, with no behavior.
 */
namespace Jalvivik.ObjectModule.WindowsAccounts
{
    public class AccountMember
    {
        public string SID;

        public string PolicyName;

        public string RoleBased;

        public bool HasAdminPrivileges;

        public string Name { get; set; }

        public string Domain { get; set; }

        public bool IsDomainAccount { get; set; }

        public WindowsMemberStatus Status { get; set; }
    }
}
