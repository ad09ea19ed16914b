namespace Jalvivik.ObjectModule.TaskSchedular
{
    /// <summary>
    /// The callbacks the service's TaskScheduler raises (RunTaskArgs.CBType) and the controller,
    /// event viewer queue, features service, gateway and features listen for. The scheduler logs
    /// only the types after FIVE_MINS_TIMER, so the frequent timers come first.
    /// </summary>
    public enum CBType
    {
        /// <summary>
        /// Members have implicit values in declaration order. Inserting or moving one renumbers
        /// every member after it, including their position relative to FIVE_MINS_TIMER.
        /// </summary>
        WAIT_FOR_SCAN_FINISH_REPORT,
        ONE_MIN_TIMER,
        FIVE_MINS_TIMER,
        ONE_HOUR_TIMER,
        SIX_HOURS_TIMER,
        TWELVE_HOURS_TIMER,
        TWENTY_FOUR_HOURS_TIMER,
        ON_START_UP,
        ON_START_UP_5_MIN,
        UPDATE_SECURITY_STATUS,
        SECUIRITY_STATUS_REFRESH,
        DISABLE_PROTECTION_TASK_EVENT,
        ENABLE_PROTECTION_TASK_EVENT,
        SUBMIT_GEO_LOCATION,
        RAW_SUBMIT_TELEMETRY,
        GET_POLICIES,
        GET_POLICIES_RTW_ONLY,
        SUBMIT_WEB_FLT_EVENTS,
        SUBMIT_MALWARES,
        GET_COMMANDS,
        NOTIFY_WSC,
        /// <summary>
        /// A stored task (TaskSchedularSetting) is due; RunTaskArgs.Id is the task's id.
        /// </summary>
        SendTaskScheduler
    }
}
