/*
 * Fans out data to WCF duplex clients subscribed by channel ID. Clients call Subscribe,
 * UnSubscribe and IsSubscribed with a security token, and the caller's callback channel is kept in
 * a dictionary keyed by channel ID. The GlobalVar._any_ key receives data for every channel. The
 * overridden onNewQueueObject handlers pass packets (as JSON) or strings to CallClients, which
 * reads the channel ID from the header and calls that channel's clients, then the _any_ clients.
 * Clients whose channel aborted are unregistered afterwards, while clients that threw other errors
 * stay registered but are marked bad and skipped. Shared state is accessed under lock(this).
 */
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Security;

using Jalvivik.Common;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.TaskSchedular;

namespace Jalvivik.ControlCenter.Net
{
    /// <summary>
    /// A single instance with concurrent calls means every client shares the same dictionary, so
    /// each method that touches it locks the instance.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single,
        ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class ClientCallbacksService : QueueBase, IClientCallbacksService
    {
        /// <summary>
        /// Maps a channel ID to the callbacks subscribed on it. UnSubscribe and RemoveBadSubscriber
        /// drop an entry once its list becomes empty, and Subscribe never adds an empty list.
        /// </summary>
        private Dictionary<string, List<IClientCallbacks>> _dicRegisteredClients = new Dictionary<string, List<IClientCallbacks>>();
        /// <summary>
        /// Holds clients that threw a non-abort exception during delivery. They stay registered but
        /// are skipped by CallClients, and they make IsSubscribed false when they are a channel's
        /// only client. Nothing in this class removes entries.
        /// </summary>
        private List<IClientCallbacks> _badClients = new List<IClientCallbacks>();
        /// <summary>
        /// This list and _packet are reused for every delivery and are used only inside the lock in
        /// CallClients.
        /// </summary>
        private List<string> _callbackDataList = new List<string>();
        private GenericPacket _packet = new GenericPacket();

        public ClientCallbacksService()
        {
        }

        /// <summary>
        /// Both lifecycle calls forward to QueueBase; privateData is not passed on.
        /// </summary>
        public bool OnStart(object privateData = null)
        {
            return base.OnStart(null);
        }

        public bool OnStop(List<System.Threading.Thread> threads, List<System.Threading.Tasks.Task> tasks)
        {
            return base.OnStop(threads, tasks);
        }
        
        /// <summary>
        /// Clean-house notifications are ignored.
        /// </summary>
        public void OnCleanHouseNotify(CBType cbType)
        {

        }

        /// <summary>
        /// Packets are turned into JSON so both overloads deliver the same string form; CallClients
        /// reads the channel ID back from that string's header.
        /// </summary>
        public override void onNewQueueObject(ObjectModule.GenericPacket packet)
        {
            CallClients(packet.ToJson());
        }

        public override void onNewQueueObject(string data)
        {
            CallClients(data);
        }

        /// <summary>
        /// Removes one callback from every channel list that holds it, then drops channels left
        /// empty. For example, a client alone on "a" and also on _any_ with another client causes
        /// "a" to be dropped while _any_ keeps one. It is called from CallClients while that thread
        /// already holds the lock; lock is reentrant for the same thread, so it does not block.
        /// _badClients is left unchanged.
        /// </summary>
        private void RemoveBadSubscriber(IClientCallbacks client)
        {
            if (client == null)
            {
                return;
            }

            lock (this)
            {
                try
                {
                    // Enumerates a copy of the matching entries, but the lists are the same
                    // objects, so RemoveAll edits the registered lists directly.
                    var dicBadClients = _dicRegisteredClients.Where(x => x.Value.Contains(client)).ToDictionary(y => y.Key, y => y.Value);
                    foreach (var kv in dicBadClients)
                    {
                        try
                        {
                            kv.Value.RemoveAll(c => c == client);
                        }
                        catch (System.Exception) { }
                    }

                    Logger.Instance.Error(string.Format("ClientCallbacksService RemoveBadSubscriber - Removing {0} bad clients(s)", dicBadClients.Count), false);                                      

                    // countBefore minus the later count gives the number of channels dropped, not
                    // the number of clients.
                    int countBefore = _dicRegisteredClients.Count((a) => { return true; });
                    foreach (var k in dicBadClients)
                    {
                        if (_dicRegisteredClients[k.Key].Count() == 0)
                        {
                            _dicRegisteredClients.Remove(k.Key);
                        }
                    }

                    Logger.Instance.Trace(string.Format("ClientCallbacksService RemoveBadSubscriber - {0} elements removed, there are now {1} active clients", countBefore - _dicRegisteredClients.Count((a) => { return true; }), _dicRegisteredClients.Count));
                }
                catch (System.Exception ex)
                {
                    Logger.Instance.Error("ClientCallbacksService RemoveBadSubscriber Error - " + ex.Message, false);
                }
            }
        }

        /// <summary>
        /// A wrong token throws SecurityAccessDeniedException to the caller. A channel with its own
        /// list counts as subscribed unless its single client is marked bad. A channel without a
        /// list counts as subscribed if an _any_ list exists. A null channelID makes TryGetValue
        /// throw, which is caught and returns false.
        /// </summary>
        public bool IsSubscribed(string authID, string channelID)
        {
            if (authID != GlobalVar.TD_SECURITY_TOKEN)
            {
                Logger.Instance.Error("Access denied.", false);
                throw new SecurityAccessDeniedException("Accees is denied.");
            }

            lock (this)
            {
                try
                {
                    List<IClientCallbacks> callBackClients = null;
                    _dicRegisteredClients.TryGetValue(channelID, out callBackClients);
                    if (callBackClients != null)
                    {
                        return !(callBackClients.Count == 1 && _badClients.Contains(callBackClients.ElementAt(0)));
                    }
                    else
                    {
                        _dicRegisteredClients.TryGetValue(GlobalVar._any_, out callBackClients);
                        if (callBackClients != null)
                        {
                            return true;
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    Logger.Instance.Error("Error - " + ex.Message, false);
                }

                return false;
            }
        }

        /// <summary>
        /// Registers the caller's duplex callback channel under channelID. A repeat from the same
        /// channel is logged and still returns true. A null channelID or a missing operation
        /// context ends in the catch and returns false.
        /// </summary>
        public bool Subscribe(string authID, string channelID)
        {
            if (authID != GlobalVar.TD_SECURITY_TOKEN)
            {
                Logger.Instance.Error("Access denied.", false);
                throw new SecurityAccessDeniedException("Accees is denied.");
            }
            lock (this)
            {
                try
                {
                    IClientCallbacks callback = OperationContext.Current.GetCallbackChannel<IClientCallbacks>();

                    List<IClientCallbacks> callBackClients = null;
                    _dicRegisteredClients.TryGetValue(channelID, out callBackClients);
                    if (callBackClients == null)
                    {
                        callBackClients = new List<IClientCallbacks>();
                        callBackClients.Add(callback);

                        _dicRegisteredClients.Add(channelID, callBackClients);
                        Logger.Instance.Trace("Subscriber added: " + channelID);
                    }
                    else if (!callBackClients.Contains(callback))
                    {
                        callBackClients.Add(callback);
                        Logger.Instance.Trace("Subscriber added: " + channelID);
                    }
                    else
                    {
                        Logger.Instance.Error(string.Format("Subscriber {0} already exists, IsBad: {1}.", channelID, _badClients.Contains(callback)), false);
                    }

                    // The second count is 0 or 1 because dictionary keys are unique; it counts
                    // channels, not subscribers.
                    Logger.Instance.Trace(string.Format("ClientCallbacksService Subscribe - There are now {0} clients, out of them {1} are active subscribers on channel:{2}", _dicRegisteredClients.Count((a) => { return true; }), _dicRegisteredClients.Where((x) => { return x.Key == channelID; }).Count((a) => { return true; }), channelID));

                    return true;
                }
                catch (System.Exception ex)
                {
                    Logger.Instance.Error("Subscribe Error - " + ex.Message, false);
                }
            }

            return false;
        }

        /// <summary>
        /// Removes the caller from channelID and drops that channel once it is empty; returns true
        /// even when the caller was not found. Unsubscribing from _any_ also removes the caller
        /// from every channel's list, repeating Remove until it returns false so duplicate entries
        /// go too; lists emptied by that loop stay in the dictionary.
        /// </summary>
        public bool UnSubscribe(string authID, string channelID)
        {
            if (authID != GlobalVar.TD_SECURITY_TOKEN)
            {
                Logger.Instance.Error("Access denied.", false);
                throw new SecurityAccessDeniedException("Accees is denied.");
            }
            lock (this)
            {
                try
                {
                    IClientCallbacks callback = OperationContext.Current.GetCallbackChannel<IClientCallbacks>();

                    List<IClientCallbacks> callBackClients = null;
                    _dicRegisteredClients.TryGetValue(channelID, out callBackClients);
                    if (callBackClients != null)
                    {
                        if (callBackClients.Contains(callback))
                        {
                            callBackClients.Remove(callback);
                            Logger.Instance.Trace("UnSubscribe - Subscriber removed: " + channelID);
                        }
                        else
                        {
                            Logger.Instance.Error("UnSubscribe - Subscriber " + channelID + " could not be found.", false);
                        }

                        if (callBackClients.Count == 0)
                        {
                            _dicRegisteredClients.Remove(channelID);
                        }
                    }

                    if (channelID == GlobalVar._any_)
                    {
                        bool retVal = false;

                        // Only the lists change inside this loop, not the dictionary, so
                        // enumerating it stays valid.
                        foreach (KeyValuePair<string, List<IClientCallbacks>> pair in _dicRegisteredClients)
                        {
                            do
                            {
                                retVal = pair.Value.Remove(callback);
                                if (retVal == true)
                                {
                                    Logger.Instance.Trace("UnSubscribe - Subscriber removed: " + channelID);
                                }
                            }
                            while (retVal == true);
                        }
                    }

                    Logger.Instance.Trace(string.Format("ClientCallbacksService UnSubscribe - There are now {0} clients, out of them {1} are active subscribers on channel:{2}", _dicRegisteredClients?.Count, _dicRegisteredClients.Where((x) => { return x.Key == channelID; }).Count((a) => { return true; }), channelID));
                    return true;
                }
                catch (System.Exception ex)
                {
                    Logger.Instance.Error("Error - " + ex.Message, false);
                }
            }

            return false;
        }

        /// <summary>
        /// Sends data to the channel named in its header, then to every _any_ client, skipping bad
        /// ones; a client registered in both places is called twice. Aborted clients are only
        /// collected during the loops and removed in finally, because removing them inside the
        /// foreach would change the list being enumerated.
        /// </summary>
        public void CallClients(string data)
        {
            List<IClientCallbacks> clientsNotCallable = null;

            lock (this)
            {
                try
                {
                    // Clears what the previous call left in the shared packet before this data's
                    // header is read.
                    _packet.Reset();
                    _packet.GetHeader(data);
                    List<IClientCallbacks> callBackClients = null;
                    _dicRegisteredClients.TryGetValue(_packet.channelid, out callBackClients);
                    if (callBackClients != null)
                    {
                        foreach (IClientCallbacks clientCallback in callBackClients)
                        {
                            if (!_badClients.Contains(clientCallback))
                            {
                                // The same list object is handed to every client, so it is cleared
                                // and refilled before each call.
                                _callbackDataList.Clear();
                                _callbackDataList.Add(data);

                                try
                                {
                                    clientCallback.OnNewData(_packet.channelid, _callbackDataList);
                                }
                                catch (CommunicationObjectAbortedException abortEx)
                                {                                    
                                        Logger.Instance.Error("ClientCallbacksService CallClients - Error CommunicationObjectAbortedException, ChannelID : " + _packet.channelid + ", Error : " + abortEx.Message,false);
                                        if (clientsNotCallable == null)
                                            clientsNotCallable = new List<IClientCallbacks>();
                                        if (!clientsNotCallable.Contains(clientCallback))
                                            clientsNotCallable.Add(clientCallback);
                                }
                                catch (System.Exception ex)
                                {
                                    // Adding here is allowed inside the foreach because it changes
                                    // _badClients, not the list being enumerated.
                                    _badClients.Add(clientCallback);
                                    Logger.Instance.Error(string.Format("Error - ChannelID : {0} , error : {1}",
                                        _packet.channelid != null ? _packet.channelid : "null",
                                        ex.Message), false);                                
                                }
                            }
                        }
                    }

                    callBackClients = null;
                    // _any_ clients receive the data with the packet's own channel ID, whatever
                    // channel that is.
                    _dicRegisteredClients.TryGetValue(GlobalVar._any_, out callBackClients);
                    if (callBackClients != null)
                    {
                        foreach (IClientCallbacks clientCallback in callBackClients)
                        {
                            if (!_badClients.Contains(clientCallback))
                            {
                                _callbackDataList.Clear();
                                _callbackDataList.Add(data);

                                try
                                {
                                    clientCallback.OnNewData(_packet.channelid, _callbackDataList);
                                }
                                catch (CommunicationObjectAbortedException abortEx)
                                {
                                    Logger.Instance.Error("ClientCallbacksService CallClients - Error CommunicationObjectAbortedException, ChannelID : " + _packet.channelid + ", Error : " + abortEx.Message, false);
                                    if (clientsNotCallable == null)
                                        clientsNotCallable = new List<IClientCallbacks>();
                                    if (!clientsNotCallable.Contains(clientCallback))
                                        clientsNotCallable.Add(clientCallback);
                                }
                                catch (System.Exception ex)
                                {                                    
                                    _badClients.Add(clientCallback);
                                    Logger.Instance.Error(string.Format("Error - ChannelID : {0} , error : {1}",
                                        _packet.channelid != null ? _packet.channelid : "null",
                                        ex.Message), false);
                                }
                            }
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    Logger.Instance.Error("Error - " + ex.Message, false);
                }
                finally
                {
                    // Runs even if header parsing or a loop threw partway, so aborted clients
                    // found up to that point are still unregistered.
                    if (clientsNotCallable != null)
                    {
                        Logger.Instance.Error(string.Format("ClientCallbacksService CallClients - {0} client(s) were detected with CommunicationObjectAbortedException",clientsNotCallable.Count),false);                        
                        foreach (IClientCallbacks cl in clientsNotCallable)
                        {
                            RemoveBadSubscriber(cl);
                         }
                    }
                }
                }
        }
    }
}
