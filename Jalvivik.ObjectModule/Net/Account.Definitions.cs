using Jalvivik.ObjectModule.CloudEvents;
using System.ServiceModel;

namespace Jalvivik.ObjectModule.Net
{



    /// <summary>
    /// The IAccount Service
    /// </summary>
    [ServiceContract()]
    public interface IAccountService : IBaseProduct
    {
        /// <summary>
        /// The feature ID is a telemetry EventFeatureID, not a Net.FeatureType, so the two enums
        /// must not be cast to each other.
        /// </summary>
        [OperationContract]
        AccountInfo Login(ProductType productType,string nodeID, Events.EventFeatureID featureID, string username, string password);

        /// <summary>
        /// Unlike Login, this takes only the node ID, with no product, feature or credentials.
        /// </summary>
        [OperationContract]
        bool ForgotMyPassword(string nodeID);

        /// <summary>
        /// Second sign-in step: the code the user received, with the PrivateData that Login
        /// returned when it asked for one.
        /// </summary>
        [OperationContract]
        AccountInfo VerifyCode(string verificationCode, string privateData);
    }
}
