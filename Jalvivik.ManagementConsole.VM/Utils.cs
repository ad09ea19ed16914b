using System;
using Jalvivik.Common;

namespace Jalvivik.ManagementConsole.VM
{
    public class Utils
    {
        /// <summary>
        /// A longer string keeps its first maxlength-3 characters plus "...", so "abcdefghij" with
        /// 8 gives "abcde...".
        /// </summary>
        public static string GetTruncatedMessageString(string msg, int maxlength)
        {
            return msg.Length > maxlength
                       ? msg.Substring(0, maxlength - 3) + "..."
                       : msg;
        }

        public static string GetTruncatedPathString(string path, int maxlength)
        {
            if (path.Length <= maxlength)
            {
                return path;
            }
            
            // Both ends keep (maxlength-3)/2 characters, so an odd maxlength gives exactly
            // maxlength characters and an even one gives one fewer.
            var part = (maxlength - 3) / 2;

            return path.Substring(0, part) + "..." + path.Substring(path.Length - part, part);
        }

        public static string GetDomainFromURL(string sUrl)
        {
            try
            {
                Uri uri = null;

                try
                {
                    uri = new Uri(sUrl);
                    // An absolute URI with an unknown host type is treated as unparsed.
                    if (uri.HostNameType == UriHostNameType.Unknown)
                    {
                        uri = null;
                    }
                }
                catch 
                {
                    
                }
                if (uri == null)
                {
                    try
                    {
                        if (sUrl.IndexOf("://") == -1)
                        {
                            uri = new Uri("http://" + sUrl);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Warn(ex);
                        return sUrl;
                    }
                }

                if (uri == null)
                {
                    return sUrl;
                }
                
                return uri.HostNameType == UriHostNameType.Dns ? GetDomainFromHost(uri.Host) : (string.IsNullOrEmpty(uri.Host) ? sUrl : uri.Host);
            }
            catch (Exception ex)
            {
                Logger.Instance.Warn(ex);
                return sUrl;
            }
        }

        public static string GetDomainFromHost(string host)
        {
            var length = host.IndexOf("www.");
            return length == -1 ? host : host.Remove(length, 4).Insert(length, "");
        }
    }
}
