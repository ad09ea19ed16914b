/*
 * Four overview page states, with None as the zero default.
 */
namespace Jalvivik.ManagementConsole.VM.Shared
{
     public enum OverviewPageStatus { None, Protected, NotProtected, Warning };
}
