
/*
 * Pairs a device report with its status in one item.
 */
namespace Jalvivik.ObjectModule.Devices
{
    public class OverviewItem
    {
        public DeviceReport deviceReport;
        public Status status;
    }
}
