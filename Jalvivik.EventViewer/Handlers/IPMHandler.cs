using Jalvivik.Common;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Messages;
using System;
using System.Diagnostics;
using System.IO;

namespace Jalvivik.EventViewer.Handlers
{
    /// <summary>
    /// Shows a packet marked UseIPM as an in-product message instead of a toast: the packet's "IPM"
    /// value holds the message (InProductMessageV2 as JSON), and the messenger is started in this
    /// session with its ID, as the service's message manager starts it.
    /// </summary>
    public class IPMHandler
    {
        /// <summary>
        /// Returns false when the packet holds no message or the messenger cannot be started. The
        /// messenger window closes itself; expiration, the time a toast of this packet would show,
        /// is only logged.
        /// </summary>
        public static bool Handle(GenericPacket packet, TimeSpan expiration)
        {
            try
            {
                // A missing "IPM" value is read as an empty string. A message that parses but has
                // no ID is also rejected below, since the ID is what the messenger is started
                // with.
                InProductMessageV2 message = NewtonsoftHelper.DeserializeObject<InProductMessageV2>(packet.GetValue("IPM", ""), true, false);
                if (message == null || string.IsNullOrEmpty(message.ID))
                {
                    Logger.Instance.Warn($"IPMHandler - the packet {packet.PacketShortID} holds no in-product message");
                    return false;
                }

                // Without a single-instance event name the messenger is told not to refuse to
                // open beside another message window.
                string args = string.IsNullOrEmpty(message.SingleInstanceNamedEvent) ? message.ID + " " + SetupArgs.noSingleInstacneCheck : message.ID;
                string messenger = Path.Combine(Directories.GetSuiteInstallFolder(), GlobalVar.MessengerName);

                Logger.Instance.Trace($"IPMHandler - showing the message {message.ID} ({expiration.TotalSeconds} s): {messenger} {args}");
                // Process.Start returns null when no new process is started, and true is still
                // returned then. The handle is released at once because the messenger is not
                // waited on.
                Process.Start(messenger, args)?.Dispose();
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);
            }
            return false;
        }
    }
}
