/*
 * Event arguments carrying a task id, a CBType value and an arbitrary caller object, all fixed by
 * the constructor and exposed read-only.
 */
using System;
using Jalvivik.ObjectModule.TaskSchedular;

namespace Jalvivik.ObjectModule
{
    public class RunTaskArgs : EventArgs
    {
        private string _id;
        private object _privateData;
        private CBType _cbType;

        public RunTaskArgs(string id, TaskSchedular.CBType cbType, object privateData)
        {
            _id = id;
            _privateData = privateData;
            _cbType = cbType;
        }

        public string Id
        {
            get
            {
                return _id;
            }
        }

        public object PrivateData
        {
            get
            {
                // Returned as the reference the constructor received; this class never inspects
                // it.
                return _privateData;
            }
        }

        public CBType CBType
        {
            get { return _cbType; }
        }
    }
}
