/*
 * Sends an entitlement flag to other components through named queues. Each method gives the packet
 * a fresh GUID channel, sets the ControlCenter type with an entitlement sub-type, adds
 * IsEntitledValue, logs it and returns WriteOnceW's result for one queue. The AntiMalware sub-type
 * goes to the on-demand scanner, program access and NetFilter queues. The MyKids sub-type goes
 * only to the NetFilter queue, so that queue receives both sub-types.
 */
using System;
using Jalvivik.Common;
using System.Diagnostics.CodeAnalysis;

namespace Jalvivik.ObjectModule
{
    [ExcludeFromCodeCoverage]
    public class EntitlmentStatusPacket : GenericPacket
    {
        // Notify On Demand Scanner
        public bool NotifyAMScanner(bool? entitled)
        {
            // A new GUID per call gives every notification its own channel ID, and the same ID is
            // passed to WriteOnceW.
            string channelID = Guid.NewGuid().ToString();

            Set(Protocol.ControlCenter.Type, Protocol.ControlCenter.AMEntitlementStatus, channelID);
            // entitled must hold a value. Reading Value on a null bool? throws
            // InvalidOperationException after Set has already run, and the queue write is never
            // reached.
            AddBooleanValue(Protocol.ControlCenter.IsEntitledValue, entitled.Value);

            Logger.Instance.Trace($"EntitlmentStatusPacket-NotifyAMScanner - IsEntitledValue: {entitled.Value}");
            return WriteOnceW(Protocol.SMQueues.ODListenerQueueName, Protocol.SMQueues.ODListenerQueueSizeBytes, channelID);
        }

        // Notify Program Access listener
        public bool NotifyProgramAccessScanner(bool? entitled)
        {
            string channelID = Guid.NewGuid().ToString();

            Set(Protocol.ControlCenter.Type, Protocol.ControlCenter.AMEntitlementStatus, channelID);
            AddBooleanValue(Protocol.ControlCenter.IsEntitledValue, entitled.Value);

            Logger.Instance.Trace($"EntitlmentStatusPacket-NotifyProgramAccessScanner - IsEntitledValue: {entitled.Value}");
            // Same AntiMalware sub-type as NotifyAMScanner, written to the program access queue
            // instead.
            return WriteOnceW(Protocol.SMQueues.ProgramAccessListenerQueueName, Protocol.SMQueues.ProgramAccessListenerQueueSizeBytes, channelID);
        }

        // Notify NetFilter listener MyKids Plugin
        public bool NotifyNetFilterMyKidsPlugin(bool? entitled)
        {
            string channelID = Guid.NewGuid().ToString();

            // Uses the same NetFilter queue as NotifyNetFilterAMPlugin, but with the MyKids
            // entitlement sub-type instead of the AntiMalware one.
            Set(Protocol.ControlCenter.Type, Protocol.ControlCenter.MyKidsEntitlementStatus, channelID);
            AddBooleanValue(Protocol.ControlCenter.IsEntitledValue, entitled.Value);

            Logger.Instance.Trace($"EntitlmentStatusPacket-NotifyNetFilterMyKidsPlugin - IsEntitledValue: {entitled.Value}");
            return WriteOnceW(Protocol.SMQueues.NetFilterListenerQueueName, Protocol.SMQueues.NetFilterListenerQueueSizeBytes, channelID);
        }

        // Notify NetFilter listener AntiMalware Plugin
        public bool NotifyNetFilterAMPlugin(bool? entitled)
        {
            string channelID = Guid.NewGuid().ToString();

            Set(Protocol.ControlCenter.Type, Protocol.ControlCenter.AMEntitlementStatus, channelID);
            AddBooleanValue(Protocol.ControlCenter.IsEntitledValue, entitled.Value);

            Logger.Instance.Trace($"EntitlmentStatusPacket-NotifyNetFilterAMPlugin - IsEntitledValue: {entitled.Value}");
            return WriteOnceW(Protocol.SMQueues.NetFilterListenerQueueName, Protocol.SMQueues.NetFilterListenerQueueSizeBytes, channelID);
        }
    }
}
