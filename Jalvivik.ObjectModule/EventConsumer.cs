/*
 * Defines a base event consumer that holds an object and a packet and receives EventItem values
 * through virtual methods that do nothing until overridden.
 */
namespace Jalvivik.ObjectModule
{
    public class EventConsumerBase
    {
        protected object _object;

        protected GenericPacket _genericPacket = new GenericPacket();

        public void Set(object obj)
        {
            _object = obj;
        }

        public virtual void OnNewEvent(EventItem eventItem)
        {
        }

        public virtual void OnStop() { }
    }

    /// <summary>
    /// Holds one event's type, channel, priority and data in public fields set by the constructor.
    /// </summary>
    public class EventItem
    {
        public string _type;
        public string _channelid;
        public EventPriority _priority;
        public string _data;

        public EventItem(string type, string channelid, EventPriority priority, string data)
        {
            _type = type;
            _channelid = channelid;
            _priority = priority;
            _data = data;
        }
    }
}
