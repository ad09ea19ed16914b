/*
 * Carries one action's outcome: the resulting ReportLine and an execute-packet string that
 * defaults to null.
 */
namespace Jalvivik.ObjectModule.Net
{
    public class ResponseActionItem
    {
        public Jalvivik.ObjectModule.ReportLine ReportLine;
        public string RequestExecutePacket;

        public ResponseActionItem() // for deserialization
        {
            RequestExecutePacket = null;
        }
    }
}
