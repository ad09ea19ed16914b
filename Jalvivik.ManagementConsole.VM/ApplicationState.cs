/*
 * Five application states, with OK as the zero default value.
 */
namespace Jalvivik.ManagementConsole.VM
{
    public enum ApplicationState { OK, Faulted, RebootRequired, MissingFeatures, MissingProduct };
}
