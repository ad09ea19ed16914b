// Stand-in for the Milero backup agent's COM type library (MileroService, registered by the agent's
// installer, not served by any registry): the coclass interface MileroService.MileroService1, embedded as the
// compiler embeds interop types (its members are those of IMileroService1 in Jalvivik.BackupRestore/MileroService/Service.cs).
// The agent object is made by CLSID through COM, which Mono does not offer, so there it fails at creation and
// the Milero clients report JID_InternalError; the SOS.SDK stand-in (stubs/sosdk) is the working provider.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace MileroService
{
    [ComImport]
    [Guid("EE1BC390-FE23-4513-AB82-6926E8757596")]
    [CoClass(typeof(object))]
    [TypeIdentifier]
    public interface MileroService1 : IMileroService1
    {
    }
}
