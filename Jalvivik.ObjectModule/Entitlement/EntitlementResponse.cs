using System;
using System.Collections.Generic;
using System.Linq;
using Jalvivik.Common;

namespace Jalvivik.ObjectModule.Entitlement
{
	/// <summary>
    /// When sending request, the response will be as json message
	/// followed with mapped response class on client side
	/// which containes all features and if product is activated
	/// </summary>
	public class EntitlementResponse
	{
	    /// <summary>
		/// If response wa success - parsed and filled correctly
		/// </summary>
	    public bool IsSuccess;
		/// <summary>
		/// If user with given email has Vsa product activated
		/// </summary>
		public bool IsActivated;
		/// <summary>
		/// Timestamp of server date. This time is later used for seats management
		/// </summary>
		public DateTime ServerTime;
		/// <summary>
		/// If error occured with sent request this variable is set.
		/// </summary>
		public String Error;
		/// <summary>
		/// Only if activation failed for some reason (no activation or missing features)
		/// we get this url so we can open it and continue with product activation
		/// </summary>
		public string AddNewLicenseUrl;
		/// <summary>
		/// Contains all the features with all the information for them
		/// </summary>
		public Dictionary<EntitlementComp, EntitlementFeature> Features;

		/// <summary>
		/// Reset entire object to its start values
		/// </summary>
		public void Reset()
        {
            lock (this)
            {
                IsSuccess = IsActivated = false;
                Error = String.Empty;
                // MinValue stands for no server time received.
                ServerTime = DateTime.MinValue;
                if (Features != null)
                {
                    // Clearing first also empties the old map for any caller still holding a
                    // reference to it.
                    Features.Clear();
                }
                Features = new Dictionary<EntitlementComp, EntitlementFeature>();
            }
        }

        /// <summary>
        /// Serialize this response to json and return it
        /// </summary>
        public String ToJson()
        {
            lock (this)
            {
                return NewtonsoftHelper.SerializesObject(this);
            }
        }

        public EntitlementResponse()
        {
            Reset();
        }

		/// <summary>
		/// Get reeturned response from a server and deserialize it to this object
		/// </summary>
		public EntitlementResponse(string json)
        {
            EntitlementResponse response = null;
            // Deserializes into a separate instance and copies its values into this one, because a
            // constructor cannot replace the object it is building.
            lock (this)
            {
                response = NewtonsoftHelper.DeserializeObject<EntitlementResponse>(json, true, false);
                if (response != null)
                {
                    IsSuccess = response.IsSuccess;
                    IsActivated = response.IsActivated;
                    ServerTime = response.ServerTime;
                    Error = response.Error;
                    // Copies the dictionary, so this instance owns its own feature map rather than
                    // sharing the deserialized one.
                    Features = new Dictionary<EntitlementComp, EntitlementFeature>(response.Features);
                }
            }

            // Null means the json could not be turned into a response; this object then falls back
            // to the defaults. Reset takes its own lock, so it is called outside this one.
            if(response == null)
                Reset();
        }

        /// <summary>
        /// Get entitlement feature for given entitlement component
        /// </summary>
        public EntitlementFeature GetFeature(EntitlementComp component)
        {
            lock (this)
            {
                EntitlementFeature feature = null;
                try
                {
                    // A missing component leaves feature null, so callers must handle a null
                    // result as well as a logged warning.
                    Features.TryGetValue(component, out feature);
                    if (feature == null)
                    {
                        Logger.Instance.Warn(String.Format("GetFeatureValue - Component {0} is not present in feature list.", component.ToString()), false);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error(String.Format("GetFeatureValue Error _getValue - {0}, cmp: {1}", ex.Message, component.ToString()), false);
                }
                return feature;
            }
        }

        /// <summary>
        /// Renew action container - used on the server to know 
        /// what is next action and which url should open
        /// when user input message response
        /// </summary>
        public class EntitlementAction
        {
	        public enum Action
	        {
		        /// <summary>
		        /// If action is to show timeout message we set it as invalid action
		        /// </summary>
		        Invalid,
		        /// <summary>
		        /// Action type for Activation
		        /// </summary>
		        Activation,
		        /// <summary>
		        /// Action type for Renewal
		        /// </summary>
		        Renew,
		        /// <summary>
		        /// Action type for Buying
		        /// </summary>
                Buy,
                /// <summary>
                /// Action type for Add New activation license
                /// </summary>
		        AddNew,
                /// <summary>
                /// Action type for the Navigate To License Page
                /// </summary>
                NavigateToSubscriptionPage
	        }

            private static string _entActionMark = "EntSysAction_";
	        public static string EntActionMark
	        {
		        get
		        {
                    return _entActionMark;
		        }
                // The mark is static and shared by all callers; changing it means ids created
                // earlier no longer pass IsSystem.
                set
                {
                    _entActionMark = value;
                }
	        }

            /// <summary>
            /// Action object - id, action and url to open
            /// </summary>
            public class ActionObject
            {
                public Action action;
                public String url;
            }

            /// <summary>
            /// All reads and writes of _ids go through this one lock, since the registry is static
            /// and used from several threads.
            /// </summary>
            private static Object _locker = new Object();
            private static Dictionary<String, ActionObject> _ids = new Dictionary<String, ActionObject>();

            /// <summary>
            /// Add new action
            /// </summary>
            public static String Add(String url, Action act)
            {
                try
                {
                    lock (_locker)
                    {
                        // The id is the mark followed by a new Guid, so IsSystem can recognise it
                        // by prefix. The Guid keeps ids unique, so Add should not hit a duplicate
                        // key.
                        var id = EntActionMark + Guid.NewGuid();
                        _ids.Add(id, new ActionObject{action = act, url= url});
                        return id;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("EntitlementAction Add Error - " + ex.Message, false);
                }
                // An empty id means the action was not registered.
                return String.Empty;
            }


		    /// <summary>
		    /// Remove action by its id
		    /// </summary>
		    public static bool Delete(String id)
		    {
			    try
			    {
				    Logger.Instance.Trace("MessageMgr - Request to delete system message: " + id);
				    lock (_locker)
				    {
                        // An id that is not registered still returns true; only an exception, such
                        // as a null id, gives false.
                        _ids.Remove(id);
					    return true;
				    }
			    }
			    catch (Exception ex)
			    {
                    Logger.Instance.Error("EntitlementAction Delete Error - " + ex.Message, false);
				    return false;
                }
            }

            /// <summary>
            /// Delete all actions of given action types
            /// </summary>
            public static bool Delete(List<Action> actions)
            {
                try
                {
                    lock (_locker)
                    {
                        foreach (Action action in actions)
                        {
                            // Keys are copied to a list first, because removing entries while
                            // enumerating the dictionary itself would throw.
                            var toRem = _ids.Where(pair => pair.Value.action == action).Select(pair=>pair.Key).ToList();
                            foreach (var id in toRem)
                            {
                                _ids.Remove(id);
                            }
                        }
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("EntitlementAction Delete by Action Error - " + ex.Message, false);
                    return false;
                }
            }

            /// <summary>
            /// Get action for given id
            /// </summary>
            public static Action GetAction(String id)
            {
                try
                {
                    lock (_locker)
                    {
                        // An unknown id throws here, and the catch turns it into Invalid, so
                        // Invalid also means "no such id".
                        return _ids[id].action;
                    }
                }
                catch (Exception)
                {
                }
                return Action.Invalid;
            }

            /// <summary>
            /// If id is from system management (for spwcials actions)
            /// </summary>
            public static bool IsSystem(String id)
            {
                try
                {
                    // A null id throws and is reported as not a system id.
                    return id.StartsWith(EntActionMark);
                }
                catch (Exception)
                {
                }
                return false;
            }

            /// <summary>
            /// Is given action from given id the same
            /// </summary>
            public static bool IsAction(Action action, String id)
            {
                try
                {
                    // GetAction takes the same lock again; Monitor locks are reentrant, so this
                    // does not deadlock. An unknown id compared with Invalid returns true.
                    lock (_locker)
                    {
                        return GetAction(id) == action;
                    }
                }
                catch (Exception)
                {
                }
                return false;
            }

            /// <summary>
            /// Get url from given action id
            /// </summary>
            public static string GetUrl(string id)
            {
                try
                {
                    lock (_locker)
                    {
                        // An unknown or null id gives an empty url rather than an exception.
                        return _ids[id].url;
                    }
                }
                catch (Exception)
                {
                }
                return String.Empty;
            }
        }
	}
}
