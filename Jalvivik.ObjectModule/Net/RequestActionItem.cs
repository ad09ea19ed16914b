/*
 * Describes one requested action on a scan item, and sorts actions into management views and those
 * that need an existence check.
 */
namespace Jalvivik.ObjectModule.Net
{
    public class RequestActionItem
    {
        public string ScanMode;

        public string ScanID;
        public string DetectionID;

        public string Text;
        public bool Selected;
        public bool IsGlobalAction;
        public Net.RequestedAction Action;

        public RequestActionItem() { }

        /// <summary>
        /// Items built here start selected and not global; the parameterless constructor leaves
        /// both flags false.
        /// </summary>
        public RequestActionItem(string scanmode, string scanID, string detectionID, string text, Net.RequestedAction action)
        {
            ScanMode = scanmode;
            ScanID = scanID;
            DetectionID = detectionID;
            Text = text;
            Selected = true;
            IsGlobalAction = false;
            Action = action;
        }

        /// <summary>
        /// True only for PrivacyExclusionManager, ExclusionManager, QuarantineManager and
        /// HistoryReports; every other action gives false.
        /// </summary>
        public static bool IsManagementAction(Net.RequestedAction action)
        {
            if (action == Net.RequestedAction.PrivacyExclusionManager || action == RequestedAction.ExclusionManager || action == RequestedAction.PrivacyExclusionManager ||
                action == Net.RequestedAction.QuarantineManager || action == RequestedAction.HistoryReports)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// True for every action except DeleteFromQuarantine, Restore and RestoreAndExclude.
        /// </summary>
        public static bool ShouldCheckIfItemExists(Net.RequestedAction action)
        {
            if (action != Net.RequestedAction.DeleteFromQuarantine && action != Net.RequestedAction.Restore && action != Net.RequestedAction.RestoreAndExclude)
            {
                return true;
            }

            // deleted or restored from Quarantine
            return false;
        }
    }
}
