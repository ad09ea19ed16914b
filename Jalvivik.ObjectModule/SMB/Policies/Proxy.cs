/*
 * Converts between the proxy section of a policy document and stored proxy settings. Get reads the
 * current ProxySettings into a flat string dictionary, which ProviderPolicy embeds as
 * attributes.proxy. Set parses that section from a full policy document and turns it into
 * BaseSettings by way of a ProxySettingsPacket and its JSON. It then saves the result to the path
 * from ProxyHelper.
 */
using Jalvivik.Common;
using Jalvivik.ObjectModule.Net;
using System;
using System.Collections.Generic;

namespace Jalvivik.ObjectModule.SMB.Policies
{
    public class Proxy
    {
        /// <summary>
        /// Created before the constructor body runs, so it is never null when GenerateDefault is
        /// called on it.
        /// </summary>
        private ProxySettings _proxySettings = new ProxySettings();

        /// <summary>
        /// Errors from GenerateDefault are only logged, so construction always succeeds.
        /// </summary>
        public Proxy()
        {
            try
            { 
                _proxySettings.GenerateDefault();
            }
            catch (Exception ex)
            {
                Jalvivik.Common.Logger.Instance.Error("Proxy Constructor Error - " + ex.Message);
            }
        }

        /// <summary>
        /// Every value becomes text: authenticated becomes "true" or "false", and a port of 8080
        /// becomes "8080". Any getter exception makes the method log and return null.
        /// </summary>
        public Dictionary<string, string> Get()
        {
            try
            {
                return new Dictionary<string, string>
                { 
                    {"type", _proxySettings.GetProxyType().ToString() },
                    {"authenticated", _proxySettings.GetAuthenticated().ToString().ToLower()},
                    {"server", _proxySettings.GetServer()},
                    {"port", _proxySettings.GetPort().ToString()},
                    {"username", _proxySettings.GetUserName()},
                    {"password", _proxySettings.GetPassword()}
                };
            }
            catch (Exception ex)
            {
                Jalvivik.Common.Logger.Instance.Error("Proxy Get Error - " + ex.Message);
            }

            return null;
        }
        
        /// <summary>
        /// Expects a whole policy document with an attributes.proxy object, not the bare section.
        /// </summary>
        public bool Set(string policyContent)
        {        
            try
            {
                if (string.IsNullOrEmpty(policyContent))
                    throw new ArgumentNullException("policyContent cannot be NULL.");

                Newtonsoft.Json.JsonTextReader reader = new Newtonsoft.Json.JsonTextReader(new System.IO.StringReader(policyContent));
                reader.DateParseHandling = Newtonsoft.Json.DateParseHandling.None;
                Newtonsoft.Json.Linq.JObject policy = Newtonsoft.Json.Linq.JObject.Load(reader);

                ProxySettingsPacket settingsPacket = new ProxySettingsPacket();
                // The type text must match a name in ProxySettings.ProxyType, such as the one Get
                // writes with ToString; an unknown name throws and Set returns false.
                settingsPacket.Type = (ProxySettingsPacket.ProxyType)Enum.Parse(typeof(ProxySettings.ProxyType), (string)policy["attributes"]["proxy"]["type"]);
                settingsPacket.Autheticated = (bool)policy["attributes"]["proxy"]["authenticated"];
                settingsPacket.Server = (string)policy["attributes"]["proxy"]["server"];
                // A port stored as text, such as "8080" from Get, is converted by the int cast.
                settingsPacket.Port = (int)policy["attributes"]["proxy"]["port"];
                settingsPacket.UserName = (string)policy["attributes"]["proxy"]["username"];
                settingsPacket.Password = (string)policy["attributes"]["proxy"]["password"];

                // The packet is serialized to JSON and wrapped in a GenericPacket so that
                // BaseSettings can build its settings from it.
                BaseSettings proxySettings = (new BaseSettings(true)).PacketToBase(new GenericPacket(settingsPacket.ToJson()));
                string location = ProxyHelper.ProxyFilePath();

                // A failed save is logged and returns false, as do parse errors.
                if (!proxySettings.Save(location))
                {
                    Jalvivik.Common.Logger.Instance.Error("Proxy Set - Failed to save proxy settings.");
                    return false;
                }


                // Reached only after the save has succeeded.
                return true;
            }
            catch (Exception ex)
            {
                Jalvivik.Common.Logger.Instance.Error("Proxy Set Error - " + ex.Message);
            }

            // Reached after parse, conversion or other errors, all logged in the catch above.
            return false;
        }
    }
}
