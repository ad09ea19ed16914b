/*
 * Cloud event payload that counts one activity by component, feature and activity ID.
 */
namespace Jalvivik.ObjectModule.CloudEvents
{
    public class ProductActivityBase : EventBase
    {
        public string componentId;
        public string featureId;
        public string activityId;
        public int count;
    }



}
