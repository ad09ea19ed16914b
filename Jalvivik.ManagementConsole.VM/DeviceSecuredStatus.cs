/*
 * Three device secured states, with Unknown as the zero default.
 */
namespace Jalvivik.ManagementConsole.VM
{
    public enum DeviceSecuredStatus { Unknown, Secured, Unsecured };
}
