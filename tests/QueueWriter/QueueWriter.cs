using Jalvivik.ObjectModule;

namespace Jalvivik.Tests
{
    /// <summary>
    /// Test helper: QueueWriter queue channel key value - writes one packet holding key=value to
    /// the queue with GenericPacket.WriteOnceW; exit code 0 when written.
    /// </summary>
    public static class QueueWriter
    {
        public static int Main(string[] args)
        {
            // Arguments are queue, channel, key, value; fewer than four throws before anything is
            // written.
            var packet = new GenericPacket(Protocol.ControlCenter.Type, Protocol.ControlCenter.SubTypeOperation, args[1]);
            packet.AddValue(args[2], args[3]);
            return packet.WriteOnceW(args[0], Protocol.SMQueues.ControlCenterHighQueueSizeBytes, args[1]) ? 0 : 1;
        }
    }
}
