/*
 * Builds two outgoing packets: a high-priority control-center event-viewer request carrying a
 * display message and icon type, and a generic notify packet built from a data string.
 */
using System;


namespace Jalvivik.ObjectModule
{
    public class GenericNotification : GenericPacket
    {
        // tray notification
        static public GenericNotification BuildControlCenterRequest(string message, EventViewerIconType iconType)
        {
            GenericNotification _notification = new GenericNotification();
            _notification.type = Protocol.ControlCenter.Type;
            _notification.subtype = Protocol.ControlCenter.EventViewerMsgRequest;
            _notification.Priority = Protocol.Priority.High;
            // Every icon type, listed or not, takes the same branch, so the message is always set
            // as given.
            switch (iconType)
            {
                case EventViewerIconType.Ok:
                case EventViewerIconType.Attention:
                default:
                    _notification.DisplayMessage = message;
                    break;
            }
            // The icon type travels separately, as its int value under the IconType key.
            _notification.AddIntValue(Protocol.GenericNotification.IconType, (int)iconType);
            return _notification;
        }
        static public GenericPacket BuildEventViewerRequest(string data)
        {
            GenericPacket _request = new GenericPacket(data);
            _request.type = Protocol.GenericNotification.Type;
            _request.subtype = Protocol.GenericNotification.SubTypeNotify;
            return _request;
        }
    }
}
