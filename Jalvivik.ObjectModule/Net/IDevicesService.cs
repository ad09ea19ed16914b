/*
 * WCF contract for devices. List pages its results through pageSize and pageNumber.
 * GetLocalDevice, List and Get return devices as strings rather than typed objects, while
 * SoftDelete, Update and Invite reply with only a bool.
 */
using System.ServiceModel;
using Jalvivik.ObjectModule.Devices;
using Jalvivik.ObjectModule.Net;

namespace Jalvivik.ObjectModule.Net
{
    /// <summary>
    /// The IDevice Service
    /// </summary>
    [ServiceContract()]

    public interface IDevicesService : IBaseProduct
    {
        [OperationContract]
		bool SoftDelete(ProductType productType, string nodeid);

        [OperationContract]
        string GetLocalDevice(bool refresh);

        /// <summary>
        /// deviceType takes the data-contract DeviceType, which includes an All member alongside
        /// the concrete kinds.
        /// </summary>
        [OperationContract]
        string List(string nodeID, DeviceType deviceType, bool includeDetails, int pageSize, int pageNumber);

        [OperationContract]
        string Get(string nodeId, string deviceId);

        [OperationContract]
        bool Update(ProductType productType, string nodeId, string deviceId, string data);

        [OperationContract]
        bool Invite(ProductType productType, string emailAddress, DeviceType deviceType);
    }
}
