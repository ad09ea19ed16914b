/*
 * WCF duplex contracts. A client calls Subscribe or UnSubscribe with an auth ID and a channel ID,
 * and the service can push data back through IClientCallbacks.OnNewData. OnNewData is one-way, so
 * the service does not wait for a reply.
 */
using System.Collections.Generic;
using System.ServiceModel;
using Jalvivik.ObjectModule.Net;

namespace Jalvivik.ObjectModule.Net
{
    public interface IClientCallback
    {
        [OperationContract(IsOneWay = true)]
        void CallToMyClient(string data);

    }

    public interface IClientCallbacks
    {
        [OperationContract(IsOneWay = true)]
        void OnNewData(string channelID, List<string> data);
    }

    [ServiceContract(CallbackContract = typeof(IClientCallbacks))]
    public interface IClientCallbacksService
    {
        [OperationContract]
        bool Subscribe(string authID, string channelID);

        [OperationContract]
        bool UnSubscribe(string authID, string channelID);
    }
}
