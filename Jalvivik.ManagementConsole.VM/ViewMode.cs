/*
 * Four display modes; view models pass one to their base constructor.
 */
namespace Jalvivik.ManagementConsole.VM
{
    public enum ViewMode { View, Inline, InlineModal, Modal };
}
