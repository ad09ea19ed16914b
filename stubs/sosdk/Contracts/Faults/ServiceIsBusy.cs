// Stand-in for the Infrascale agent SDK (SOS.SDK.dll, not served by any registry): SOS.SDK.Contracts.Faults.ServiceIsBusy.
// Fault detail sent when a setting cannot change while a job runs.

namespace SOS.SDK.Contracts.Faults
{
    public class ServiceIsBusy
    {
    }
}
