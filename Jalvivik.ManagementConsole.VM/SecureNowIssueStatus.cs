/*
 * Four issue states, from Waiting as the default to Failed.
 */
namespace Jalvivik.ManagementConsole.VM
{
    public enum SecureNowIssueStatus { Waiting, Working, Fixed, Failed };
}
