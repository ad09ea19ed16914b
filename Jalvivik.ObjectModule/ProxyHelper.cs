/*
 * Builds proxy configuration from two sources: an encrypted settings file that is decrypted into a
 * cached ProxySettingsWSA, and a ProxySettings object whose type selects no proxy, automatic
 * proxying or a custom proxy. Save writes the encrypted text to disk, and OnSettingsChange, or the
 * first GetWSAProxy call, loads and decrypts it into the cache. GetWSAProxy then turns a snapshot
 * of that cache into a WebProxy whose credentials depend on the authentication type. GetTDProxy
 * and SetProxySettings apply the ProxySettings object to a WebProxy or to a WCF client binding,
 * and the two GetMessenger methods flatten either source into a use flag, a host:port address, a
 * user name and a password. A single static lock serialises file access and the shared settings.
 */
using System;
using System.IO;
using Jalvivik.Common;
using System.Net;
using System.Net.NetworkInformation;
using System.ServiceModel;
using System.Text;
using Newtonsoft.Json;

namespace Jalvivik.ObjectModule
{
    public class ProxyHelper
    {
        /// <summary>
        /// Taken around file access and around reads and writes of the two static settings fields
        /// below.
        /// </summary>
        private static object _locker = new object();
        /// <summary>
        /// Shared ProxySettings read by GetTDProxy and SetProxySettings;
        /// GetMessengerTDProxySettings builds its own instance instead.
        /// </summary>
        private static ProxySettings _proxySetts = new ProxySettings();
        /// <summary>
        /// Decrypted settings cache. Null means nothing has been loaded yet: GetWSAProxy fills it
        /// on first use, and SetWSAProxy replaces it.
        /// </summary>
        private static ProxySettingsWSA _proxySettingWSA = null;

        public static string ProxyFilePath()
        {
            // The settings file sits in the config folder under Common, in ProxySettings.json.
            return Path.Combine(Directories.GetConfigFolder(), "Common", "ProxySettings.json");
        }

        public static void OnSettingsChange()
        {
            lock (_locker)
            {
                // Without the file nothing is reloaded and the cache keeps its current value. Load
                // takes the same lock again, which is allowed because the lock is re-entrant.
                if (File.Exists(ProxyFilePath()))
                {
                    SetWSAProxy(Load());
                }
            }
        }

        public static bool Save(string encryptedWsaProxy)
        {
            try
            {
                string decryptedWsaProxy;
                // This first block only decrypts and parses the input to write a trace line built
                // from GetLogProxy. Any failure in it is swallowed, so the file is still written
                // below.
                CryptoHelperOnce.DecryptW(encryptedWsaProxy, out decryptedWsaProxy);

                ProxySettingsWSA proxy = NewtonsoftHelper.DeserializeObject<ProxySettingsWSA>(Encoding.UTF8.GetBytes(decryptedWsaProxy), true, true);
                Logger.Instance.Trace("ProxySettingsWSA Save - Writing WSA proxy to config folder: " + proxy.GetLogProxy().SerializesObject());
            }
            catch { }

            try
            {
                // The text is stored exactly as received, still encrypted. The cache isn't updated
                // here, so GetWSAProxy keeps the old values until OnSettingsChange or SetWSAProxy
                // replaces them.
                lock (_locker)
                {
                    // just save encrypted file
                    File.WriteAllText(ProxyFilePath(), encryptedWsaProxy);

                    return true;
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("ProxySettingsWSA Save - Error:" + e.Message);
            }

            return false;
        }

        public static bool SetWSAProxy(ProxySettingsWSA proxySettingWSA)
        {
            try
            {
                // Serialising and then deserialising the argument stores a separate object, so
                // later changes to the caller's instance don't reach the cache. A null argument or
                // a serialisation error lands in the catch and returns false.
                lock (_locker)
                {
                    // update _proxySettingWSA
                    _proxySettingWSA = NewtonsoftHelper.DeserializeObject<ProxySettingsWSA>(proxySettingWSA.SerializesObject(), true, false);
                    return true;
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("SetWSAProxy Error:" + e.Message);
            }

            return false;
        }

        public static ProxySettingsWSA Load()
        {
            try
            {
                lock (_locker)
                {
                    string fileName = ProxyFilePath();
                    if (!File.Exists(fileName))
                    {
                        // Each failure is thrown only to reach the single catch below. That catch
                        // logs it and returns a default ProxySettingsWSA, so no exception leaves
                        // this method.
                        throw new Exception("File doesn't exist:" + fileName);
                    }

                    string cyper = File.ReadAllText(fileName);
                    if (string.IsNullOrEmpty(cyper))
                    {
                        throw new Exception("cyper is null");
                    }
                    string json;
                    // DecryptW writes the plaintext JSON to its out parameter; an empty result
                    // counts as a failure.
                    CryptoHelperOnce.DecryptW(cyper, out json);

                    if (string.IsNullOrEmpty(json))
                    {
                        throw new Exception("DecryptW json is null");
                    }

                    // The decrypted JSON is handed to the deserializer as UTF-8 bytes.
                    return NewtonsoftHelper.DeserializeObject<ProxySettingsWSA>(Encoding.UTF8.GetBytes(json), true, true);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("ProxySettingsWSA Load - Error:" + e.Message);
            }

            // Reached only after a logged failure; the default object is what OnSettingsChange and
            // GetWSAProxy will then cache.
            return new ProxySettingsWSA();
        }

        public static void GetMessengerWSAProxySettings(out bool useProxy, out string proxyAddress, out string username, out string password)
        {
            // The outputs start as "no proxy", so an early return or a failure leaves them in that
            // state.
            proxyAddress = null;
            username = null;
            password = null;
            useProxy = false;
            try
            {
                // The WSA settings are first turned into a WebProxy. A null result, from type None
                // or a failed build, returns with useProxy still false.
                WebProxy proxy = GetWSAProxy() as WebProxy;
                if (proxy == null)
                {
                    return;
                }
                useProxy = true;
                if (proxy.Address != null)
                {
                    proxyAddress = proxy.Address.Host + ":" + proxy.Address.Port.ToString();
                }

                // The Any authentication type sets a NetworkCredential directly; the other types
                // wrap theirs in a CredentialCache, which is handled next.
                NetworkCredential nc = proxy.Credentials as NetworkCredential;
                if (nc != null)
                {
                    username = nc.UserName;
                    password = nc.Password;
                }
                
                CredentialCache cc = proxy.Credentials as CredentialCache;
                if (cc != null)
                {
                    // GetWSAProxy puts exactly one credential in each cache, so the first entry is
                    // the configured one. When that entry is the default network credentials, the
                    // user name and password are whatever that object exposes.
                    System.Collections.IEnumerator enumerator = cc.GetEnumerator();
                    if (enumerator.MoveNext())
                    {
                        NetworkCredential netCred = enumerator.Current as NetworkCredential;
                        if (netCred != null)
                        {
                            username = netCred.UserName;
                            password = netCred.Password;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // On failure every output goes back to "no proxy", so callers never receive a
                // partial result.
                proxyAddress = null;
                username = null;
                password = null;
                useProxy = false;
                // Don't log whole exception as it contains password
                Logger.Instance.Error($"GetMessengerWSAProxySettings Error - {e.Message}", true);
            }
        }

        public static void GetMessengerTDProxySettings(out bool useProxy, out string proxyAddress, out string username, out string password)
        {
            proxyAddress = null;
            username = null;
            password = null;
            useProxy = false;
            try
            {
                // A fresh ProxySettings is built on each call and hides the static field of the
                // same name, so this method neither shares the static instance nor takes the lock.
                ProxySettings _proxySetts = new ProxySettings();
                // If the settings aren't Ready, all outputs keep their initial "no proxy" values.
                if (_proxySetts.Ready)
                {
                    ProxySettings.ProxyType proxyType = _proxySetts.GetProxyType();
                    switch (proxyType)
                    {
                        case ProxySettings.ProxyType.None:
                            Logger.Instance.Trace("Proxy mode: None");
                            proxyAddress = null;
                            username = null;
                            password = null;
                            useProxy = false;
                            break;
                        case ProxySettings.ProxyType.Auto:
                            {
                                useProxy = true;
                                // Auto mode reads the address from a newly constructed WebProxy.
                                // When that proxy has no Address, the method leaves with useProxy
                                // true but no address or credentials.
                                WebProxy proxy = new WebProxy();
                                Uri proxyUri = proxy.Address;
                                if (proxyUri == null)
                                {
                                    Logger.Instance.Trace("Proxy mode : Auto - no proxy found.");
                                    break;
                                }
                                proxyAddress = proxyUri.Host + ":" + proxyUri.Port.ToString();

                                if (_proxySetts.GetAuthenticated())
                                {
                                    Logger.Instance.Trace("Proxy mode : Auto with Authentication");
                                    username = _proxySetts.GetUserName();
                                    password = _proxySetts.GetPassword();
                                }
                                else
                                {
                                    Logger.Instance.Trace("Proxy mode : Auto without Authentication");
                                    // Without configured authentication, the default network
                                    // credentials supply the user name and password.
                                    username = CredentialCache.DefaultNetworkCredentials.UserName;
                                    password = CredentialCache.DefaultNetworkCredentials.Password;
                                }
                                break;
                            }

                        case ProxySettings.ProxyType.Custom:
                            useProxy = true;
                            // Custom mode joins server and port from the settings; server
                            // "proxyhost" and port 3128 give "proxyhost:3128".
                            proxyAddress = _proxySetts.GetServer() + ":" + _proxySetts.GetPort().ToString();
                            if (_proxySetts.GetAuthenticated())
                            {
                                Logger.Instance.Trace("Proxy mode : Custom with Authentication");
                                username = _proxySetts.GetUserName();
                                password = _proxySetts.GetPassword();
                            }
                            else
                            {
                                Logger.Instance.Trace("Proxy mode : Custom with no authentication");
                                username = null;
                                password = null;
                            }
                            break;
                        // An unrecognised type clears the strings and leaves useProxy at its
                        // initial false.
                        default:
                            proxyAddress = null;
                            username = null;
                            password = null;
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                // The strings are cleared, but useProxy keeps whatever value the switch had
                // already set.
                Logger.Instance.Error(e);
                proxyAddress = null;
                username = null;
                password = null;
            }
        }
               
        public static IWebProxy GetWSAProxy()
        {
            WebProxy proxy = null;
            ProxySettingsWSA proxyData = new ProxySettingsWSA();

            try
            {
                lock (_locker)
                {
                    // The first call loads the file into the cache. A failed load stores the
                    // default object that Load returns.
                    if (_proxySettingWSA == null)
                    {
                        _proxySettingWSA = Load();
                    }

                    // A missing cache or type None means no proxy, so null is returned.
                    if (_proxySettingWSA == null || _proxySettingWSA.Type == ProxySettingsWSA.ProxyType.None)
                    {
                        return proxy;
                    }
                    else
                    {
                        // copy memory to local obj                    
                        proxyData = NewtonsoftHelper.DeserializeObject<ProxySettingsWSA>(_proxySettingWSA.SerializesObject(), true, false);
                    }
                }

                // From here on the proxy is built from the local snapshot, outside the lock.
                Logger.Instance.Trace($"Proxy configuration is: type={proxyData.Type}, server={proxyData.Server}, port={proxyData.Port}, Auth={_proxySettingWSA.AuthType}, username={proxyData.UserName}, passwordLength:{proxyData.Password?.Length ?? 0}");

                // Any offers its credential for every authentication scheme.
                if (proxyData.AuthType == ProxySettingsWSA.AuthenticationType.Any)
                {
                    proxy = new WebProxy();
                    proxy.Address = new Uri(String.Format("http://{0}:{1}", proxyData.Server, proxyData.Port));
                    // Either a user name or a password is enough to use explicit credentials. The
                    // process's default network credentials are used only when both are empty.
                    if (!string.IsNullOrEmpty(proxyData.UserName) || !string.IsNullOrEmpty(proxyData.Password))
                    {
                        Logger.Instance.Trace("Proxy mode : Any Authentication with username/password.");
                        proxy.Credentials = new NetworkCredential(proxyData.UserName, proxyData.Password);
                    }
                    else
                    {
                        Logger.Instance.Trace("Proxy mode : Any Authentication without username/password.");
                        proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                    }
                }
                else if (proxyData.AuthType == ProxySettingsWSA.AuthenticationType.NTLM)
                {
                    proxy = new WebProxy();
                    var uri = new Uri(String.Format("http://{0}:{1}", proxyData.Server, proxyData.Port));
                    proxy.Address = uri;
                    if (!string.IsNullOrEmpty(proxyData.UserName) || !string.IsNullOrEmpty(proxyData.Password))
                    {
                        Logger.Instance.Trace($"Proxy mode : NTLM Authentication with username/password and domain.");
                        // The domain is the machine's DNS domain, or its host name when the domain
                        // is empty. NTLM, Negotiate and Digest pass it as the credential's domain;
                        // Basic does not.
                        String domainName = !string.IsNullOrEmpty(IPGlobalProperties.GetIPGlobalProperties().DomainName) ? IPGlobalProperties.GetIPGlobalProperties().DomainName : IPGlobalProperties.GetIPGlobalProperties().HostName;
                        Logger.Instance.Trace($"Proxy mode : NTLM Authentication with username/password and domain {domainName}.");
                        // The cache entry is keyed by the proxy URI and the scheme name, so this
                        // credential is offered only for NTLM challenges from that proxy.
                        proxy.Credentials = new CredentialCache { { uri, "NTLM", new NetworkCredential(proxyData.UserName, proxyData.Password, domainName) } };
                    }
                    else
                    {
                        Logger.Instance.Trace("Proxy mode : NTLM Authentication without username/password.");
                        proxy.Credentials = new CredentialCache { { uri, "NTLM", CredentialCache.DefaultNetworkCredentials } };
                    }
                }
                else if (proxyData.AuthType == ProxySettingsWSA.AuthenticationType.Negotiate)
                {
                    proxy = new WebProxy();
                    var uri = new Uri(String.Format("http://{0}:{1}", proxyData.Server, proxyData.Port));
                    proxy.Address = uri;
                    if (!string.IsNullOrEmpty(proxyData.UserName) || !string.IsNullOrEmpty(proxyData.Password))
                    {
                        Logger.Instance.Trace("Proxy mode : Negotiate Authentication with username/password and domain.");
                        String domainName = !string.IsNullOrEmpty(IPGlobalProperties.GetIPGlobalProperties().DomainName) ? IPGlobalProperties.GetIPGlobalProperties().DomainName : IPGlobalProperties.GetIPGlobalProperties().HostName;
                        Logger.Instance.Trace($"Proxy mode : Negotiate Authentication with username/password and domain {domainName}.");
                        // Same shape as NTLM, but the entry is registered for the Negotiate scheme
                        // only.
                        proxy.Credentials = new CredentialCache { { uri, "Negotiate", new NetworkCredential(proxyData.UserName, proxyData.Password, domainName) } };
                    }
                    else
                    {
                        Logger.Instance.Trace("Proxy mode : Negotiate Authentication without username/password.");
                        proxy.Credentials = new CredentialCache { { uri, "Negotiate", CredentialCache.DefaultNetworkCredentials } };
                    }
                }
                else if (proxyData.AuthType == ProxySettingsWSA.AuthenticationType.Basic)
                {
                    proxy = new WebProxy();
                    var uri = new Uri(String.Format("http://{0}:{1}", proxyData.Server, proxyData.Port));
                    proxy.Address = uri;
                    if (!string.IsNullOrEmpty(proxyData.UserName) || !string.IsNullOrEmpty(proxyData.Password))
                    {
                        Logger.Instance.Trace("Proxy mode : Basic Authentication with username/password");
                        // Basic credentials carry no domain; only the user name and password are
                        // sent.
                        proxy.Credentials = new CredentialCache { { uri, "Basic", new NetworkCredential(proxyData.UserName, proxyData.Password) } };
                    }
                    else
                    {
                        Logger.Instance.Trace("Proxy mode : Basic Authentication without username/password.");
                        proxy.Credentials = new CredentialCache { { uri, "Basic", CredentialCache.DefaultNetworkCredentials } };
                    }
                }
                else if (proxyData.AuthType == ProxySettingsWSA.AuthenticationType.Digest)
                {
                    proxy = new WebProxy();
                    var uri = new Uri(String.Format("http://{0}:{1}", proxyData.Server, proxyData.Port));
                    proxy.Address = uri;
                    if (!string.IsNullOrEmpty(proxyData.UserName) || !string.IsNullOrEmpty(proxyData.Password))
                    {
                        Logger.Instance.Trace("Proxy mode : Digest Authentication with username/password and domain.");
                        String domainName = !string.IsNullOrEmpty(IPGlobalProperties.GetIPGlobalProperties().DomainName) ? IPGlobalProperties.GetIPGlobalProperties().DomainName : IPGlobalProperties.GetIPGlobalProperties().HostName;
                        Logger.Instance.Trace($"Proxy mode : Digest Authentication with username/password and domain {domainName}.");
                        // Same shape as NTLM, but the entry is registered for the Digest scheme
                        // only.
                        proxy.Credentials = new CredentialCache { { uri, "Digest", new NetworkCredential(proxyData.UserName, proxyData.Password, domainName) } };
                    }
                    else
                    {
                        Logger.Instance.Trace("Proxy mode : Digest Authentication without username/password.");
                        proxy.Credentials = new CredentialCache { { uri, "Digest", CredentialCache.DefaultNetworkCredentials } };
                    }
                }
                else
                {
                    // Any other authentication type throws into the catch below. Proxy is still
                    // null at this point, so null is returned.
                    throw new InvalidOperationException($"Auth type not supported:{proxyData.AuthType}");
                }
                
            }
            catch (Exception e)
            {
                Logger.Instance.Error($"GetWSAProxy Error - {e.Message}", true);
            }
            return proxy;
        }

        public static IWebProxy GetTDProxy()
        {
            WebProxy proxy = null;

            try
            {
                lock (_locker)
                {
                    // Uses the shared static settings under the lock; type None returns null at
                    // once.
                    ProxySettings.ProxyType proxyType = _proxySetts.GetProxyType();
                    if (proxyType == ProxySettings.ProxyType.None)
                    {
                        return proxy;
                    }

                    string proxyServer = string.Empty, proxyUsername = string.Empty, proxyPassword = string.Empty;

                    try
                    {
                        // Each getter is read through string.Copy inside its own try. A getter
                        // that throws or returns null therefore leaves that value as an empty
                        // string instead of aborting the method.
                        proxyServer = string.Copy(_proxySetts.GetServer());
                    }
                    catch (Exception) { }

                    int proxyPort = _proxySetts.GetPort();
                    bool proxyAuthenticated = _proxySetts.GetAuthenticated();
                    // The user name and password are read only when authentication is on;
                    // otherwise they stay empty.
                    if (proxyAuthenticated && proxyType != ProxySettings.ProxyType.None)
                    {
                        try
                        {
                            proxyUsername = string.Copy(_proxySetts.GetUserName());
                        }
                        catch (Exception) { }

                        try
                        {
                            proxyPassword = string.Copy(_proxySetts.GetPassword());
                        }
                        catch (Exception) { }
                    }

                    Logger.Instance.Trace($"Proxy configuration is: type={proxyType}, server={proxyServer}, port={proxyPort}, authenticated={proxyAuthenticated}, username={proxyUsername}");
                    switch (proxyType)
                    {
                        case ProxySettings.ProxyType.Auto:
                            {
                                try
                                {
                                    // Auto mode leaves the address unset and only attaches
                                    // credentials: the default network credentials without
                                    // authentication, otherwise the configured pair.
                                    proxy = new WebProxy();
                                    if (!proxyAuthenticated)
                                    {
                                        Logger.Instance.Trace("Proxy mode : Auto without Authentication");
                                        proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                                    }
                                    else
                                    {
                                        Logger.Instance.Trace("Proxy mode : Auto with Authentication");
                                        proxy.Credentials = new NetworkCredential(proxyUsername, proxyPassword);
                                    }
                                }
                                catch (Exception e)
                                {
                                    Logger.Instance.Error(string.Format("Error Auto proxy - {0}", e.Message));
                                    proxy = null;
                                }
                            }
                            break;
                        case ProxySettings.ProxyType.Custom:
                            try
                            {
                                Uri proxyUri = new Uri(string.Format("http://{0}:{1}", proxyServer, proxyPort));
                                ICredentials Credentials = new NetworkCredential(proxyUsername, proxyPassword);
                                proxy = new WebProxy(proxyUri, true, null, Credentials);
                            }
                            catch (Exception e)
                            {
                                Logger.Instance.Error(string.Format("Error Custom proxy - {0}", e.Message));
                                proxy = null;
                            }
                            break;
                        case ProxySettings.ProxyType.None:
                            break;
                        // An unknown type only logs a warning, so null is returned.
                        default:
                            Logger.Instance.Warn("Proxy mode : Unknown");
                            break;
                    }                                        
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Error - " + e.Message);
            }
            return proxy;
        }

        /// <summary>
        /// Applies the shared ProxySettings to a WCF client's binding and client credentials.
        /// Errors are logged and the client is left as far as it was configured.
        /// </summary>
        public static void SetProxySettings<TChannel>(ClientBase<TChannel> client) where TChannel : class
        {

            try
            {
                lock (_locker)
                {
                    ProxySettings.ProxyType proxyType = _proxySetts.GetProxyType();

                    if (proxyType == ProxySettings.ProxyType.None)
                    {
                        // Type None leaves the binding exactly as it was.
                        return; // no proxy needs done
                    }

                    // Only BasicHttpBinding is handled; any other binding gets a warning and is
                    // left unchanged.
                    BasicHttpBinding binder = client.Endpoint.Binding as BasicHttpBinding;
                    if (binder is null)
                    {
                        Logger.Instance.Warn("Binding of this endpoint is not BasicHttpBinding");
                        return;
                    }

                    if (proxyType == ProxySettings.ProxyType.Auto)
                    {
                        // Auto mode lets the binding use the system default proxy and sets
                        // Transport security, which requires an https endpoint.
                        binder.UseDefaultWebProxy = true;
                        binder.Security.Mode = BasicHttpSecurityMode.Transport;

                        // With authentication, the credentials go onto WebRequest.DefaultWebProxy.
                        // That is a process-wide object, so they apply beyond this client. The
                        // binding is also told to answer proxy challenges with Basic.
                        if (_proxySetts.GetAuthenticated())
                        {
                            // Get default proxy
                            IWebProxy proxy = WebRequest.DefaultWebProxy;
                            if (proxy != null)
                            {
                                // Get proxy credentials
                                proxy.Credentials = new NetworkCredential(string.Copy(_proxySetts.GetUserName()), string.Copy(_proxySetts.GetPassword()));
                                binder.Security.Transport.ProxyCredentialType = HttpProxyCredentialType.Basic;
                                Logger.Instance.Trace($"Proxy credentials assigned to binding object.");
                            }
                        }
                        // Auto mode stops here; the settings below apply to Custom and any type
                        // other than None or Auto.
                        return;
                    }
                    else if (proxyType == ProxySettings.ProxyType.Custom)
                    {
                        binder.ProxyAddress = new Uri(string.Format("http://{0}:{1}", string.Copy(_proxySetts.GetServer()), _proxySetts.GetPort().ToString()));
                        Logger.Instance.Trace("Custom proxy: " + binder.ProxyAddress.ToString());
                    }
                    // Switching off the default proxy makes the binding use ProxyAddress. The
                    // service itself gets no client authentication, and proxy authentication is
                    // Basic only when the settings are authenticated.
                    binder.UseDefaultWebProxy = false;
                    binder.Security.Mode = BasicHttpSecurityMode.Transport;
                    binder.Security.Transport.ClientCredentialType = HttpClientCredentialType.None;
                    binder.Security.Transport.ProxyCredentialType = _proxySetts.GetAuthenticated() ? HttpProxyCredentialType.Basic : HttpProxyCredentialType.None;
                    // Without authentication there are no credentials to place, so the method ends
                    // here.
                    if (!_proxySetts.GetAuthenticated())
                    {
                        return;
                    }
                    // With no ClientCredentials object, the binding keeps Basic proxy
                    // authentication but no user name or password is set here.
                    if (client.ClientCredentials is null)
                    {
                        return;
                    }
                    // The configured user name and password are copied onto the client's UserName
                    // credentials, through string.Copy like the other reads.
                    client.ClientCredentials.UserName.UserName = string.Copy(_proxySetts.GetUserName());
                    client.ClientCredentials.UserName.Password = string.Copy(_proxySetts.GetPassword());
                    Logger.Instance.Trace($"Proxy credentials assigned to binding object.");                    
                }
            }

            catch (Exception e)
            {
                Logger.Instance.Error("Error - " + e.Message);
            }
        }
    }
}
