/*
 * Cloud event payload types built on EventBase. They carry detection counts keyed by scan mode and
 * category or by name, with empty malware and tuneup subclasses that give each kind its own type,
 * plus product activity events, one of which adds a node id.
 */
namespace Jalvivik.ObjectModule.CloudEvents
{
    public class DetectBase : EventBase
    {
        public string scanMode;
        public string category;

        public int count;
    }

    public class NameDetectBase : EventBase
    {
        public string name;
        public int count;
    }

    public class MalwareDetect : DetectBase
    {
    }

    public class MalwareName : NameDetectBase
    {
    }
    public class ProductActivity : ProductActivityBase
    {
    }

    public class TuneupDetect : DetectBase
    {
    }

    public class TuneupName : NameDetectBase
    {
    }
    public class Stream : ProductActivityBase
    {
        public string nodeId;
    }



}
