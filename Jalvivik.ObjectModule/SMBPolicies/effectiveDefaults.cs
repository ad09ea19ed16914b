using Jalvivik.ObjectModule.TaskSchedular;

namespace Jalvivik.ObjectModule.SMBPolicies
{
    /// <summary>
    /// Values of the default security policy that other settings depend on. The detect action is
    /// written as its number, since the policy reader casts it to int.
    /// </summary>
    public static class effectiveDefaults
    {
        /// <summary>
        /// These are const, so their values are copied into other assemblies at build time, and a
        /// change needs those assemblies rebuilt.
        /// </summary>
        public const int ActionDetectAction = (int)AVUtils.ScanDetectionAction.DetectionActionRemediate;
        public const TaskScheduleType TaskType = TaskScheduleType.Weekly;
    }
}
