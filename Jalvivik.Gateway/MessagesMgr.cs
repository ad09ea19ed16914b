/*
 * Keeps process-wide queues of in-product messages and shows each one by starting an external
 * messenger process as the logged-on user. The older message kind is fetched from a web service by
 * Sync, List or RequestMessage, parsed into the link or text queue under _locker, and launched by
 * ShowNextLinkMessage on a background task. After the messenger exits, that task reports an event,
 * syncs the entitlement, deletes the message, notifies consoles and raises _onMessagesComplete.
 * The V2 kind is queued by PushV2 under _lockerV2, launched at once, looked up by id, group or
 * event type, and pruned once its messenger process is gone. ReportUserActionsV2 applies the
 * user's choices by event type, mostly by changing policies over a named-pipe service channel and
 * pushing telemetry events.
 */
using static Jalvivik.Gateway.CheckProductUpdate;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Jalvivik.Common;
using Jalvivik.Gateway.Entitlement;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.CloudEvents;
using static Jalvivik.ObjectModule.CloudEvents.Events;
using Jalvivik.ObjectModule.Entitlement;
using static Jalvivik.ObjectModule.Entitlement.EntitlementResponse;
using Jalvivik.ObjectModule.Messages;
using Jalvivik.ObjectModule.Messages.Types;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.SMB.Policies;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using static Jalvivik.ObjectModule.Protocol;
using ProductType = Jalvivik.ObjectModule.Net.ProductType;
using static Jalvivik.ObjectModule.Entitlement.EntitlementResponse.EntitlementAction;
using AppsMgr = Jalvivik.ObjectModule.AppsMgr;

namespace Jalvivik.Gateway
{
    /// <summary>
    /// Every member shown is static, so the queues, the result dictionary and the counter are
    /// shared by all callers in the process, and each access to them goes through one of the two
    /// lock objects.
    /// </summary>
    public class MessagesMgr
    {
        /// <summary>
        /// Guards both V1 queues and _msgResultDic, so a link-queue operation and a result lookup
        /// never run at the same time.
        /// </summary>
        private static readonly Object _locker = new object();
        /// <summary>
        /// Link messages are kept in push order, and a link message does not displace earlier ones.
        /// ShowMessage can also insert system messages at index 0.
        /// </summary>
        private static readonly List<InProductMessage> _queueLinkMessages = new List<InProductMessage>();
        /// <summary>
        /// Holds at most one text message per productType, because Push removes any earlier text
        /// message of the same productType before adding the new one.
        /// </summary>
        private static readonly List<InProductMessage> _queueTextMessages = new List<InProductMessage>();
        /// <summary>
        /// Signature of the completion callback. The sender is the string "ShowNextLinkMessage" and
        /// the message is a clone taken after the queued copy was deleted.
        /// </summary>
        public delegate void onMessagesComplete(object sender, InProductMessage message);
        /// <summary>
        /// Raised from the background show task, not from the caller's thread, and only when the
        /// messenger's exit code differs from the already-running error code.
        /// </summary>
        public static event onMessagesComplete _onMessagesComplete = null;

        /// <summary>
        /// Keyed by message id. Dictionary.Add throws on a duplicate key, so a second
        /// SetMessageResult for the same id fails until GetMessageResult removes the first one.
        /// </summary>
        private static readonly Dictionary<string, MessageResult> _msgResultDic = new Dictionary<string, MessageResult>();

        /// <summary>
        /// A separate lock for the V2 queue, so V1 and V2 operations never wait on each other.
        /// </summary>
        private static readonly Object _lockerV2 = new object();
        /// <summary>
        /// V2 entries stay here after launch and are only flagged IPMWasLaunched. They leave
        /// through DeleteMessageV2, RemoveTerminatedIPMsV2 or DeleteWTPRenewMessageV2.
        /// </summary>
        private static readonly List<InProductMessageV2> _queueMessagesV2 = new List<InProductMessageV2>();

        /// <summary>
        /// Number of V1 show tasks currently running. It is raised at the start of each task and
        /// lowered in its finally block, so it returns to its earlier value even when the task
        /// throws.
        /// </summary>
        private static int _concurrentIPMsCount = 0;
        public static int ConcurrentIPMsCount
        {
            get
            {
                // Adding 0 through Interlocked gives an atomic read of the counter that other
                // threads update with Increment and Decrement.
                return Interlocked.Add(ref _concurrentIPMsCount, 0);
            }
        }

        /// <summary>
        /// Builds a fixed text message with a 1020 x 768 dialog. Every call returns a new instance.
        /// </summary>
        private static InProductMessage _getDummyTextMsg()
        {
            return new InProductMessage
            {
                MessageId = "1259",
                ContentType = MessageContentType.Text,
                Content = "You are fully protected against recent ransomware malwares.",
                DialogHeight = 768,
                DialogWidth = 1020
            };
        }

        /// <summary>
        /// Builds the link message for a system id. Its content URL comes from
        /// EntitlementAction.GetUrl, and its named event comes from CommonHelper for the
        /// "ACTIVATION" messenger instance. The -1 dialog size matches the login message below.
        /// </summary>
        private static InProductMessage _getSystemMessage(string messageID)
        {
            return new InProductMessage
            {
                MessageId = messageID,
                ContentType = MessageContentType.Link,
                Content = EntitlementAction.GetUrl(messageID),
                DialogHeight = -1,
                DialogWidth = -1,
                ShowErrorIfNoInternet = true,
                SlideInAnimation = false,
                SingleInstanceNamedEvent = CommonHelper.GetMessengerSingleInstanceEventName("ACTIVATION")
            };
        }
                                                                            
        /// <summary>
        /// Queues a login link message that carries the current auth token and returns its new id,
        /// or returns the empty or null token when no token can be had. A sync is tried only when
        /// the token is empty and no component is still unexpired. If the token is empty but a
        /// component is still valid, no sync runs and the method ends in the empty-token branch.
        /// </summary>
        public static string GetAuthPortalLogin()
        {
            string authToken = EntitlementMgr.AuthToken;

            //If token is empty, sync license
            if(string.IsNullOrEmpty(authToken)
                && !EntitlementMgr.HasAnyComponentNotExpired())
            {
                Logger.Instance.Warn("GetAuthPortalLogin - Token is empty, will sync entitlement.");
                string syncErrorReport;
                // The error report is not needed here, so it is passed to UNREFERENCED_PARAMETER,
                // and the token is simply read again after the sync.
                EntitlementMgr.Sync(false, out syncErrorReport);
                GlobalVar.UNREFERENCED_PARAMETER(syncErrorReport);

                authToken = EntitlementMgr.AuthToken;
            }

            // Returning the token itself hands the caller the same null or empty value, which it
            // tells apart from a real message id by emptiness.
            if (string.IsNullOrEmpty(authToken))
            {
                Logger.Instance.Warn("GetAuthPortalLogin - Token is empty, existing with empty message id.");
                return authToken;
            }

            // A URL from the provider policy takes precedence. The built-in portal URL is only
            // used when the policy gives none.
            string url = ProviderPolicy.GetAuthPortalURL();
            if (string.IsNullOrEmpty(url))
            {
                url = URLs.GetAuthPortalUrl();
            }

            // A fresh GUID id means each call queues a separate login message, even if an earlier
            // one is still waiting. The URL passes through Router.Get before it becomes the
            // content.
            InProductMessage loginMsg = new InProductMessage
            {
                MessageId = Guid.NewGuid().ToString(),
                ContentType = MessageContentType.Link,
                Content = ObjectModule.RouteTable.Router.Get(url),
                DialogHeight = -1,
                DialogWidth = -1,
                ShowErrorIfNoInternet = true,
                SlideInAnimation = false,
                AuthToken = authToken
            };

            // The message only goes into the link queue here. Showing it is left to a caller that
            // passes the returned id to ShowMessage or ShowNextLinkMessage.
            Push(loginMsg);

            return loginMsg.MessageId;
        }

        /// <summary>
        /// Removes the head of the given queue and returns a clone of it under _locker. It returns
        /// null for an empty queue, for a null queue (the null-conditional calls leave message
        /// null) and for any exception.
        /// </summary>
        private static InProductMessage _pop(List<InProductMessage> queue)
        {
            try
            {
                InProductMessage message = null;

                //Peek
                lock (_locker)
                {
                    if (queue != null
                        && queue.Count() < 1)
                    {
                        return null;
                    }

                    // The clone is taken before RemoveAt, so the returned object does not refer to
                    // a list entry.
                    message = queue?.ElementAt(0).Clone();

                    //Dequeue
                    queue?.RemoveAt(0);
                }
                if (message != null)
                {
                    Logger.Instance.Trace("MessageMgr - _deQueue - Show: " + message.ToJson());
                    return message;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("MessageMgr - _deQueue Error - " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Fetches the raw message list for one node. Example: height "1080", width "1920" and
        /// SuiteProduct give "&amp;screenHeight=1080&amp;screenWidth=1920&amp;suiteType=ISS", sent
        /// to the slashed Messages base URL followed by nodeId. UnknownProduct adds no suiteType,
        /// and empty dimensions are left out.
        /// </summary>
        public static string List(string nodeId, ProductType productType, string screenHeight, string screenWidth)
        {
            try
            {
                // When messages are switched off in the local config, the method returns "" with
                // no network call. Sync treats that like an empty response and skips parsing.
                if (!LocalConfig.Connectivity.MessagesOn)
                {
                    Logger.Instance.Warn("MessagesMgr List - Request denied since cloud devices is not supported in this build.");
                    return "";
                }

                string urlParams = string.Empty;

                if (!string.IsNullOrEmpty(screenHeight))
                {
                    urlParams += "&screenHeight=" + screenHeight;
                }

                if (!string.IsNullOrEmpty(screenWidth))
                {
                    urlParams += "&screenWidth=" + screenWidth;
                }

                if (productType == ProductType.TuneupStandAloneProduct)
                {
                    urlParams += "&suiteType=PCT";
                }
                else if (productType == ProductType.BackupStandAloneProduct)
                {
                    urlParams += "&suiteType=OLB";
                }
                else if (productType == ProductType.SuiteProduct)
                {
                    urlParams += "&suiteType=ISS";
                }

                // The body is returned whatever the transport outcome was. Parse later checks the
                // success flag inside the JSON itself.
                return ObjectModule.Web.Web.GetEx(string.Format("{0}{1}", URLs.GetSlashed(URLs.Messages), nodeId), urlParams).Response;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Messages List Error - " + ex.Message);
            }

            return string.Empty;
        }

        /// <summary>
        /// Asks the service for one message of the given type, sized to the primary screen. The
        /// messages are parsed with requestedMessage set, so any without an id get a GUID and no
        /// slide-in. It returns the ids that were queued, an empty list on failure, and null when
        /// Parse hits an exception.
        /// </summary>
        public static List<string> RequestMessage(MessageRequestType messageType, ProductType productType)
        {
            try
            {
                if (!LocalConfig.Connectivity.MessagesOn)
                {
                    Logger.Instance.Warn("MessagesMgr RequestMessage - Request denied since cloud devices is not supported in this build.");
                    return new List<string>();
                }

                // SystemParameters reports the primary screen size in WPF device-independent
                // units. The doubles are sent as their ToString text.
                double screenWidth = SystemParameters.PrimaryScreenWidth;
                double screenHeight = SystemParameters.PrimaryScreenHeight;

                string url = URLs.RequestMessageURL(GlobalVar.ProductID, messageType.ToString(), screenHeight.ToString(), screenWidth.ToString());


                ObjectModule.Web.Web resp = ObjectModule.Web.Web.GetEx(url, "");

                // Only a successful response is parsed. Any other outcome falls through to the
                // empty list at the end.
                if (resp.IsSuccess)
                {
                    return Parse(resp.Response, productType, true);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);
            }

            return new List<string>();
        }

        /// <summary>
        /// Stores a copy of the result for a later GetMessageResult. The JSON round trip makes the
        /// stored object independent of the caller's instance, and String.Copy gives the key its
        /// own string instance. A duplicate id throws inside Add and ends as a logged false.
        /// </summary>
        public static bool SetMessageResult(string messageID, MessageResult messageResult)
        {
            try
            {
                Logger.Instance.Trace("MessagesMgr SetMessageResults Invoked with: " + NewtonsoftHelper.SerializesObject(messageResult));

                lock (_locker)
                {
                    _msgResultDic.Add(String.Copy(messageID), NewtonsoftHelper.DeserializeObject<MessageResult>(NewtonsoftHelper.SerializesObject(messageResult)));
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("MessagesMgr SetMessageResults, messageID:" + messageID + ", messageResult:" + NewtonsoftHelper.SerializesObject(messageResult) + ", Error - " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Reads the stored result for messageID and, by default, removes it, so a second read
        /// returns an empty MessageResult. The method never returns null. Callers cannot tell "not
        /// found" from an empty result except through the error log.
        /// </summary>
        public static MessageResult GetMessageResult(string messageID, bool delete = true)
        {
            MessageResult result = null;
            try
            {
                lock (_locker)
                {
                    _msgResultDic.TryGetValue(messageID, out result);

                    // Dictionary.Remove returns false for a missing key rather than throwing, so
                    // this inner catch only matters for a null messageID.
                    try
                    {
                        if(delete)
                            _msgResultDic.Remove(messageID);
                    }
                    catch(Exception) { }
                }

                if (result == null)
                {
                    Logger.Instance.Error("GetMessageResult - Message " + messageID + " was not found.");
                }
                else
                {
                    Logger.Instance.Trace("GetMessageResult - Message " + messageID + " was found: " + NewtonsoftHelper.SerializesObject(result));
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("GetMessageResult SetMessageResults, messageID:" + messageID + ", Error - " + ex.Message);
            }

            return result ?? new MessageResult();
        }

        /// <summary>
        /// Parses a message-list response and queues each entry through Push, returning the ids in
        /// response order. It returns an empty list when the body reports failure or has no
        /// "Results". On an exception it returns null, and any messages pushed before the failing
        /// entry stay queued.
        /// </summary>
        private static List<string> Parse(string response, ProductType productType, bool requestedMessage = false)
        {
            List<string> retVal = new List<string>();
            try
            {
                // An empty body is turned into an exception on purpose, so it takes the same
                // null-returning path as malformed JSON.
                if (string.IsNullOrEmpty(response))
                {
                    throw new ArgumentException("Messages Parse : response cannot be null or empty.");
                }

                using (var reader = new JsonTextReader(new StringReader(response)))
                {
                    // DateParseHandling.None keeps date-like values as plain strings instead of
                    // letting the reader turn them into DateTime tokens.
                    reader.DateParseHandling = DateParseHandling.None;

                    JObject jsonRoot = JObject.Load(reader);

                    // The envelope's own success flag is checked first. A failed response logs the
                    // whole body and yields an empty list, not null.
                    if (!NewtonsoftHelper.ValidateIsSuccess(jsonRoot))
                    {
                        Logger.Instance.Error("MessageMgr Parse: Error in response: " + response);
                        return retVal;
                    }

                    // Starts as an empty enumerable, so a missing "Results" key or a failed
                    // Children call leads to the "no messages" exit instead of a null reference.
                    IEnumerable<JToken> jsonMessages = JEnumerable<JToken>.Empty;
                    try
                    {
                        if (jsonRoot["Results"] != null)
                        {
                            jsonMessages = jsonRoot["Results"].Children();
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Error("MessageMgr Parse - No Messages records - " + ex.Message);
                    }

                    //If no messages
                    if (jsonMessages.Count() == 0)
                    {
                        Logger.Instance.Trace("MessageMgr Parse - No Messages to handle.");
                        return retVal;
                    }

                    foreach (JToken jsonMessage in jsonMessages)
                    {
                        // Outside a requested fetch, a null MessageId stays null, and that null is
                        // both returned and queued.
                        InProductMessage message = new InProductMessage { MessageId = (string)jsonMessage["MessageId"], productType = productType, RequetedMessage = requestedMessage };

                        if (message.MessageId == null && requestedMessage)
                        {
                            message.MessageId = Guid.NewGuid().ToString();
                            message.SlideInAnimation = false;
                        }

                        // ContentType is required. A missing or non-integer value throws here,
                        // which aborts the rest of the loop and sends control to the outer
                        // handler.
                        message.ContentType = (MessageContentType)(int)jsonMessage["ContentType"];
                        message.Content = (string)jsonMessage["Content"];

                        // ignore following exceptions if the data isn't send by web portal
                        try
                        {
                            // When the field is absent the cast throws and the catch leaves the
                            // property at its default, so one missing field does not drop the
                            // message.
                            message.DialogHeight = (int)jsonMessage["DialogHeight"];
                        }
                        catch (Exception) { }

                        try
                        {
                            message.DialogWidth = (int)jsonMessage["DialogWidth"];
                        }
                        catch (Exception) { }

                        try
                        {
                            // DismissUrl, DialogTitle and Category follow the same pattern. A
                            // missing key yields null from the string cast, and a non-string value
                            // is ignored by the catch.
                            message.DismissUrl = (string)jsonMessage["DismissUrl"];
                        }
                        catch (Exception) { }

                        try
                        {
                            message.DialogTitle = (string)jsonMessage["DialogTitle"];
                        }
                        catch (Exception) { }

                        try
                        {
                            message.Category = (string)jsonMessage["Category"];
                        }
                        catch (Exception) { }

                        // The id is recorded before Push runs, so the returned list follows the
                        // response order even though text messages may replace one another in the
                        // queue.
                        retVal.Add(message.MessageId);
                        // Push applies the queue rules. If one response holds two text messages
                        // for the same productType, only the later one survives in the text queue,
                        // though both ids are returned.
                        Push(message);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("MessageMgr Sync Error - " + ex.Message);
                // Clearing and nulling the list makes every parse failure return null. Callers
                // such as Sync check for null before using the result.
                retVal?.Clear();
                retVal = null;
            }

            return retVal;
        }

        /// <summary>
        /// Refreshes the message queues for every installed product kind. Suite, stand-alone backup
        /// and stand-alone tuneup are each fetched when present, in that order. The returned id
        /// lists are discarded, and the method returns true even when a single fetch or parse
        /// fails. False means messages are disabled or an exception escaped.
        /// </summary>
        public static bool Sync()
        {
            try
            {
                if (!LocalConfig.Connectivity.MessagesOn)
                {
                    Logger.Instance.Warn("MessagesMgr Sync - Request denied since cloud devices is not supported in this build.");
                    return false;
                }

                // The screen size is read once and reused for every product type in the loop.
                double screenWidth = SystemParameters.PrimaryScreenWidth;
                double screenHeight = SystemParameters.PrimaryScreenHeight;
                
                List<ProductType> productTypes = new List<ProductType>();

                if (SuiteTypeMgr.Instance.HasAntivirusOrSuite)
                {
                    productTypes.Add(ProductType.SuiteProduct);
                }

                if (SuiteTypeMgr.Instance.HasStandAloneBackup)
                {
                    productTypes.Add(ProductType.BackupStandAloneProduct);
                }

                if (SuiteTypeMgr.Instance.HasStandAloneTuneup)
                {
                    productTypes.Add(ProductType.TuneupStandAloneProduct);
                }

                foreach (ProductType productType in productTypes)
                {
                    string response = List(GlobalVar.ProductID, productType, screenHeight.ToString(), screenWidth.ToString());
                    if (!string.IsNullOrEmpty(response))
                    {
                        List<string> messages = Parse(response, productType);
                        // Only the side effect of Parse (pushing into the queues) matters here, so
                        // the id list is cleared straight away.
                        if (messages != null)
                        {
                            messages.Clear();
                        }
                    }
                }

                productTypes.Clear();
                productTypes = null;

                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("MessageMgr Sync Error - " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Adds a V1 message without copying it, so later changes by the caller are visible in the
        /// queue. Link messages are appended. A text message first evicts any text message with the
        /// same productType. A null message throws inside the lock and returns false.
        /// </summary>
        public static bool Push(InProductMessage message)
        {
            try
            {
                lock (_locker)
                {
                    if (message.ContentType == MessageContentType.Link)
                    {
                        _queueLinkMessages.Add(message);
                    }
                    else
                    {
                        //remove all messages from current product type
                        _queueTextMessages.RemoveAll(x => x.productType == message.productType);

                        _queueTextMessages.Add(message);
                    }

                    Logger.Instance.Trace("MessageMgr - Push: Message added: " + NewtonsoftHelper.SerializesObject(message));
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("MessageMgr Push Error - " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Returns a clone of the first matching non-system message without removing it. For a
        /// content type other than Link or Text, it returns null.
        /// </summary>
        public static InProductMessage Peek(MessageContentType type, ProductType productType)
        {
            InProductMessage message = null;
            try
            {
                lock (_locker)
                {
                    // Link and text queues are searched separately. Only the queue named by the
                    // type argument is searched.
                    if (type == MessageContentType.Link)
                    {
                        //skip system messages
                        if (_queueLinkMessages?.Count() > 0)
                        {
                            // ProductType.UnknownProduct acts as a wildcard that matches any product.
                            // System messages are never returned here.
                            message = _queueLinkMessages?.FirstOrDefault(x => !IsSystem(x.MessageId) && (productType != ProductType.UnknownProduct ? x.productType == productType : true))?.Clone();
                        }
                    }
                    else if (type == MessageContentType.Text)
                    {
                        // Same filter as the link branch. Because Push keeps one text message per
                        // productType, a specific productType matches at most one entry here.
                        if (_queueTextMessages?.Count() > 0)
                        {
                            message = _queueTextMessages?.FirstOrDefault(x => !IsSystem(x.MessageId) && (productType != ProductType.UnknownProduct ? x.productType == productType : true))?.Clone();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("MessageMgr Peek Error - " + ex.Message);
            }

            return message;            
        }

        /// <summary>
        /// Finds a message by id in the link queue and then in the text queue, and returns a clone.
        /// Unlike Peek, it also returns system messages.
        /// </summary>
        public static InProductMessage Get(string messageID)
        {
            InProductMessage message = null;
            try
            {
                lock (_locker)
                {
                    message = _queueLinkMessages?.FirstOrDefault(x => x.MessageId == messageID)?.Clone();

                    if (message == null)
                    {
                        message = _queueTextMessages?.FirstOrDefault(x => x.MessageId == messageID)?.Clone();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("MessageMgr Get Error - " + ex.Message);
            }

            return message;
        }

        /// <summary>
        /// Shows a message by id. A non-system id is handed straight to ShowNextLinkMessage, which
        /// does nothing if Get cannot find it, yet true is still returned. A system id already in
        /// the link queue is not queued or launched again. Otherwise a fresh system message is
        /// inserted at the head and launched.
        /// </summary>
        public static bool ShowMessage(string messageID)
        {
            try
            {
                lock (_locker)
                {
                    Logger.Instance.Trace("MessageMgr - ShowSystemMessage: Request to show message " + messageID);

                    if (!IsSystem(messageID))
                    {
                        Logger.Instance.Trace("MessageMgr - ShowSystemMessage: Will now show message: " + messageID);

                        // This call runs while _locker is held. That works because Monitor locks
                        // are re-entrant, so the Get inside it can lock again, and the actual
                        // launch happens later on a task.
                        ShowNextLinkMessage(messageID);

                        return true;
                    }

                    // The clone only serves as a presence test. Matching by id keeps one queued
                    // copy of each system message.
                    if (_queueLinkMessages?.FirstOrDefault(x => x.MessageId == messageID)?.Clone() != null)
                    {
                        Logger.Instance.Trace("MessageMgr - ShowSystemMessage - System Message " + messageID + " already in queue , ignoring this request.");
                        return true;
                    }
                    
                    // Peek skips system messages, so this one is only ever shown when it is asked
                    // for by id, as on the next line.
                    _queueLinkMessages.Insert(0, _getSystemMessage(messageID));
                }

                Logger.Instance.Trace("MessageMgr - ShowSystemMessage: Will now show system message: " + messageID);

                ShowNextLinkMessage(messageID);

                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("ShowSystemMessage Error - " + ex.Message);
            }

            return false;
        }
        /// <summary>
        /// Delete IPMv1 messages
        /// </summary>
        public static bool Delete(string messageID)
        {
            try
            {
                Logger.Instance.Trace("MessageMgr - Request to delete message: " + messageID.ToString());

                lock (_locker)
                {
                    _queueLinkMessages?.RemoveAll(x => x.MessageId == messageID);
                    _queueTextMessages?.RemoveAll(x => x.MessageId == messageID);
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("MessageMgr Delete Error - " + ex.Message);
            }

            return false;
        }
        /// <summary>
        /// ShowNextMessage IPMv1
        /// </summary>
        public static void ShowNextLinkMessage(string messageID = "")
        {
            InProductMessage message;
            try
            {
                message = null;
                message = string.IsNullOrEmpty(messageID) ? Peek(MessageContentType.Link, ProductType.UnknownProduct) : Get(messageID);

                if (message != null)
                {
                    Logger.Instance.Trace("MessageMgr - ShowNextMessage - Show: " + message.ToJson());

                    // The task runs the messenger and then does the follow-up work. The message
                    // instance is captured, so the follow-up uses the clone read before the
                    // launch.
                    Task task = new Task(() =>
                    {
                        try
                        {
                            // The counter is raised inside the task, so ConcurrentIPMsCount
                            // reflects running launches, not launches that have only been
                            // scheduled.
                            Interlocked.Increment(ref _concurrentIPMsCount);

                            int exitCode = 0;
                            // The messenger gets only the message id. It is expected to read the
                            // rest of the message from this service, for example through Get.
                            string args = message.MessageId;

                            //Show message
                            ProcessHelper.ExecuteAsLoggedUserEx(Path.Combine(Directories.GetSuiteInstallFolder(), GlobalVar.MessengerName), args, -1, out exitCode, withWindow: true);

                            Logger.Instance.Trace(string.Format("MessageMgr - ShowNextMessage - ID:{0}, Action:{1}, Ended with exit Code: {2}", message.MessageId, GetAction(message.MessageId), exitCode));
                            // When the messenger reports the already-running code, all follow-up
                            // is skipped. The message stays queued, no event is sent and no sync
                            // happens.
                            if (exitCode != GlobalVar.ErrorCodes._errorServiceAlreadyRunning)
                            {
                                string evtName = "Unknown";
                                try
                                {
                                    //Reporting Event
                                    if (!message.MessageId.ToLower().StartsWith(EntitlementAction.EntActionMark.ToLower()))
                                    {
                                        evtName = CommonHelper.ReplaceFirst(MessagesEvent.Msg_.ToString(), "_", message.productType.ToString());
                                        if (!string.IsNullOrEmpty(message.Category))
                                        {
                                            evtName += message.Category;
                                        }

                                        Events2.EventsMgr2.PushProductEvent(message.productType, EventComponentID.Messages, EventFeatureID.Unknown, evtName);
                                    }
                                }
                                catch { }

                                Logger.Instance.Trace("MessageMgr - ShowNextMessage - Syncing license now...");
                                //rememebr to invoke this with false flag to avoid parallel sync operations
                                string syncErrorReport;                                
                                // The sync result and error report are kept because the activation
                                // branch below reports a failed sync to the consoles.
                                bool syncRes = EntitlementMgr.Sync(false, out syncErrorReport);
                                Logger.Instance.Trace(string.Format("MessageMgr - ShowNextMessage - syncRes:{0}, Deleting message {1} ...", syncRes, message.MessageId));

                                //Delete message
                                Delete(message.MessageId);

                                Logger.Instance.Trace("MessageMgr - ShowNextMessage - Refrehsing security status...");
                                //let any connected clients know of this update, to increase responsivness/user feedback
                                ExManagementConsoleServices.NotifyConsoles(new string[] { ManagementConsoleServices.secureStatusChanged }, null);

                                // Only activation and add-new messages report a failed sync to the
                                // consoles. Other messages just log it.
                                if (IsAction(EntitlementAction.Action.Activation, message.MessageId)
                                    || IsAction(EntitlementAction.Action.AddNew, message.MessageId))
                                {
                                    Logger.Instance.Trace("MessageMgr - ShowNextLinkMessage - That was Activation or AddNew message.");

                                    if (!syncRes)
                                    {
                                        Logger.Instance.Error("ShowNextLinkMessage - License synchronization failed, will notify running consoles.");
                                        // The raw error report is turned into a report object by
                                        // EntitlementMgr and sent to the consoles as JSON.
                                        string reportMessages = NewtonsoftHelper.SerializesObject(EntitlementMgr.GetSyncErrorReport(syncErrorReport));
                                        ExManagementConsoleServices.NotifyConsoles(new string[] { ManagementConsoleServices.showReportMessages }, reportMessages);
                                    }
                                }
                                else
                                {
                                    Logger.Instance.Trace("MessageMgr - ShowNextLinkMessage - That was not Activation or AddNew message.");
                                }

                                // This checks the messageID argument captured by the lambda, not
                                // message.MessageId. Peek never returns system messages, so a
                                // system message reaches this branch only when its id was passed
                                // in.
                                if (IsSystem(messageID))
                                {
                                    Logger.Instance.Trace("MessageMgr - ShowNextMessage - Deleting system message " + messageID + " ...");
                                    //Delete activation notification
                                    EntitlementAction.Delete(messageID);
                                }

                                //Check for register callbacks
                                if (_onMessagesComplete != null)
                                {
                                    Logger.Instance.Trace("MessageMgr - ShowNextMessage - Invoking registered _onMessagesComplete...");

                                    _onMessagesComplete("ShowNextLinkMessage", message.Clone());
                                }
                            }
                            // Returning inside the try still runs the finally block, so the
                            // counter is lowered on every path.
                            return;
                        }
                        catch (Exception ex)
                        {
                            Logger.Instance.Error("MessageMgr ShowNextMessage Thread Error - " + ex.Message);
                        }
                        finally
                        {
                            Interlocked.Decrement(ref _concurrentIPMsCount);
                        }
                    });

                    // Task.Start runs the work on the default scheduler, so ShowNextLinkMessage
                    // does not wait for the messenger to exit.
                    task.Start();
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("MessageMgr ShowNextMessage Error - " + ex.Message);
            }
        }

        #region IPMv2


        //Will display messages and append
        private static bool ShowMessagesV2()
        {
            //No need for semaophore here, since all usages of this api is within another Monitor lock
            try
            {
                // Must be called with _lockerV2 held (PushV2 does this). Each message not yet
                // launched is started in queue order, and the launch call runs while the lock is
                // held, so other V2 calls wait. The flag is set even after an already-running exit
                // code, so no message is launched twice. An exception stops the loop, leaving
                // later messages for the next PushV2.
                foreach (InProductMessageV2 msg in _queueMessagesV2.Where(x=> !x.IPMWasLaunched))
                {
                    string args = "";

                    // With a single-instance named event the messenger gets just the id. Otherwise
                    // a no-single-instance switch is appended, for example "<id> <switch>", so
                    // several messengers can run side by side.
                    if (!string.IsNullOrEmpty(msg.SingleInstanceNamedEvent))
                    {
                        args = msg.ID ?? "";
                    }
                    else
                    {
                        args = msg.ID + " " + SetupArgs.noSingleInstacneCheck;
                    }

                    //Show message
                    int exitCode;
                    ProcessHelper.ExecuteAsLoggedUserEx(Path.Combine(Directories.GetSuiteInstallFolder(), GlobalVar.MessengerName), args, 0, out exitCode, withWindow: true);

                    Logger.Instance.Trace(string.Format("MessageMgrV2 - Show - msg:{0}, Ended with exit Code: {1}", NewtonsoftHelper.SerializesObject(msg), exitCode));
                    if (exitCode != GlobalVar.ErrorCodes._errorServiceAlreadyRunning)
                    {
                        // Example: FeatureType AntiVirusFeature turns "Msg_" into
                        // "MsgAntiVirusFeature". With no Category the name becomes
                        // "MsgAntiVirusFeature_NoCategory".
                        string evtName = CommonHelper.ReplaceFirst(MessagesEvent.Msg_.ToString(), "_", msg.FeatureType.ToString());
                        if (!string.IsNullOrEmpty(msg.Category))
                        {
                            evtName += msg.Category;
                        }
                        else
                        {
                            evtName += "_NoCategory";
                        }

                        Events2.EventsMgr2.PushProductEvent(msg.ProductType, EventComponentID.Messages, EventFeatureID.Unknown, evtName);
                    }

                    msg.IPMWasLaunched = true;
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("MessageMgrV2 ShowMessagesV2, Error:" + ex.Message);
            }

            return false;
        }
        /// <summary>
        /// Queues a clone of the V2 message and immediately launches every queued message that has
        /// not been launched. Ids are not checked for duplicates, so pushing the same id twice
        /// gives two entries and two launches. The return value is that of ShowMessagesV2.
        /// </summary>
        public static bool PushV2(InProductMessageV2 message)
        {
            try
            {
                lock (_lockerV2)
                {
                    //Add message
                    _queueMessagesV2.Add(message.Clone());

                    Logger.Instance.Trace("MessageMgrV2 - PushV2: Message added:" + NewtonsoftHelper.SerializesObject(message));

                    //Invoke ShowMessages, it will show all messages in queue that required display.
                    return ShowMessagesV2();
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("MessageMgrV2 PushV2, ID:" + message?.ID + ", Error:" + ex.Message);
            }

            return false;
        }
        /// <summary>
        /// Returns clones of every queued V2 message with the given event type. The list is never
        /// null and is empty on error.
        /// </summary>
        public static List<InProductMessageV2> GetMessagesByEventTypeV2(EventType eventType)
        {
            List<InProductMessageV2> messages = new List<InProductMessageV2>();
            try
            {
                lock (_lockerV2)
                {
                    List<InProductMessageV2> list = _queueMessagesV2?.FindAll(x => x.EventType == eventType);
                    if (list != null)
                    {
                        list.ForEach(item =>
                        {
                            messages.Add(item.Clone());
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(string.Format("MessageMgrV2 GetMessagesByEventTypeV2, eventType:{0}, Error:{1}", eventType, ex.Message));
            }

            return messages;
        }
        /// <summary>
        /// Returns a clone of the V2 message with this id and records the caller's process id on
        /// the queued entry itself. That stored process id is what RemoveTerminatedIPMsV2 later
        /// checks to decide whether the message is still on screen.
        /// </summary>
        public static InProductMessageV2 GetMessageV2(string ID, int callerProcessID)
        {
            try
            {
                lock (_lockerV2)
                {
                    InProductMessageV2 temp = _queueMessagesV2?.FirstOrDefault(x => x.ID == ID);
                    if (temp != null)
                    {
                        temp.IPMProcessID = callerProcessID;

                        return temp.Clone();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("MessageMgrV2 GetMessageV2, ID:" + ID + ", Error:" + ex.Message);
            }

            return null;
        }
        /// <summary>
        /// Prunes messages whose messenger process is gone, then returns a clone of the first entry
        /// whose GroupID matches case-insensitively. A null GroupID on the argument or on an entry
        /// throws, and the method returns null.
        /// </summary>
        public static InProductMessageV2 FindIPMByGroupIDV2(string groupID)
        {
            try
            {
                RemoveTerminatedIPMsV2();

                lock (_lockerV2)
                {
                    InProductMessageV2 temp = _queueMessagesV2?.FirstOrDefault(x => x.GroupID.ToLower() == groupID.ToLower());
                    return temp?.Clone();
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("MessageMgrV2 FindIPMByGroupIDV2, GroupID:" + groupID + ", Error:" + ex.Message);
            }

            return null;
        }
        /// <summary>
        /// Collects, under the lock, the ids of entries whose IPMProcessID no longer names a
        /// running process. GetProcessById throws for an unknown id. It then deletes them one by
        /// one outside the lock through DeleteMessageV2, which takes the lock again. The count
        /// returned is the number of ids found, not the number removed.
        /// </summary>
        public static int RemoveTerminatedIPMsV2()
        {
            List<string> IPMs = new List<string>();
            try
            {
                //Lets check if any IPM's process has exited since last cleanup.
                lock (_lockerV2)
                {
                    foreach (InProductMessageV2 msg in _queueMessagesV2)
                    {
                        try
                        {
                            Process.GetProcessById(msg.IPMProcessID);
                        }
                        catch
                        {
                            //reaching here means that process doesn't exist anymore
                            IPMs.Add(msg.ID);
                        }
                    }
                }

                //if any, delete from queue
                foreach(string id in IPMs)
                {
                    Logger.Instance.Warn("MessageMgrV2 RemoveTerminatedIPMsV2 - Message:" + id + " is no longer running , removing it from queue...");

                    DeleteMessageV2(id);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("MessageMgrV2 RemoveTerminatedIPMsV2 - Error:" + ex.Message);
            }

            return IPMs.Count();
        }
        /// <summary>
        /// Removes every V2 entry with this id and reports whether any went. The finally block logs
        /// the count at Trace level when something was removed and at Error level when nothing
        /// matched.
        /// </summary>
        public static bool DeleteMessageV2(string ID)
        {
            int count = 0;
            try
            {
                lock (_lockerV2)
                {
                    count = _queueMessagesV2.RemoveAll(x => x.ID == ID);
                }

                return count > 0;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("MessageMgrV2 DeleteMessageV2, ID:" + ID + ", Error:" + ex.Message);
            }
            finally
            {
                Logger.Instance.Write(count > 0 ? LogTag.Trace : LogTag.Error, string.Format("MessageMgrV2 DeleteMessageV2, ID:{0}, removed:{1}", ID, count));
            }

            return false;
        }
        /// <summary>
        /// Removes every cloud-renew V2 message and returns whether any existed. With
        /// requestShutDown, each active shutdown event is signaled first, followed by a 250 ms
        /// pause per signaled message while the lock is held. Two such messages therefore hold
        /// _lockerV2 for about 500 ms. After an exception, cur may already be set, so the method
        /// can still return true.
        /// </summary>
        public static bool DeleteWTPRenewMessageV2(bool requestShutDown = true)
        {
            int cur = 0;
            try
            {
                lock (_lockerV2)
                {
                    List<InProductMessageV2> removed = _queueMessagesV2.Where(x => x.IsCloudRenewMessage).ToList();
                    if (removed != null && removed.Count > 0)
                    {
                        cur = removed.Count;
                        if (requestShutDown)
                        {
                            foreach (InProductMessageV2 item in removed)
                            {
                                if (!string.IsNullOrEmpty(item.ShutdownNamedEvent))
                                {
                                    Logger.Instance.Warn("MessageMgrV2 DeleteWTPRenewMessageV2 - Requesting shutdown of Message:" + item.ID + " since it's a WTP renewal message...");

                                    if (Common.Events.IsActive(item.ShutdownNamedEvent))
                                    {
                                        if (Common.Events.SignalNamedEvent(item.ShutdownNamedEvent))
                                        {
                                            Logger.Instance.Trace("MessageMgrV2 DeleteWTPRenewMessageV2 - Successfully signaled shutdown event:" + item.ShutdownNamedEvent + " for Message:" + item.ID);
                                            //lets wait a little
                                            Thread.Sleep(250);
                                        }
                                        else
                                        {
                                            Logger.Instance.Warn("MessageMgrV2 DeleteWTPRenewMessageV2 - Failed to signal shutdown event:" + item.ShutdownNamedEvent + " for Message:" + item.ID);
                                        }
                                    }
                                    else
                                    {
                                        Logger.Instance.Warn("MessageMgrV2 DeleteWTPRenewMessageV2 - " + item.ShutdownNamedEvent + " for Message:" + item.ID + " is not active, nothing to signal.");
                                    }
                                }
                            }
                        }
                        // RemoveAll uses the same predicate as the snapshot above, so dCount
                        // normally equals cur.
                        int dCount = _queueMessagesV2.RemoveAll(x => x.IsCloudRenewMessage);
                       Logger.Instance.Write(dCount > 0 ? LogTag.BillingRenewal : LogTag.Trace, string.Format("MessageMgrV2 DeleteWTPRenewMessageV2, Deleted:{0}", dCount));
                    }
                }

                return cur > 0;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("MessageMgrV2 DeleteWTPRenewMessageV2 Error:" + ex.Message);
            }
            finally
            {
                Logger.Instance.Write(cur > 0 ? LogTag.BillingRenewal : LogTag.Trace, string.Format("MessageMgrV2 DeleteWTPRenewMessageV2, removed:{0}", cur));
            }

            return cur > 0;
        }

        /// <summary>
        /// Applies the user's choice from a finished V2 message by dispatching on its event type.
        /// Event types without a handler are logged as errors but still return true. A handler's
        /// false and any exception both come back as false.
        /// </summary>
        public static bool ReportUserActionsV2(InProductMessageV2 message)
        {
            try
            {
                Logger.Instance.Trace("ReportUserActionsV2 - Invoked, ID:" + message.ID);

                switch (message.EventType)
                {
                    case EventType.CameraDetection:
                    case EventType.MicrophoneDetection:
                        return OnExcludeCamMicHandler(message);

                    case EventType.AskUpdateTime:
                        return OnAskUpdateTimeHandler(message);

                    case EventType.ShowScanReport:
                        return OnShowScanReportHandler(message);

                    case EventType.NetDetector:
                        return OnNetDetectorActionHandler(message);

                    case EventType.ShowEnableProtection:
                        return OnShowEnableProtectionHandler(message);

                    case EventType.ShowModalIPM:
                        return OnShowTrayModalNotificationHandler(message);

                    // Tray and modal notifications share one handler, which tells them apart
                    // through message.EventType.
                    case EventType.ShowTrayIPM:
                        return OnShowTrayModalNotificationHandler(message);
                    default:
                        {
                            Logger.Instance.Error(string.Format("MessageMgrV2 ReportUserActionsV2 - Unhandled event type:{0}", message.EventType));
                        }
                        return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("MessageMgrV2 ReportUserActionsV2, ID:" + message.ID + ", Error - " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Handles the camera or microphone alert. With no selection, or a selected Data of "-2",
        /// it only reports a dismiss event. Otherwise the app is re-added to the cam/mic exclusion
        /// policy with an expiry, and the choice is reported. It returns true only when SetPolicies
        /// succeeds.
        /// </summary>
        private static bool OnExcludeCamMicHandler(InProductMessageV2 message)
        {
            try
            {
                Logger.Instance.Trace("OnExcludeCamMicHandler Invoked");

                CamMicIPM packet = new CamMicIPM(message.PrivateData);

                UIItem selectedItem = packet.UIItems.FirstOrDefault(x => x.Selected);

                // Only the first selected item counts. Any further selections in the packet are
                // ignored.
                if (selectedItem == null || selectedItem.Data == "-2")
                {
                    Logger.Instance.Trace("OnExcludeCamMicHandler: User has selected to continue recieving alerts:" + message.PrivateData);
                    MessagesEvent evt = MessagesEvent.Msg_Security_AlertCamMic_Dismiss;
                    // The event name comes from the enum name. Replacing its first underscore
                    // gives "MsgDismissSecurity_AlertCamMic_Dismiss".
                    string evtName = CommonHelper.ReplaceFirst(evt.ToString(), "_", "Dismiss");
                    Events2.EventsMgr2.PushProductEvent(message.ProductType, EventComponentID.Messages, EventFeatureID.Unknown, evtName);

                    return true;
                }

                Logger.Instance.Trace("OnExcludeCamMicHandler: User has selected to supress alerts:" + message.PrivateData);

                string AppItemdata = packet.GetValue("AppItem", "");
                if (string.IsNullOrEmpty(AppItemdata))
                {
                    Logger.Instance.Error("OnExcludeCamMicHandler: AppItem is empty, packet:" + message.PrivateData);
                    return false;
                }

                AppsMgr.AppItem _suspectedAppItem = NewtonsoftHelper.DeserializeObject<AppsMgr.AppItem>(AppItemdata);

                // Each handler opens its own channel factory over the control-center named pipe
                // and disposes it at the end of the using block, so no channel outlives one call.
                using (ChannelFactory<IFeaturesService> factory = new ChannelFactory<IFeaturesService>(
                                                                    new NetNamedPipeBinding("NetPipeBindingControlCenter"),
                                                                    new EndpointAddress("net.pipe://localhost/Jalvivik.ControlCenter.Net/FeaturesService")))
                {
                    factory.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());

                    IFeaturesService proxy = factory.CreateChannel();
                    if (proxy == null)
                    {
                        throw new Exception("Failed creating Features channel.");
                    }

                    Logger.Instance.Trace("OnExcludeCamMicHandler: Invoking GetPolicies...");
                    var policies = proxy.GetPolicies(message.FeatureType, new List<string> { AVScanner.SubTypeExcludedCamMicDetector });
                    if (policies == null)
                    {
                        throw new Exception("Failed invoke the GetPolicies command.");
                    }

                    //Add scanner exclusion
                    AVExcludeScanPacket packet_dir_policy = new AVExcludeScanPacket();
                    // Only the first returned policy is read. An empty list makes ElementAt throw,
                    // and the handler returns false.
                    packet_dir_policy.GetPacket(policies.ElementAt(0));
                    List<AppsMgr.AppExcludeItem> exclusionList = packet_dir_policy.GetCamMicExcluded2();

                    try
                    {
                        // Any existing exclusion for the same path is dropped first, so the new
                        // entry replaces it and is not added as a duplicate.
                        exclusionList.RemoveAll(x => x.Path == _suspectedAppItem.Path);
                    }
                    catch { }

                    int expirationTime = -1;
                    if (selectedItem.Data != null && selectedItem.Data != "-1")
                    {
                        // Data is a count of minutes, added as seconds to the current time_t.
                        // Example: "120" gives now + 7200. A Data of "-1" leaves the expiry at -1.
                        expirationTime = CommonHelper.DateTimeToTimeT(DateTime.Now) + 60 * System.Convert.ToInt32(selectedItem.Data);
                    }

                    AppsMgr.AppExcludeItem item = new AppsMgr.AppExcludeItem(_suspectedAppItem, true, true, expirationTime);
                    exclusionList.Add(item);

                    AVExcludeScanPacket newPackage = new AVExcludeScanPacket();
                    newPackage.subtype = AVScanner.SubTypeExcludedCamMicDetector;
                    newPackage.AddCamMicExcluded2(exclusionList);

                    Logger.Instance.Trace(string.Format("OnExcludeCamMicHandler: Invoking SetPolicies with exclusion for :{0}, Expiration:{1}...", item.Path, item.ExpirationTime));


                    if (proxy.SetPolicies(message.FeatureType, new List<string> { newPackage.ToJson() }))
                    {

                        //Report selection for user
                        if (!string.IsNullOrEmpty(message.DetectionID))
                        {
                            string desc = "";
                            string timeSelectionDesc = ResourceMgr.Instance.GetStringValue("JID_PrivacyShieldExclude", "");
                            // The description and event suffix come from the same Data. Example:
                            // "60" gives 1 hour and "Exclude1Hour". "120" gives "Exclude2Hours".
                            // "90" also gives 1 hour, because of integer division.
                            if (selectedItem.Data == "-1")
                            {
                                timeSelectionDesc = ResourceMgr.Instance.GetStringValue("JID_PrivacyShieldExclude", "");
                                desc = "Exclude";
                            }
                            else
                            {
                                int hours = System.Convert.ToInt32(selectedItem.Data) / 60;
                                if (hours == 1)
                                {
                                    timeSelectionDesc = ResourceMgr.Instance.GetStringValue("JID_PrivacyShieldExclude1Hour", "");
                                    desc = "Exclude1Hour";
                                }
                                else
                                {
                                    timeSelectionDesc = ResourceMgr.Instance.GetTokendStringValue("JID_PrivacyShieldExcludeXHours", new List<string> { hours.ToString() }, "");
                                    desc = string.Format("Exclude{0}Hours", hours);
                                }
                            }

                            // Asks the AV database consumer to attach an Exclude action-history
                            // entry, with a UTC timestamp, to the detection this alert came from.
                            GenericPacket packet2 = new GenericPacket(Database.Type, Database.SubTypeUpdatePacketsWithUserAction, Guid.NewGuid().ToString());
                            packet2.AddValue(Database.DetectionIDsKey, NewtonsoftHelper.SerializesObject(new List<string> { message.DetectionID }));
                            packet2.AddValue(Database.ActionHistoryItemKey, NewtonsoftHelper.SerializesObject(new Jalvivik.ObjectModule.Packets.AVPackets.Reports.ActionHistoryItem() { Text = timeSelectionDesc, ActionTaken = RequestedAction.Exclude, Time = DateTime.Now.ToUniversalTime() }));

                            //Send it
                            ObjectModule.Common.NetHelper.DatabaseStore(FeatureType.AntiVirusFeature, "AVScannerConsumer", packet2.ToJson(), 0);

                            MessagesEvent evt = MessagesEvent.Msg_Security_AlertCamMic_Dismiss;
                            string evtName = CommonHelper.ReplaceFirst(evt.ToString(), "_", desc);
                            Events2.EventsMgr2.PushProductEvent(message.ProductType, EventComponentID.Messages, EventFeatureID.Unknown, evtName);
                        }

                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("MessagesMgr - OnExcludeCamMicHandler error - " + ex.Message, true);
            }

            return false;
        }

        /// <summary>
        /// Applies the user's choice about when to install an update. Install-now records -1 as the
        /// pick time and then starts an update only for PrivacyShield. Other features throw after
        /// the pick time has already been set. Pick-a-time stores Data as a double; the log calls
        /// it hours. Learn-more opens the update's readme as the logged-on user.
        /// </summary>
        private static bool OnAskUpdateTimeHandler(InProductMessageV2 message)
        {
            try
            {
                Logger.Instance.Trace("OnAskUpdateTimeHandler Invoked");

                AskUpdateTimeIPM packet = new AskUpdateTimeIPM();
                packet.GetPacket(message.PrivateData);

                UIItem item = packet.UIItems.FirstOrDefault(x => x.Selected);

                // A packet with no selected item is treated as an error, unlike the other
                // handlers, which treat no selection as a dismissal.
                if (item == null)
                {
                    throw new Exception("Unable to determine user's chooice");
                }

                // The update details travel inside the packet as a JSON string, and they are
                // deserialized before any branch runs, so a bad payload fails all three choices.
                UpdateCheckResponse2 updateResponse = NewtonsoftHelper.DeserializeObject<UpdateCheckResponse2>(packet.UpdateCheckResponse);

                if (item.ID == ActionID.InstallNow)
                {
                    Logger.Instance.Trace("OnAskUpdateTimeHandler - User to selected to install now update '" + updateResponse.DisplayName + "'");

                    updateResponse.SetUserUpdatePickTime(-1);

                    if (message.FeatureType == FeatureType.PrivacyShield)
                    {
                        ManagementConsoleServices.UpdateProductOnly();
                    }
                    else if (message.FeatureType == FeatureType.TrackersBlocker)
                    {
                        throw new Exception(string.Format("Feature {0} cannot be supported since it has no update page", message.FeatureType));
                    }
                    else
                    {
                        throw new Exception(string.Format("Feature {0} is not supported", message.FeatureType));
                    }
                }
                else if (item.ID == ActionID.PickATime)
                {
                    Logger.Instance.Trace("OnAskUpdateTimeHandler - User to selected to install in " + item.Data + " hours the update '" + updateResponse.DisplayName + "'");
                    updateResponse.SetUserUpdatePickTime(Convert.ToDouble(item.Data));
                }
                else if (item.ID == ActionID.LearnMore)
                {
                    Logger.Instance.Trace("OnAskUpdateTimeHandler - User to selected to view the readme of update '" + updateResponse.DisplayName + "'");

                    CommonHelper.OpenURLAsLoggedUser(updateResponse.Readme);
                }
                else
                {
                    throw new Exception(string.Format("Invalid ui element {0}", item.ID));
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("MessagesMgr - OnAskUpdateTimeHandler error - " + ex.Message, true);
            }

            return false;
        }

        /// <summary>
        /// Handles the scheduled-scan report popup by processing each selected item in order.
        /// Dismiss and don't-show-next-time report events, and don't-show also rewrites the
        /// feature's scheduler policy. View-report opens the matching report in the console. No
        /// selection returns true, and an exception stops the loop and returns false.
        /// </summary>
        private static bool OnShowScanReportHandler(InProductMessageV2 message)
        {
            try
            {
                Logger.Instance.Trace("OnShowScanReportHandler Invoked: " + NewtonsoftHelper.SerializesObject(message));

                ShowScanReportIPM packet = new ShowScanReportIPM(message.PrivateData);

                List<UIItem> selectedItems = packet.UIItems.FindAll(x => x.Selected);

                if (selectedItems == null
                    || selectedItems?.Count == 0)
                {
                    Logger.Instance.Trace("OnShowScanReportHandler: User has selected to continue recieving alerts:" + message.PrivateData);
                    return true;
                }

                string evtName = "";
                foreach (UIItem item in selectedItems)
                {
                    evtName = "";
                    if (item.ID == ActionID.Dismiss)
                    {
                        Logger.Instance.Trace(string.Format("OnShowScanReportHandler: FeatureType:{0}, User clicked 'Dismiss'", packet.FeatureType));

                        // Two underscore replacements build the name. For Duplicates and Dismiss,
                        // "Msg_Tuneup_ScheduledScanMissed" becomes
                        // "MsgDuplicatesTuneup_ScheduledScanMissed" and then
                        // "MsgDuplicatesTuneupDismissScheduledScanMissed".
                        evtName = CommonHelper.ReplaceFirst(MessagesEvent.Msg_Tuneup_ScheduledScanMissed.ToString(), "_", message.FeatureType.ToString());
                        evtName = CommonHelper.ReplaceFirst(evtName, "_", "Dismiss");

                        if (!string.IsNullOrEmpty(evtName))
                        {
                            Events2.EventsMgr2.PushProductEvent(message.ProductType, EventComponentID.Messages, EventFeatureID.Unknown, evtName);
                        }
                    }
                    else if (item.ID == ActionID.DontShowNextTime)
                    {
                        Logger.Instance.Trace(string.Format("OnShowScanReportHandler: FeatureType:{0}, User clicked 'Don't show next time'", packet.FeatureType));

                        string subType = "";
                        evtName = CommonHelper.ReplaceFirst(MessagesEvent.Msg_Tuneup_ScheduledScanMissed.ToString(), "_", message.FeatureType.ToString());
                        evtName = CommonHelper.ReplaceFirst(evtName, "_", "DontShowNextTime");

                        // The scheduler subtype depends on the feature. Any other feature leaves
                        // subType empty, and the policy lookup below then decides whether the
                        // handler fails.
                        if (message.FeatureType == FeatureType.VulnerabilityFeature
                            || message.FeatureType == FeatureType.SoftwareUpdater)
                        {
                            subType = Tuneup.SubTypeVulnerabilityScheduler;
                        }
                        else if (message.FeatureType == FeatureType.Duplicates
                            || message.FeatureType == FeatureType.OptimizerPro)
                        {
                            subType = Tuneup.SubTypeTuneupScheduler;
                        }
                        else if (message.FeatureType == FeatureType.AntiVirusFeature)
                        {
                            subType = AVScanner.SubTypeFullScanScheduledTask;
                        }

                        if (!string.IsNullOrEmpty(evtName))
                        {
                            Events2.EventsMgr2.PushProductEvent(message.ProductType, EventComponentID.Messages, EventFeatureID.Unknown, evtName);
                        }


                        List<string> policies = Policies.GetPolicies(message.FeatureType, new List<string> { subType });
                        if (policies == null
                            || policies?.Count == 0)
                        {
                            throw new Exception(string.Format("Failed to get task policy, feature:{0}, subTYpe:{1}", message.FeatureType, subType));
                        }

                        var scanSchedulerPackage = ObjectModule.TaskSchedular.TaskSchedularSetting.GetTaskFromPolicies(policies, subType);
             

                        if (string.IsNullOrEmpty(scanSchedulerPackage.type))
                        {
                            throw new Exception("Failed to load task object of: " + NewtonsoftHelper.SerializesObject(policies));
                        }

                        // Items reaching this loop were filtered on Selected, so this stores false
                        // and turns off the notify-on-issues setting of the scheduled task.
                        scanSchedulerPackage.NotifyUserIfIssuesFound = !item.Selected;

                        Policies.SetPolicies(message.FeatureType, new List<string> { scanSchedulerPackage.ToJson() });
                    }
                    else if (item.ID == ActionID.ViewScanReport)
                    {
                        Logger.Instance.Trace(string.Format("OnShowScanReport: FeatureType:{0}, User clicked 'View Scan report'", packet.FeatureType));

                        evtName = CommonHelper.ReplaceFirst(MessagesEvent.Msg_Tuneup_ScheduledScanMissed.ToString(), "_", message.FeatureType.ToString());
                        evtName = CommonHelper.ReplaceFirst(evtName, "_", "ViewReport");

                        // OptimizerPro and SoftwareUpdater each share a report view with a sibling
                        // feature, and the boolean argument tells which of the two is meant. Any
                        // other feature throws and returns false.
                        if (message.FeatureType == FeatureType.Duplicates
                            || message.FeatureType == FeatureType.OptimizerPro)
                        {
                            ManagementConsoleServices.ShowPerformanceReport(message.ID, message.FeatureType == FeatureType.OptimizerPro);
                        }
                        else if (message.FeatureType == FeatureType.VulnerabilityFeature
                            || message.FeatureType == FeatureType.SoftwareUpdater)
                        {
                            ManagementConsoleServices.ShowVulnerabilityReport(message.ID, message.FeatureType == FeatureType.SoftwareUpdater);
                        }
                        else if (message.FeatureType == FeatureType.AntiVirusFeature)
                        {
                            ManagementConsoleServices.ShowAVScanReport(message.ID, FeatureType.AntiVirusFeature.ToString());
                        }
                        else
                        {
                            throw new Exception("Unsupported featureType:" + NewtonsoftHelper.SerializesObject(message));
                        }

                        if (!string.IsNullOrEmpty(evtName))
                        {
                            Events2.EventsMgr2.PushProductEvent(message.ProductType, EventComponentID.Messages, EventFeatureID.Unknown, evtName);
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("MessagesMgr OnShowScanReportHandler - Error:" + ex.Message, true);
            }

            return false;
        }

        /// <summary>
        /// Handles the protection-off popup. Dismiss and don't-show-next-time report events, and
        /// don't-show also stores a per-feature flag in ProtectionStatusAlerter. Enable-protection
        /// switches the feature on over the named-pipe channel. A failed switch is only logged, and
        /// the handler still returns true.
        /// </summary>
        private static bool OnShowEnableProtectionHandler(InProductMessageV2 message)
        {
            try
            {
                Logger.Instance.Trace("OnShowEnableProtectionHandler Invoked: " + NewtonsoftHelper.SerializesObject(message));

                ShowEnableProtectionIPM packet = new ShowEnableProtectionIPM(message.PrivateData);

                List<UIItem> selectedItems = packet.UIItems.FindAll(x => x.Selected);

                if (selectedItems == null
                    || selectedItems?.Count == 0)
                {
                    Logger.Instance.Trace("OnShowEnableProtectionHandler: User has selected to continue recieving alerts:" + message.PrivateData);
                    return true;
                }

                string evtName = "";
                foreach (UIItem item in selectedItems)
                {
                    evtName = "";
                    if (item.ID == ActionID.Dismiss)
                    {
                        Logger.Instance.Trace(string.Format("OnShowEnableProtectionHandler: FeatureType:{0}, User clicked 'Dismiss'", packet.FeatureType));

                        // For AntiVirusFeature, this turns "Msg_Security_ProtectionOFF" into
                        // "MsgAntiVirusFeatureSecurity_ProtectionOFF" and then
                        // "MsgAntiVirusFeatureSecurityDismissProtectionOFF".
                        evtName = CommonHelper.ReplaceFirst(MessagesEvent.Msg_Security_ProtectionOFF.ToString(), "_", message.FeatureType.ToString());
                        evtName = CommonHelper.ReplaceFirst(evtName, "_", "Dismiss");

                        if (!string.IsNullOrEmpty(evtName))
                        {
                            Events2.EventsMgr2.PushProductEvent(message.ProductType, EventComponentID.Messages, EventFeatureID.Unknown, evtName);
                        }
                    }
                    else if (item.ID == ActionID.DontShowNextTime)
                    {
                        Logger.Instance.Trace(string.Format("OnShowEnableProtectionHandler: FeatureType:{0}, User clicked 'Don't show next time'", packet.FeatureType));

                        evtName = CommonHelper.ReplaceFirst(MessagesEvent.Msg_Security_ProtectionOFF.ToString(), "_", message.FeatureType.ToString());
                        evtName = CommonHelper.ReplaceFirst(evtName, "_", "DontShowNextTime");
                        if (!string.IsNullOrEmpty(evtName))
                        {
                            Events2.EventsMgr2.PushProductEvent(message.ProductType, EventComponentID.Messages, EventFeatureID.Unknown, evtName);
                        }

                        ProtectionStatusAlerter.SetDontShowNextTime(message.FeatureType, true);
                    }
                    else if (item.ID == ActionID.EnableProtection)
                    {
                        Logger.Instance.Trace(string.Format("OnShowEnableProtectionHandler: FeatureType:{0}, User clicked 'Enable Protection'", packet.FeatureType));

                        evtName = CommonHelper.ReplaceFirst(MessagesEvent.Msg_Security_ProtectionOFF.ToString(), "_", message.FeatureType.ToString());
                        evtName = CommonHelper.ReplaceFirst(evtName, "_", "EnableProtection");


                        Logger.Instance.Trace("OnShowEnableProtectionHandler: Openning a channel to the CC now...");

                        using (ChannelFactory<IFeaturesService> factory = new ChannelFactory<IFeaturesService>(
                                                                    new NetNamedPipeBinding("NetPipeBindingControlCenter"),
                                                                    new EndpointAddress("net.pipe://localhost/Jalvivik.ControlCenter.Net/FeaturesService")))
                        {
                            factory.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());

                            IFeaturesService proxy = factory.CreateChannel();
                            if (proxy == null)
                            {
                                throw new Exception("Failed creating Features channel.");
                            }

                            Logger.Instance.Trace("OnShowEnableProtectionHandler: Invoking SetProtectionStatus...");

                            // The result of SetProtectionStatus only sets the log level. The event
                            // below is pushed either way.
                            bool ret_ = proxy.SetProtectionStatus(message.FeatureType, Protection.On);
                            Logger.Instance.Write(ret_ ? LogTag.Trace : LogTag.Error, string.Format("OnShowEnableProtectionHandler: SetProtectionStatus ret:{0}", ret_));
                        }

                        if (!string.IsNullOrEmpty(evtName))
                        {
                            Events2.EventsMgr2.PushProductEvent(message.ProductType, EventComponentID.Messages, EventFeatureID.Unknown, evtName);
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("MessagesMgr OnShowEnableProtectionHandler - Error:" + ex.Message, true);
            }

            return false;
        }

        /// <summary>
        /// Handles the VPN network-detection popup. Enable-protection, trust-network and
        /// don't-show-next-time each return their own result as soon as they finish. An exception
        /// in one of them is logged and the loop moves on to the next selected item. A selection
        /// made only of Dismiss, or with no item that succeeds, ends with false.
        /// </summary>
        private static bool OnNetDetectorActionHandler(InProductMessageV2 message)
        {
            try
            {
                Logger.Instance.Trace("OnNetDetectorActionHandler Invoked: " + NewtonsoftHelper.SerializesObject(message));

                VPNNetDetectIPM vpnIPM = new VPNNetDetectIPM(message.PrivateData);

                List<UIItem> selectedItems = vpnIPM.UIItems.FindAll(x => x.Selected);
                foreach (UIItem item in selectedItems)
                {
                    if (item.ID == ActionID.Dismiss)
                    {
                        Logger.Instance.Trace(string.Format("OnNetDetectorActionHandler: FeatureType:{0}, User clicked 'Dismiss'", message.FeatureType));

                        string evtName = CommonHelper.ReplaceFirst(MessagesEvent.Msg_Security_ProtectionOFF.ToString(), "_", message.FeatureType.ToString());
                        evtName = CommonHelper.ReplaceFirst(evtName, "_", "Dismiss");
                        Events2.EventsMgr2.PushProductEvent(message.ProductType, EventComponentID.Messages, EventFeatureID.Unknown, evtName);
                    }
                    else if (item.ID == ActionID.EnableProtection)
                    {
                        try
                        {
                            // The network id is only logged on this path. The scan request is
                            // built from the VPN settings policy and the popup's channel id.
                            string networkID = vpnIPM.GetValue("ID", "");

                            Logger.Instance.Trace("OnNetDetectorActionHandler: User has selected to turn on the VPN:" + networkID);

                            using (ChannelFactory<IFeaturesService> factory = new ChannelFactory<IFeaturesService>(
                                new NetNamedPipeBinding("NetPipeBindingControlCenter"),
                                new EndpointAddress("net.pipe://localhost/Jalvivik.ControlCenter.Net/FeaturesService")))
                            {
                                factory.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());

                                IFeaturesService proxy = factory.CreateChannel();
                                if (proxy == null)
                                {
                                    throw new Exception("Failed creating Features channel.");
                                }

                                Logger.Instance.Trace("OnNetDetectorActionHandler: Invoking GetPolicies...");
                                var policies = proxy.GetPolicies(message.FeatureType, new List<string> { Protocol.VPN.SubTypeVPNSettings });
                                if (policies == null
                                    || policies.Count == 0)
                                {
                                    throw new Exception("Failed invoke the GetPolicies command.");
                                }

                                ObjectModule.VPN.VPNSettingsPolicyPacket counsumerData = new ObjectModule.VPN.VPNSettingsPolicyPacket(policies.ElementAt(0));

                                string channelID = vpnIPM.channelid;
                                VPNScanRequestPacket scanRequest = new VPNScanRequestPacket(Protocol.RequestedByIPMAction, channelID);
                                // The scan request takes the recommended location from the current
                                // VPN settings, and the scan runs on the channel id stored in
                                // those settings.
                                scanRequest.Location = counsumerData.RecommendedLocation;

                                Logger.Instance.Trace("OnNetDetectorActionHandler: Invoking ScanNowSync...");
                                return proxy.ScanNowSync(FeatureType.VPNFeature, counsumerData.channelid, scanRequest.ToJson()).ResultOk;
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Instance.Error("MessagesMgr OnNetDetectorActionHandler - Error:" + ex.Message, true);
                            continue;
                        }
                    }
                    else if (item.ID == ActionID.Exclude)
                    {
                        try
                        {
                            string networkID = vpnIPM.GetValue("ID", "");
                            
                            Logger.Instance.Trace("OnNetDetectorActionHandler: User has selected to trust network:" + networkID);

                            string evtName = CommonHelper.ReplaceFirst(MessagesEvent.Msg_Security_ProtectionOFF.ToString(), "_", message.FeatureType.ToString());
                            evtName = CommonHelper.ReplaceFirst(evtName, "_", "TrustNetwork");
                            Events2.EventsMgr2.PushProductEvent(message.ProductType, EventComponentID.Messages, EventFeatureID.Unknown, evtName);

                            using (ChannelFactory<IFeaturesService> factory = new ChannelFactory<IFeaturesService>(
                                new NetNamedPipeBinding("NetPipeBindingControlCenter"),
                                new EndpointAddress("net.pipe://localhost/Jalvivik.ControlCenter.Net/FeaturesService")))
                            {
                                factory.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());

                                IFeaturesService proxy = factory.CreateChannel();
                                if (proxy == null)
                                {
                                    throw new Exception("Failed creating Features channel.");
                                }

                                Logger.Instance.Trace("OnNetDetectorActionHandler: Invoking GetPolicies...");
                                var policies = proxy.GetPolicies(message.FeatureType, new List<string> { Protocol.VPN.SubTypeTrustedNetworks });
                                if (policies == null)
                                {
                                    throw new Exception("Failed invoke the GetPolicies command.");
                                }

                                GenericPacket policyPacket = new GenericPacket(policies.ElementAt(0));
                                List<ObjectModule.VPN.TrustedNetworkItem> trustedNetowrks = NewtonsoftHelper.DeserializeObject<List<ObjectModule.VPN.TrustedNetworkItem>>(policyPacket.GetStored(Protocol.VPN.SubTypeTrustedNetworks));

                                // Any trusted entry with the same id, compared case-insensitively,
                                // is removed first, so trusting the same network again replaces
                                // the old entry.
                                trustedNetowrks.RemoveAll(x => x.ID.ToLower() == networkID.ToLower());

                                List<ObjectModule.VPN.TrustedNetworkItem> retItems = trustedNetowrks.Where(x => x.DisplayName.ToLower() == vpnIPM.GetValue("AdapaterName", "").ToLower()).ToList();

                                int suggestedAliasIndex = -1;
                                if (retItems != null
                                    && retItems?.Count > 0)
                                {
                                    // Finds the smallest i ≥ 1 such that no display name ends in "
                                    // (i)" and no name equals the adapter name plus " (i)".
                                    // Example: with "Home" and "Home (1)", i = 1 is taken, so the
                                    // new entry becomes "Home (2)". A suffix on any other network,
                                    // such as "Office (1)", also rules out that i. The loop ends
                                    // because the list is finite.
                                    for (int i = 1; ; ++i)
                                    {
                                       
                                        if (!trustedNetowrks.Where(x => x.DisplayName.ToLower().EndsWith(string.Format(" ({0})", i).ToLower())).Any())
                                        {
                                            string suggestedDisplayName = vpnIPM.GetValue("AdapaterName", "") + string.Format(" ({0})", i);

                                            if (!trustedNetowrks.Where(x => x.DisplayName.ToLower() == suggestedDisplayName.ToLower()).Any())
                                            {
                                                suggestedAliasIndex = i;

                                                Logger.Instance.Warn("OnNetDetectorActionHandler: Trusted network item with the name: " + vpnIPM.GetValue("AdapaterName", "") + " already exists, will set display name of the new item to:" + suggestedDisplayName, true);

                                                break;
                                            }
                                        }
                                    }
                                }


                                // The new entry is always marked as a public-category network. Its
                                // ssid is the adapter name, its bssid the adapter MAC, and its
                                // profile type and password strength come from the popup's integer
                                // values, defaulting to 0.
                                trustedNetowrks.Add(new ObjectModule.VPN.TrustedNetworkItem
                                {
                                    ID = networkID,
                                    DisplayName = suggestedAliasIndex == -1 ? vpnIPM.GetValue("AdapaterName", "") : vpnIPM.GetValue("AdapaterName", "") + string.Format(" ({0})", suggestedAliasIndex),
                                    ssid = vpnIPM.GetValue("AdapaterName", ""),
                                    bssid = vpnIPM.GetValue("AdapaterMacAddress", ""),
                                    profileType = (ObjectModule.VPN.NetworkProfileType)vpnIPM.GetIntValue("AdapaterProfileType", 0),
                                    networkCategory = ObjectModule.VPN.NetworkCategoryType.NetworkCategoryPublic,
                                    passwordStrength = (ObjectModule.VPN.PasswordStrength)vpnIPM.GetIntValue("passwordStrength", 0)
                                });

                                policyPacket.Store(Protocol.VPN.SubTypeTrustedNetworks, NewtonsoftHelper.SerializesObject(trustedNetowrks));

                                Logger.Instance.Trace("OnNetDetectorActionHandler: Invoking SetPolicies with exclusion for trusted network:" + networkID);

                                bool ret = proxy.SetPolicies(message.FeatureType, new List<string> { policyPacket.ToJson() });
                                
                                if (ret)
                                {
                                    // Only after the policy is saved, a high-priority packet tells
                                    // the control center that the network was trusted from the
                                    // popup, with the adapter name, a time_t creation time and a
                                    // true flag.
                                    GenericPacket requestPacket = new GenericPacket(Protocol.VPN.Type, Protocol.VPN.SubTypeVPNAddedToTrustedFromIPM, vpnIPM.channelid);
                                    requestPacket.Priority = Protocol.Priority.High;

                                    //Add request paramters
                                    requestPacket.AddValue("AdapaterName", vpnIPM.GetValue("AdapaterName", ""));
                                    requestPacket.AddIntValue("CreationTime", CommonHelper.DateTimeToTimeT(DateTime.Now));
                                    requestPacket.AddBooleanValue("Val", true);

                                    //Send 
                                    requestPacket.WriteOnceW(SMQueues.ControlCenterHighQueueName, SMQueues.ControlCenterHighQueueSizeBytes, vpnIPM.channelid);
                                }

                                return ret;
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Instance.Error("MessagesMgr OnNetDetectorActionHandler - Error:" + ex.Message, true);
                            continue;
                        }
                    }
                    else if (item.ID == ActionID.DontShowNextTime)
                    {
                        try
                        {
                            string networkID = vpnIPM.GetValue("ID", "");
                            Logger.Instance.Trace("OnNetDetectorActionHandler: User has selected to DontShowNextTime:" + networkID);
                            string evtName = CommonHelper.ReplaceFirst(MessagesEvent.Msg_Security_ProtectionOFF.ToString(), "_", message.FeatureType.ToString());
                            evtName = CommonHelper.ReplaceFirst(evtName, "_", "DontShowNextTime");
                            Events2.EventsMgr2.PushProductEvent(message.ProductType, EventComponentID.Messages, EventFeatureID.Unknown, evtName);

                            using (ChannelFactory<IFeaturesService> factory = new ChannelFactory<IFeaturesService>(
                                new NetNamedPipeBinding("NetPipeBindingControlCenter"),
                                new EndpointAddress("net.pipe://localhost/Jalvivik.ControlCenter.Net/FeaturesService")))
                            {
                                factory.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());

                                IFeaturesService proxy = factory.CreateChannel();
                                if (proxy == null)
                                {
                                    throw new Exception("Failed creating Features channel.");
                                }

                                Logger.Instance.Trace("OnNetDetectorActionHandler: Invoking SetProtectionStatus...");

                                // The popup's don't-show-next-time choice switches the feature's
                                // protection off through the service, and its result becomes the
                                // handler's return value.
                                bool ret_ = proxy.SetProtectionStatus(message.FeatureType, Protection.Off);
                                Logger.Instance.Write(ret_ ? LogTag.Trace : LogTag.Error, string.Format("OnShowEnableProtectionHandler: SetProtectionStatus ret:{0}", ret_));

                                return ret_;
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Instance.Error("MessagesMgr OnNetDetectorActionHandler - Error:" + ex.Message, true);
                        }
                    }
                }

                Logger.Instance.Trace("OnNetDetectorActionHandler: User has selected: " + NewtonsoftHelper.SerializesObject(selectedItems));
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("MessagesMgr OnNetDetectorActionHandler - Error:" + ex.Message, false);
            }

            return false;
        }

        /// <summary>
        /// Handles tray and modal notifications. It reports the interaction to the WSA bridge and,
        /// when the URL button was chosen, may add a subscription-refresh notification and open the
        /// console for a cloud-renew message. It returns true unless something throws.
        /// </summary>
        private static bool OnShowTrayModalNotificationHandler (InProductMessageV2 message)
        {
            try
            {
                NotificationIPM _packet = new NotificationIPM();
                _packet.GetPacket(message.PrivateData);

                EventType type = message.EventType;

                bool urlItemSelected = false;
                UIItem urlItem = _packet.UIItems.FirstOrDefault(x => x.ID == ActionID.UrlButtonAction);//{ "ID":10,"text":"Open Page"}
                if (urlItem != null)
                {
                    urlItemSelected = urlItem.Selected;
                }

                bool dismissItemSelected = false;
                UIItem dismissItem = _packet.UIItems.FirstOrDefault(x => x.ID == ActionID.Dismiss);//"ID":0,"text":"Dismiss"}
                if (dismissItem != null)
                {
                    dismissItemSelected = dismissItem.Selected;
                }


                WSAEventLocation location = message.EventType == EventType.ShowTrayIPM ? WSAEventLocation.Tray : WSAEventLocation.Modal;
                EventAction action = EventAction.Clicked;
                // Dismissed is used only when Dismiss is selected and the URL button is not. Every
                // other combination, including no selection, counts as Clicked.
                if(urlItemSelected)
                {
                    action = EventAction.Clicked;
                }
                else if(dismissItemSelected)
                {
                    action = EventAction.Dismissed;
                }
                else
                {
                    action = EventAction.Clicked;
                }

                Logger.Instance.Trace(string.Format("MessagesMgr OnShowTrayModalNotificationHandler - Sending WSA {0} Event:{1}, Campaign_id:{2}, Transactional:{3}", location, action, message.ID, message.Transactional));
                // The message ID is sent as the campaign id, with the current time as a time_t and
                // the message's transactional flag.
                Marshaling.WSABridgeAPIs.SendIPMInteractionEvent(message.ID, location.ToString(), CommonHelper.DateTimeToTimeT(DateTime.Now), message.Transactional, action.ToString(), true);

                //Report
                if (dismissItemSelected)
                {
                    // For a tray message, "Msg_TrayModal_Dismiss" becomes
                    // "MsgTrayTrayModal_Dismiss" and then "MsgTrayTrayModalDismissDismiss".
                    string evtName = CommonHelper.ReplaceFirst(MessagesEvent.Msg_TrayModal_Dismiss.ToString(), "_", type == EventType.ShowModalIPM ? WSAEventLocation.Modal.ToString() : WSAEventLocation.Tray.ToString());
                    evtName = CommonHelper.ReplaceFirst(evtName, "_", "Dismiss");

                    Events2.EventsMgr2.PushProductEvent(message.ProductType, EventComponentID.Messages, EventFeatureID.Unknown, evtName);
                }
                else if (urlItemSelected)
                {
                    string evtName = CommonHelper.ReplaceFirst(MessagesEvent.Msg_TrayModal_Dismiss.ToString(), "_", type == EventType.ShowModalIPM ? WSAEventLocation.Modal.ToString() : WSAEventLocation.Tray.ToString());
                    evtName = CommonHelper.ReplaceFirst(evtName, "_", "OpenURL");
                    Events2.EventsMgr2.PushProductEvent(message.ProductType, EventComponentID.Messages, EventFeatureID.Unknown, evtName);

                    if (LocalConfig.SupportRefreshSubscriptionWTPIPM)
                    {
                        Logger.Instance.Trace("MessagesMgr OnShowTrayModalNotificationHandler - Is this WTP Renew IPM ? message:" + NewtonsoftHelper.SerializesObject(message));
                        if (message.IsCloudRenewMessage)
                        {
                            Logger.Instance.Warn("MessagesMgr OnShowTrayModalNotificationHandler - Yes, This WTP Renew IPM, adding the refresh subscription notification to the notification center.");

                            // The notification reflects the suite's AM feature, read from the
                            // entitlement, and replaces any matching entry in the notification
                            // center. A security-status change request is sent only when a
                            // notification was built.
                            ReportLineNotificationCenter notification = ObjectModule.NotificationCenter.NotificationBuilder.WTPIPMMessages.GetRefreshSubscriptionNotification(message.ProductType, message.FeatureType, false, message.Severity, EntitlementMgr.GetFeature(ProductType.SuiteProduct, EntitlementComp.AM, "MessagesMgrV2OnShowTrayModalNotificationButtonClicked", false));
                            if (notification != null)
                            {
                                ObjectModule.NotificationCenter.NotificationCenter.Instance.Update(notification, true);

                                GenericPacket packet = new GenericPacket(Protocol.ControlCenter.Type, Generic.SubTypeRequestSecurityStatusChange, Guid.NewGuid().ToString());
                                packet.WriteOnceW(SMQueues.ControlCenterHighQueueName, SMQueues.ControlCenterHighQueueSizeBytes, packet.channelid);
                            }

                            // The console is started on a background task after a three-second
                            // pause, so this handler returns without waiting for it.
                            Task task = new Task(() =>
                            {   //Lets Wait 3 seconds before invoking consoles app open
                                Thread.Sleep(3 * 1000);

                                //launch security app
                                string toolName = Path.Combine(Directories.GetSuiteInstallFolder(), GlobalVar.MangementConsoleName);

                                //showing NC
                                int exitCode;
                                // toolName is already a full path. When it is rooted, Path.Combine
                                // returns it unchanged, so the install folder is not added twice.
                                ProcessHelper.ExecuteAsLoggedUserEx(Path.Combine(Directories.GetSuiteInstallFolder(), toolName), "", 0, out exitCode, withWindow: true);
                            });

                            task.Start();
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("MessagesMgr OnShowTrayModalNotificationHandler - Error:" + ex.Message, true);
            }

            return false;
        }

        #endregion
    }
}
