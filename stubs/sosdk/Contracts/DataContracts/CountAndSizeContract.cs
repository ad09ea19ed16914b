// Stand-in for the Infrascale agent SDK (SOS.SDK.dll, not served by any registry): SOS.SDK.Contracts.DataContracts.CountAndSizeContract.
// A number of files and their total size.

namespace SOS.SDK.Contracts.DataContracts
{
    public class CountAndSizeContract
    {
        public long Count { get; set; }

        public long SizeBytes { get; set; }
    }
}
