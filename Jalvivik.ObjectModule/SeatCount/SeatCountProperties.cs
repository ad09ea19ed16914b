/*
 * Holds seat-count state: whether the limit is exceeded, how many devices are allowed and used,
 * and support properties for adding and managing devices. The constructor starts with false, zero
 * counts and non-null property objects.
 */
namespace Jalvivik.ObjectModule.SeatCount
{
    public class SeatCountProperties
    { 
        public bool SeatCountExceeded;
        public SupportPageCDLP.FeatureSupportProperties AddDevice;
        public SupportPageCDLP.FeatureSupportProperties Manage;
        public int DevicesAllowed;
        public int DevicesUsed;
        public SeatCountProperties()
        {
            SeatCountExceeded = false;
            AddDevice = new SupportPageCDLP.FeatureSupportProperties();
            Manage = new SupportPageCDLP.FeatureSupportProperties();
            DevicesAllowed = DevicesUsed = 0;
        }
    }
}
