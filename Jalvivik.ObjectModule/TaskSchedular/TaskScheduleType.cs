namespace Jalvivik.ObjectModule.TaskSchedular
{
    /// <summary>
    /// When a stored task runs. The scheduler (TaskScheduler2) runs SystemStartup, Daily, Weekly
    /// and Monthly tasks; the screens show Logon, OnDemand and NotSpecified tasks as Startup.
    /// </summary>
    public enum TaskScheduleType
    {
        /// <summary>
        /// Values are implicit from 0 in this order; reordering changes every later value.
        /// </summary>
        SystemStartup,
        Daily,
        Weekly,
        Monthly,
        Logon,
        OnDemand,
        NotSpecified
    }
}
