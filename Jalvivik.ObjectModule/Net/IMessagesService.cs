/*
 * Declares the WCF operations for listing, requesting, fetching, showing, deleting and reporting
 * on in-product messages, and five of the eight take a message ID string. Only members marked
 * OperationContract are exposed, so dropping the attribute or renaming a method changes what
 * clients can call.
 */
using Jalvivik.ObjectModule.Messages;
using System.Collections.Generic;
using System.ServiceModel;

namespace Jalvivik.ObjectModule.Net
{
    /// <summary>
    /// In-product messages of the service (MessagesService); the console and the messenger call
    /// it through their MessagesDataAccess wrappers.
    /// </summary>
    [ServiceContract]
    public interface IMessagesService
    {
        [OperationContract]
        string List(string nodeId, ProductType productType);

        [OperationContract]
        InProductMessage GetMessage(string messageID);

        /// <summary>
        /// Takes the calling process ID, which GetMessage does not.
        /// </summary>
        [OperationContract]
        InProductMessageV2 GetMessageV2(string messageID, int callerProcessID);

        [OperationContract]
        bool DeleteMessageV2(string messageID);

        [OperationContract]
        bool ReportUserActionsV2(InProductMessageV2 message);

        [OperationContract]
        bool ShowMessage(string messageID);

        [OperationContract]
        List<string> RequestMessage(ProductType productType, MessageRequestType messageType);

        [OperationContract]
        bool SetMessageResult(string messageID, MessageResult messageResult);
    }
}
