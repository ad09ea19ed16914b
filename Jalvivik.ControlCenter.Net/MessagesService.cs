/*
 * Exposes in-product messages over WCF as one shared instance that takes concurrent calls, passing
 * almost every request straight to the messages manager. Listing adds the primary screen size to
 * the request, and setting a message result is the only call that catches exceptions. The product
 * lifecycle hooks do no work and report success.
 */
using Jalvivik.Common;
using Jalvivik.Gateway;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Messages;
using Jalvivik.ObjectModule.Net;
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;

namespace Jalvivik.ControlCenter.Net
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class MessagesService : IMessagesService, IBaseProduct
    {
        public string List(string nodeId, ProductType productType)
        {
			// Width and height come from WPF's primary screen size in device-independent pixels
			// and are sent as their default string form.
			var width = System.Windows.SystemParameters.PrimaryScreenWidth * 1;
			var height = System.Windows.SystemParameters.PrimaryScreenHeight * 1;

			return MessagesMgr.List(nodeId, productType, width.ToString(), height.ToString());
        }

        public ObjectModule.Messages.InProductMessage GetMessage(string messageID)
        {
            return MessagesMgr.Get(messageID);
        }

        public InProductMessageV2 GetMessageV2(string messageID, int callerProcessID)
        {
            return MessagesMgr.GetMessageV2(messageID, callerProcessID);
        }

		public bool DeleteMessageV2(string messageID)
		{
            return MessagesMgr.DeleteMessageV2(messageID);
        }

		public bool ReportUserActionsV2(InProductMessageV2 message)
		{
            return MessagesMgr.ReportUserActionsV2(message);
		}

		public bool ShowMessage(string messageID)
		{
            return MessagesMgr.ShowMessage(messageID);
        }

        public List<string> RequestMessage(ProductType productType, MessageRequestType messageType)
        {
			// The manager takes the message type before the product type, the reverse of this
			// method's parameter order.
			return MessagesMgr.RequestMessage(messageType, productType);
		}

        public bool SetMessageResult(string messageID, MessageResult messageResult)
        {
			// Any exception from the manager is logged with its message only and reported as
			// false, so callers cannot tell a thrown failure from a rejected result.
			try
			{
				return MessagesMgr.SetMessageResult(messageID, messageResult);
			}
			catch (Exception ex)
			{
				Logger.Instance.Error(@"MessagesService SetMessageResults Error - " + ex.Message);
			}
			return false;
		}


        #region IProduct Members
        /// <summary>
        /// Each lifecycle hook returns true with no work done.
        /// </summary>
        public bool OnEarlyResume()
        {
            return true;
        }

        public bool OnResume()
        {
            return true; ;
        }

        public void OnSchedulerNotify(RunTaskArgs args)
        {
            return ;
        }

        public bool OnStart(object privateData=null)
        {
            return true;
        }

        public bool OnStop(List<Thread> threads, List<Task> tasks)
        {
            return true;
        }

        public bool OnSuspend()
        {
            return true;
        }

        #endregion
    }
}
