namespace Jalvivik.ObjectModule.Tuneup
{
    /// <summary>
    /// Progress of a running tune-up scan as the engine reports it ("ScanStatus" of the response
    /// packet, JSON).
    /// </summary>
    public class ScanStatus
    {
        public ScanCategory category = ScanCategory.UnknownCategories;
        public int progress;
        public int itemsDetected;
        public string message = string.Empty;
    }
}
