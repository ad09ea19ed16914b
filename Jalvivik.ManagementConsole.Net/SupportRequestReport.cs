/*
 * Declares a callback that reports a support request's status, percentage and message, through
 * stages of log collection, sending and completion.
 */
namespace Jalvivik.ManagementConsole.Net
{
    public delegate void SupportRequestReport(SupportRequestStatus status, int percentage, string message);

    public enum SupportRequestStatus
    {
        Pending,
        CollectingLogs,
        CollectingLogsCompleted,
        CollectingLogsFailed,
        SendingRequest,
        SendingRequestCompleted,
        SendingRequestFailed,
        Completed
    }

}
