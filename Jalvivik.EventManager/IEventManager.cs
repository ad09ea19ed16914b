/*
 * Contract for the prioritized event queue: producers pass EventItem objects to AddEvent, and
 * consumers subscribe or unsubscribe callbacks keyed by channel id or event type, alongside the
 * IBaseProduct lifecycle.
 */
using Jalvivik.ObjectModule;
using System;

namespace Jalvivik.EventManager
{
    /// <summary>
    /// IEventManager provides EventManager interface methods.
    /// </summary>
    public interface IEventManager : IBaseProduct
    {
        bool AddEvent(EventItem eventItem);
        bool RegisterEventStreamByChannel(String channelID, Action<EventItem> CallBack);
        bool UnRegisterEventStreaByChannel(String channelID, Action<EventItem> CallBack);
        bool RegisterEventStreamByType(String type, Action<EventItem> CallBack);
        bool UnRegisterEventStreaByType(String type, Action<EventItem> CallBack);
    }
}
