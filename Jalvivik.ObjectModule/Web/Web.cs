using Jalvivik.Common;
using Jalvivik.ObjectModule.Entitlement;
using Jalvivik.ObjectModule.Net;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Text;

namespace Jalvivik.ObjectModule.Web
{
    /// <summary>
    /// The HTTP client of the gateway. Each call makes one request and keeps its outcome on the
    /// returned object: status, body, error text. The proxy comes from ProxyHelper unless the
    /// caller asks to bypass it. The cloud answers JSON; with ValidateIsSuccessField an
    /// "IsSuccess": false in the body makes the call fail even on HTTP 200.
    /// </summary>
    public class Web
    {
        public const string JsonContentType = "application/json";
        /// <summary>
        /// A static per-request timeout in milliseconds, 60000 being 60 seconds. It is read as each
        /// request is built, so changing it affects every later call from any instance.
        /// </summary>
        public static int TimeoutMilliseconds = 60000;

        /// <summary>
        /// The bearer token of the signed-in product, sent with every call that names no token of
        /// its own.
        /// </summary>
        public static string AuthBearerToken { get; set; } = string.Empty;

        /// <summary>
        /// The product's activation code, sent among the client headers once known.
        /// </summary>
        public static string ActivationCode { get; set; } = string.Empty;

        /// <summary>
        /// Among the shown factories, only PostElasticJWT turns this off.
        /// </summary>
        public bool ValidateIsSuccessField { get; set; } = true;
        public bool IsSuccess { get; private set; }
        /// <summary>
        /// True when no answer came at all (name resolution, connection or timeout failure).
        /// </summary>
        public bool RequestError { get; private set; }
        public HttpStatusCode StatusCode { get; private set; }
        public string Response { get; private set; } = string.Empty;
        public string ErrorMsg { get; private set; } = string.Empty;

        #region Static API
        public static Web GetEx(string url, string data = "", string token = "", List<KeyValuePair<string, string>> headerValues = null, bool publicKeyCheck = false)
        {
            Web web = new Web();
            // data is appended to the URL as the query; no body is sent.
            web.Get(url, data, token, headerValues, publicKeyCheck);
            return web;
        }

        public static Web PostEx(string url, string data, string token = "", bool ignoreProxy = false, List<KeyValuePair<string, string>> headerValues = null, bool publicKeyCheck = false, string contentType = JsonContentType)
        {
            return PostEx(false, url, data, token, ignoreProxy, headerValues, publicKeyCheck, contentType);
        }

        /// <summary>
        /// With print the request and the answer are written to the log.
        /// </summary>
        public static Web PostEx(bool print, string url, string data, string token = "", bool ignoreProxy = false, List<KeyValuePair<string, string>> headerValues = null, bool publicKeyCheck = false, string contentType = JsonContentType)
        {
            Web web = new Web();
            // A null or empty contentType falls back to JSON.
            web._send("POST", url, data, token, ignoreProxy, headerValues, publicKeyCheck, string.IsNullOrEmpty(contentType) ? JsonContentType : contentType, print);
            return web;
        }

        public static Web PatchEx(string url, string data, string token = "", bool ignoreProxy = false, List<KeyValuePair<string, string>> headerValues = null, bool publicKeyCheck = false, string contentType = JsonContentType)
        {
            Web web = new Web();
            web._send("PATCH", url, data, token, ignoreProxy, headerValues, publicKeyCheck, string.IsNullOrEmpty(contentType) ? JsonContentType : contentType, false);
            return web;
        }

        /// <summary>
        /// Posts to the events endpoint that takes a JSON web token; token is sent as the bearer
        /// token when given. The events endpoint answers without an IsSuccess field.
        /// </summary>
        public static Web PostElasticJWT(string url, string data, string token = "", bool ignoreProxy = false, List<KeyValuePair<string, string>> headerValues = null, bool publicKeyCheck = false, string contentType = JsonContentType)
        {
            Web web = new Web();
            web.ValidateIsSuccessField = false;
            web._send("POST", url, data, token, ignoreProxy, headerValues, publicKeyCheck, string.IsNullOrEmpty(contentType) ? JsonContentType : contentType, false);
            return web;
        }

        /// <summary>
        /// The headers that name this client to the cloud: device, product, version and machine.
        /// Without a product the installed one is named (suite first, as the gateway picks it).
        /// </summary>
        public static List<KeyValuePair<string, string>> GetClientHeaderValues(ProductType productType = default(ProductType))
        {
            List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();
            try
            {
                if (productType == ProductType.UnknownProduct)
                {
                    // The suite is also the last resort when no product is detected.
                    productType = SuiteTypeMgr.Instance.HasAntivirusOrSuite ? ProductType.SuiteProduct
                        : SuiteTypeMgr.Instance.HasStandAloneBackup ? ProductType.BackupStandAloneProduct
                        : SuiteTypeMgr.Instance.HasStandAloneTuneup ? ProductType.TuneupStandAloneProduct : ProductType.SuiteProduct;
                }
                headers.Add(new KeyValuePair<string, string>("DeviceId", GlobalVar.ProductID));
                headers.Add(new KeyValuePair<string, string>("ProductId", EntitlementHelper.GetProductIdentifier(productType)));
                // This is the version of this assembly, not of the running executable.
                headers.Add(new KeyValuePair<string, string>("ClientVersion", Assembly.GetExecutingAssembly().GetName().Version.ToString()));
                headers.Add(new KeyValuePair<string, string>("MachineName", Environment.MachineName));
                if (!string.IsNullOrEmpty(ActivationCode))
                {
                    headers.Add(new KeyValuePair<string, string>("ActivationCode", ActivationCode));
                }
            }
            catch (Exception ex)
            {
                // After an exception, the headers added so far are still returned.
                Logger.Instance.Error("Error - " + ex.Message);
            }
            return headers;
        }
        #endregion

        /// <summary>
        /// GET on this object, so its settings (ValidateIsSuccessField) apply; data is the query.
        /// </summary>
        public bool Get(string url, string data = "", string token = "", List<KeyValuePair<string, string>> headerValues = null, bool publicKeyCheck = false)
        {
            // A null body means no request stream is opened. GET always uses the proxy and JSON as
            // the content type.
            return _send("GET", _appendQuery(url, data), null, token, false, headerValues, publicKeyCheck, JsonContentType, false);
        }

        /// <summary>
        /// Posts form data (key=value&amp;...) to the url.
        /// </summary>
        public bool PostUrlEncoded(string url, string data, string token)
        {
            return _send("POST", url, data, token, false, null, false, "application/x-www-form-urlencoded", false);
        }

        private static string _appendQuery(string url, string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                return url;
            }
            // Example: url "a?x=1" with data "?y=2" gives "a?x=1&y=2", and url "a" with data "y=2"
            // gives "a?y=2".
            if (data.StartsWith("?") || data.StartsWith("&"))
            {
                data = data.Substring(1);
            }
            return url + (url.Contains("?") ? "&" : "?") + data;
        }

        private bool _send(string method, string url, string data, string token, bool ignoreProxy, List<KeyValuePair<string, string>> headerValues, bool publicKeyCheck, string contentType, bool print)
        {
            // Reset first so that a reused object does not report the previous call's outcome in
            // these fields.
            IsSuccess = false;
            RequestError = false;
            Response = string.Empty;
            ErrorMsg = string.Empty;
            try
            {
                if (print)
                {
                    Logger.Instance.Trace($"Web {method} {url}, data:{data}");
                }
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = method;
                request.Timeout = TimeoutMilliseconds;
                request.Accept = JsonContentType;
                // ProxyHelper gives null when no proxy is set, which means a direct connection.
                request.Proxy = ignoreProxy ? null : ProxyHelper.GetWSAProxy();
                if (publicKeyCheck)
                {
                    // The server must show a certificate that the machine trusts for its name.
                    request.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => errors == SslPolicyErrors.None;
                }
                if (string.IsNullOrEmpty(token))
                {
                    token = AuthBearerToken;
                }
                if (!string.IsNullOrEmpty(token))
                {
                    request.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
                }
                if (headerValues != null)
                {
                    foreach (KeyValuePair<string, string> header in headerValues)
                    {
                        // A null value is sent as an empty header. A restricted header such as
                        // Content-Type throws here and ends in the general catch with RequestError
                        // set.
                        request.Headers[header.Key] = header.Value ?? string.Empty;
                    }
                }
                // An empty string still sends a zero-length body with Content-Type set; only null
                // sends no body.
                if (data != null)
                {
                    byte[] body = Encoding.UTF8.GetBytes(data);
                    request.ContentType = contentType;
                    // The length counts UTF-8 bytes, not characters: "é" is 2 bytes.
                    request.ContentLength = body.Length;
                    using (Stream stream = request.GetRequestStream())
                    {
                        stream.Write(body, 0, body.Length);
                    }
                }
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    _readResponse(response);
                }
            }
            catch (WebException ex)
            {
                // HTTP error statuses such as 4xx and 5xx throw but still carry the answer. It is
                // read the same way, so StatusCode, body and error text are kept.
                HttpWebResponse response = ex.Response as HttpWebResponse;
                if (response != null)
                {
                    using (response)
                    {
                        _readResponse(response);
                    }
                }
                else
                {
                    // No answer at all (name resolution, connection or timeout failure) leaves
                    // StatusCode unchanged.
                    RequestError = true;
                }
                // An error text parsed from the body wins over the exception message.
                if (string.IsNullOrEmpty(ErrorMsg))
                {
                    ErrorMsg = ex.Message;
                }
                Logger.Instance.Warn($"Web {method} {url} failed - {ex.Message}");
            }
            catch (Exception ex)
            {
                RequestError = true;
                ErrorMsg = ex.Message;
                Logger.Instance.Error("Error - " + ex.Message);
            }
            if (print)
            {
                Logger.Instance.Trace($"Web {method} {url}, status:{StatusCode}, success:{IsSuccess}, response:{Response}");
            }
            return IsSuccess;
        }

        private void _readResponse(HttpWebResponse response)
        {
            StatusCode = response.StatusCode;
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                Response = reader.ReadToEnd();
            }
            // Any 2xx counts as success; HttpWebRequest normally follows 3xx redirects before this
            // point.
            IsSuccess = (int)StatusCode >= 200 && (int)StatusCode < 300;
            JObject json = null;
            try
            {
                // Only a body starting with "{" is parsed. Arrays and plain text are left to the
                // status code.
                if (Response.TrimStart().StartsWith("{"))
                {
                    json = JObject.Parse(Response);
                }
            }
            catch (Exception)
            {
                // Not JSON: the HTTP status alone decides.
            }
            if (json != null)
            {
                if (ValidateIsSuccessField && json["IsSuccess"] != null && json["IsSuccess"].Type == JTokenType.Boolean)
                {
                    // The field can only turn success into failure, never the reverse, and a
                    // non-boolean IsSuccess is ignored.
                    IsSuccess = IsSuccess && (bool)json["IsSuccess"];
                }
                // The first present of ErrorMsg, Message or error is used. This overwrites
                // ErrorMsg even on success, and it becomes empty when none is present.
                ErrorMsg = (json["ErrorMsg"] ?? json["Message"] ?? json["error"])?.ToString() ?? string.Empty;
            }
            if (!IsSuccess && string.IsNullOrEmpty(ErrorMsg))
            {
                // The HTTP status text is used only when failing without any parsed error text.
                ErrorMsg = response.StatusDescription;
            }
        }
    }
}
