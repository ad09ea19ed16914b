namespace Jalvivik.ObjectModule.Tuneup
{
    /// <summary>
    /// Progress of a running tune-up scan as the engine reports it ("ScanStatus" of the response
    /// packet, JSON). Named apart from the console's ScanStatus, which files use beside this
    /// namespace.
    /// </summary>
    public class TuneupScanStatus
    {
        public ScanCategory category = ScanCategory.UnknownCategories;
        public int progress;
        public int itemsDetected;
        /// <summary>
        /// These initializers cover fields the JSON omits; an explicit null in the JSON still
        /// replaces message.
        /// </summary>
        public string message = string.Empty;
    }
}
