namespace Jalvivik.ObjectModule.Backup
{
    /// <summary>
    /// Schedule kinds of a backup schedule (ScheduleInfo.ScheduleType holds the number). 0 means
    /// the backup has no schedule.
    /// </summary>
    public enum BackupScheduleType
    {
        /// <summary>
        /// Explicit numbers keep each kind's stored int fixed if members are reordered.
        /// </summary>
        RunNoSchedule = 0,
        Daily = 1
    }
}
