/*
 * Forwards password-reset, login and verification-code requests from the management console to an
 * IAccountService endpoint hosted at a local named-pipe address. Each call builds its own
 * ChannelFactory, attaches CProcessAuthenticationBehavior, makes one call and disposes the
 * factory, so no connection or state is kept between calls. Any exception is logged, reported
 * through the static Error event and turned into false or null, so callers get a failure value
 * instead of an exception.
 */
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using static Jalvivik.ObjectModule.CloudEvents.Events;
using Jalvivik.ObjectModule.Net;
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;

namespace Jalvivik.ManagementConsole.Net
{
    /// <summary>
    /// Error is static, so one handler list is shared by every instance; RaiseError fires it with
    /// the instance as sender and null event args.
    /// </summary>
    public class AccountDataAccess : IAccountService, ObjectModule.IBaseProduct
    {
        /// <summary>
        /// this function raised when exception
        /// </summary>
        public static event EventHandler Error;

        #region IAccountService

        public bool ForgotMyPassword(
            string nodeID)
        {
            try
            {
                // The string names a binding configuration that the NetNamedPipeBinding
                // constructor loads from the application's configuration; the address must match
                // where the account service is hosted.
                using (var factory = new ChannelFactory<IAccountService>(new NetNamedPipeBinding("NetPipeBindingControlCenter"),
                new EndpointAddress("net.pipe://localhost/Jalvivik.ControlCenter.Net/AccountService")))
                {
                    // Added before CreateChannel, because CreateChannel opens the factory and
                    // behaviors added after that are not applied.
                    factory.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());

                    var channel = factory.CreateChannel();
                    // The reply is read before the using block closes the factory; a fault raised
                    // during that close is caught by the same handler below.
                    return channel.ForgotMyPassword(nodeID);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error – " + ex.ToString());
                RaiseError();
                // A false here cannot be told apart from the service itself answering false,
                // except by the Error event having fired.
                return false;
            }
        }

        public AccountInfo Login(ProductType productType, string nodeID, EventFeatureID featureID, string username, string password)
        {
            try
            {
                using (var factory = new ChannelFactory<IAccountService>(new NetNamedPipeBinding("NetPipeBindingControlCenter"),
                new EndpointAddress("net.pipe://localhost/Jalvivik.ControlCenter.Net/AccountService")))
                {
                    factory.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());

                    var channel = factory.CreateChannel();
                    return channel.Login(productType, nodeID, featureID, username, password);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error – " + ex.ToString());
                RaiseError();
                return null;
            }
        }

        public void RaiseError() => Error?.Invoke(this, null);

        /// <summary>
        /// Returns null on any failure, like Login.
        /// </summary>
        public AccountInfo VerifyCode(string verificationCode, string privateData)
        {
            try
            {
                using (var factory = new ChannelFactory<IAccountService>(new NetNamedPipeBinding("NetPipeBindingControlCenter"),
                new EndpointAddress("net.pipe://localhost/Jalvivik.ControlCenter.Net/AccountService")))
                {
                    factory.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());

                    var channel = factory.CreateChannel();
                    return channel.VerifyCode(verificationCode, privateData);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error – " + ex.ToString());
                RaiseError();
                return null;
            }
        }


        #endregion IAccountService

        public bool OnEarlyResume()
        {
            throw new NotImplementedException();
        }

        public bool OnResume()
        {
            throw new NotImplementedException();
        }

        public void OnSchedulerNotify(RunTaskArgs args)
        {
            throw new NotImplementedException();
        }

        public bool OnStart(object privateData = null)
        {
            throw new NotImplementedException();
        }

        public bool OnStop(List<Thread> threads, List<Task> tasks)
        {
            throw new NotImplementedException();
        }

        public bool OnSuspend()
        {
            throw new NotImplementedException();
        }
    }
}
