/*
 * Wraps a devices response: the constructor deserializes the JSON once, and both Get and the
 * Devices property return that same object.
 */
using Jalvivik.Common;


namespace Jalvivik.ObjectModule.Devices
{
    public class DevicesPacket : GenericPacket
    {
        private readonly Devices _devices;

        public DevicesPacket(string response) 
        {
            _devices = Jalvivik.Common.NewtonsoftHelper.DeserializeObject<Devices>(response, true, false);
        }

        public Devices Get()
        {
            return _devices;
        }

        public Devices Devices
        {
            get { return _devices; }
        }
    }
}
