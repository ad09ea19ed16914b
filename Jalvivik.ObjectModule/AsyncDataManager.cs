/*
 * Maps channel ids to AsyncData objects so that a producer can hand strings to a consumer waiting
 * on the same channel. Create registers an object, Add appends data and can signal the event, and
 * TryGetValue looks an entry up. Remove and Destroy clear the lists and close the events. Every
 * dictionary access takes lock(this), and each method logs and swallows exceptions, returning
 * false or null instead.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Jalvivik.ObjectModule
{
    public class AsyncDataManager
    {
        readonly Dictionary<string, AsyncData> _asyncHandlerData = new Dictionary<string, AsyncData>();

        /// <summary>
        /// Dictionary.Add throws on a ChannelID that is already present or null. The catch turns
        /// that into false and keeps the first registration.
        /// </summary>
        public bool Create(AsyncData asyncData)
        {
            try
            {
                if (asyncData == null)
                    return false;

                lock (this)
                {
                    _asyncHandlerData.Add(asyncData.ChannelID, asyncData);
                }
                return true;
            }
            catch (Exception e)
            {
                Jalvivik.Common.Logger.Instance.Error("Error - " + e.Message, false);
            }
            return false;
        }

        /// <summary>
        /// Returns null for an empty id or an unknown channel.
        /// </summary>
        public AsyncData TryGetValue(string channelID)
        {
            AsyncData asyncData = null;
            try
            {
                if (string.IsNullOrEmpty(channelID))
                    return asyncData;

                lock (this)
                {
                    _asyncHandlerData.TryGetValue(channelID, out asyncData);
                }
            }
            catch (Exception e)
            {
                Jalvivik.Common.Logger.Instance.Error("Error - " + e.Message, false);
            }
            return asyncData;
        }


        /// <summary>
        /// Data accumulates across calls, and only a call with ready true sets the event. For
        /// example, after Add(id,"a",false) and then Add(id,"b",true), the woken waiter finds
        /// ["a","b"]. Returns false for an unknown channel, and a null id throws inside TryGetValue
        /// and is logged.
        /// </summary>
        public bool Add(string channelID, string data, bool ready)
        {
            try
            {
                lock (this)
                {
                    AsyncData asyncData;
                    _asyncHandlerData.TryGetValue(channelID, out asyncData);

                    if (asyncData == null)
                        return false;

                    asyncData.ListData.Add(data);

                    if (ready)
                        asyncData.AutoResetEvent.Set();
                }
                return true;
            }
            catch (Exception e)
            {
                Jalvivik.Common.Logger.Instance.Error("Error - " + e.Message, false);
            }
            return false;
        }

        /// <summary>
        /// Clears the list, then closes and disposes the event before dropping the entry. Errors
        /// from the event are ignored, so the entry is still removed.
        /// </summary>
        public bool Remove(string channelID)
        {
            try
            {
                lock (this)
                {
                    AsyncData asyncData;
                    _asyncHandlerData.TryGetValue(channelID, out asyncData);

                    if (asyncData == null)
                        return false;

                    asyncData?.ListData?.Clear();
                    try
                    {
                        asyncData.AutoResetEvent.Close();
                    }
                    catch (Exception){ }

                    try
                    {
                        asyncData.AutoResetEvent.Dispose();
                    }
                    catch (Exception){ }
                        
                    _asyncHandlerData.Remove(channelID);
                }
                return true;
            }
            catch (Exception e)
            {
                Jalvivik.Common.Logger.Instance.Error("Error - " + e.Message, false);
            }
            return false;
        }

        /// <summary>
        /// Closes every event and clears every list, then empties the map; for an entry whose event
        /// or list is null, that step is skipped.
        /// </summary>
        public bool Destroy()
        {
            try
            {
                lock (this)
                {
                    foreach (var item in _asyncHandlerData)
                    {
                        try
                        {
                            if (item.Value.AutoResetEvent!= null)
                                item.Value.AutoResetEvent.Close(); 
                        }
                        catch (Exception) { }

                        if (item.Value.ListData != null)
                            item.Value.ListData.Clear();

                    }

                    _asyncHandlerData.Clear();
                }
                return true;
            }
            catch (Exception e)
            {
                Jalvivik.Common.Logger.Instance.Error("Error - " + e.Message, false);
            }

            return false;
        }
    }
}
