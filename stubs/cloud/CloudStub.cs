// Stand-in for the vendor cloud that Jalvivik.Gateway talks to (devices, in-product messages,
// commands, consumer and SMB events, telemetry, request-config policies, geo location, product
// update check, account login, mail, the backup provider's sign-in, entitlement/activation).
// A small local HTTP server (System.Net.HttpListener) that answers from what it is sent: devices it
// is told of, messages, commands and policies a test hands it, events it receives. Items it hands
// out are marked delivered and not handed out again.
// Entitlement, activation and deactivation are a licence server: this stand-in always refuses them.
// The backup provider's sign-in (token, account status) is reached only behind the product's licence
// checks and is answered plainly; the backup account's validation and dashboard token stay refused.
//
// Run: mono CloudStub.exe <port>     (listens on http://127.0.0.1:<port>/ only; prints one
// "CloudStub listening on ..." line when ready; GET /_stub/shutdown stops it).
// Paths below are relative to the base that Jalvivik.Common.URLs takes from the setting
// CloudBaseUrl (appSettings, or the environment variable JALVIVIK_CloudBaseUrl); each case names
// the URLs member it serves. Test-side paths under /_stub/ seed data and read back what the
// stand-in received.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Jalvivik.Stubs.Cloud
{
    public static class CloudStub
    {
        private static readonly object _locker = new object();

        // DeviceId -> device record (Devices, DevicesGet, DeviceSoftDeleteURL)
        private static readonly Dictionary<string, JObject> _devices = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);
        // nodeId -> messages waiting to be handed out (Messages, RequestMessageURL)
        private static readonly Dictionary<string, List<JObject>> _messages = new Dictionary<string, List<JObject>>(StringComparer.OrdinalIgnoreCase);
        // deviceId -> commands waiting to be handed out (getCommandsURL)
        private static readonly Dictionary<string, List<JObject>> _commands = new Dictionary<string, List<JObject>>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, long> _commandIntervals = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        // nodeId -> type -> effective policy (RequestConfigURL)
        private static readonly Dictionary<string, Dictionary<string, JObject>> _policies = new Dictionary<string, Dictionary<string, JObject>>(StringComparer.OrdinalIgnoreCase);
        // nodeId -> config updates queued for the device (RequestConfigURL, Sync)
        private static readonly Dictionary<string, List<JObject>> _configQueue = new Dictionary<string, List<JObject>>(StringComparer.OrdinalIgnoreCase);
        // ip -> { countryCode, regionCode } (IPProviderURL)
        private static readonly Dictionary<string, JObject> _geo = new Dictionary<string, JObject>();
        // update kind (suite, satuneup, sabackup) -> update attributes (SuiteUpdateCheckUrl...)
        private static readonly Dictionary<string, JObject> _updates = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);
        // userName -> account (Auth, smb2FactorAuthUrl, NodeByIDUrl)
        private static readonly Dictionary<string, JObject> _accounts = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, string> _nodeAccounts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // software name -> "1" when supported (VulnerabilityAppList)
        private static JObject _vulnerabilityApps = new JObject();

        // What the stand-in received, read back through GET /_stub/<name>
        private static readonly Dictionary<string, JArray> _received = new Dictionary<string, JArray>(StringComparer.OrdinalIgnoreCase)
        {
            { "events", new JArray() },        // consumerEventsJWT
            { "smbevents", new JArray() },     // smbEventsUrl
            { "telemetry", new JArray() },     // smbTelemetryUrl (latest record per collection/id)
            { "mails", new JArray() },         // DevicesSendEmail
            { "invites", new JArray() },       // InviteURL
            { "updatechecks", new JArray() },  // update check requests
            { "delivered", new JArray() },     // messages, commands and config updates handed out
            { "refused", new JArray() },       // licence requests refused
            { "requests", new JArray() }       // every request line
        };

        public static int Main(string[] args)
        {
            int port;
            if (args.Length < 1 || !int.TryParse(args[0].TrimStart('-', 'p', 'o', 'r', 't', '='), out port) || port <= 0 || port > 65535)
            {
                Console.Error.WriteLine("usage: CloudStub.exe <port>");
                return 2;
            }

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            try
            {
                listener.Start();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("CloudStub - cannot listen on port " + port + ": " + ex.Message);
                return 1;
            }
            Console.WriteLine("CloudStub listening on http://127.0.0.1:{0}/", port);
            Console.Out.Flush();

            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = listener.GetContext();
                }
                catch (Exception)
                {
                    break;
                }
                ThreadPool.QueueUserWorkItem(_ => _serve(ctx, listener));
            }
            return 0;
        }

        #region Plumbing

        private class Reply
        {
            public int Status = 200;
            public string Body = "";
            public string ContentType = "application/json";
        }

        private static Reply Json(int status, JToken body)
        {
            return new Reply { Status = status, Body = body.ToString(Formatting.None) };
        }

        private static Reply Ok(JToken result = null, string resultName = "Result")
        {
            JObject o = new JObject { { "IsSuccess", true } };
            if (result != null)
            {
                o.Add(resultName, result);
            }
            return Json(200, o);
        }

        private static Reply Fail(int status, string error)
        {
            return Json(status, new JObject { { "IsSuccess", false }, { "Error", error }, { "ErrorMsg", error } });
        }

        private static JToken ParseBody(string body)
        {
            if (string.IsNullOrWhiteSpace(body))
            {
                return null;
            }
            using (JsonTextReader reader = new JsonTextReader(new StringReader(body)))
            {
                reader.DateParseHandling = DateParseHandling.None;
                return JToken.ReadFrom(reader);
            }
        }

        private static string Now()
        {
            return DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
        }

        private static List<T> ListOf<T>(Dictionary<string, List<T>> dic, string key)
        {
            List<T> list;
            if (!dic.TryGetValue(key, out list))
            {
                list = new List<T>();
                dic[key] = list;
            }
            return list;
        }

        private static void _serve(HttpListenerContext ctx, HttpListener listener)
        {
            Reply reply;
            try
            {
                string body;
                using (StreamReader sr = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                {
                    body = sr.ReadToEnd();
                }

                // Callers hand GetEx a base URL and a separate "&a=b" parameter string; accept the
                // parameters whether they arrive after '?' or glued to the path after '&'.
                string raw = Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath);
                Dictionary<string, string> query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                int amp = raw.IndexOf('&');
                string queryText = ctx.Request.Url.Query.TrimStart('?');
                if (amp >= 0)
                {
                    queryText += "&" + raw.Substring(amp + 1);
                    raw = raw.Substring(0, amp);
                }
                foreach (string pair in queryText.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int eq = pair.IndexOf('=');
                    string k = Uri.UnescapeDataString(eq < 0 ? pair : pair.Substring(0, eq));
                    query[k] = eq < 0 ? "" : Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
                }
                string[] seg = raw.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

                lock (_locker)
                {
                    _received["requests"].Add(ctx.Request.HttpMethod + " " + ctx.Request.Url.PathAndQuery);
                }

                if (seg.Length > 0 && seg[0] == "_stub")
                {
                    reply = _admin(ctx.Request.HttpMethod, seg, body, listener);
                }
                else
                {
                    reply = _route(ctx.Request, seg, query, body);
                }
            }
            catch (Exception ex)
            {
                reply = Fail(500, "CloudStub error: " + ex.Message);
            }

            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(reply.Body ?? "");
                ctx.Response.StatusCode = reply.Status;
                ctx.Response.ContentType = reply.ContentType + "; charset=utf-8";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.OutputStream.Close();
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region Cloud endpoints

        private static string At(string[] seg, int i)
        {
            return i < seg.Length ? seg[i] : string.Empty;
        }

        private static Reply _route(HttpListenerRequest req, string[] seg, Dictionary<string, string> query, string body)
        {
            string method = req.HttpMethod.ToUpperInvariant();
            string root = At(seg, 0).ToLowerInvariant();

            switch (root)
            {
                case "heartbeat":                                   // HeartBeatURL
                    return Ok(new JObject { { "Ticks", DateTime.UtcNow.Ticks.ToString() } });

                case "devices":
                    return _devicesRoute(method, seg, query, body);

                case "messages":                                    // Messages, RequestMessageURL
                    return _messagesRoute(seg, query);

                case "commands":                                    // getCommandsURL
                    return _commandsRoute(req, query);

                case "config":                                      // RequestConfigURL
                    return _configRoute(seg, query);

                case "events":                                      // consumerEventsJWT
                    {
                        JToken events = ParseBody(body);
                        JArray list = events as JArray ?? new JArray { events };
                        lock (_locker)
                        {
                            foreach (JToken e in list)
                            {
                                _received["events"].Add(new JObject { { "receivedUtc", Now() }, { "event", e } });
                            }
                        }
                        return Ok(new JObject { { "Received", list.Count } });
                    }

                case "smbevents":                                   // smbEventsUrl + malwareDetectionEvents/webFilteringEvents
                    {
                        JToken events = ParseBody(body);
                        lock (_locker)
                        {
                            _received["smbevents"].Add(new JObject { { "kind", At(seg, 1) }, { "receivedUtc", Now() }, { "event", events } });
                        }
                        return Json(201, new JObject { { "IsSuccess", true } });
                    }

                case "telemetry":                                   // smbTelemetryUrl + Products|Machines|Entitlements|Features/<id>?upsert=true
                    {
                        if (method != "PATCH" && method != "POST")
                        {
                            return Fail(405, "Method not allowed");
                        }
                        string collection = At(seg, 1);
                        string id = At(seg, 2);
                        JToken record = ParseBody(body);
                        lock (_locker)
                        {
                            JArray telemetry = _received["telemetry"];
                            JToken old = telemetry.FirstOrDefault(t => (string)t["collection"] == collection && (string)t["id"] == id);
                            if (old == null && !query.ContainsKey("upsert"))
                            {
                                return Fail(404, "No such record");
                            }
                            old?.Remove();
                            telemetry.Add(new JObject { { "collection", collection }, { "id", id }, { "receivedUtc", Now() }, { "record", record } });
                        }
                        return Json(200, new JObject { { "IsSuccess", true } });
                    }

                case "ip":                                          // GeotLocationProviders: the caller's public address as text
                    return new Reply { Body = req.RemoteEndPoint.Address.ToString() + "\n", ContentType = "text/plain" };

                case "geo":                                         // IPProviderURL
                    {
                        JObject result = new JObject();
                        JToken data = ParseBody(body);
                        lock (_locker)
                        {
                            foreach (JToken ip in (data?["ipAddresses"] as JArray) ?? new JArray())
                            {
                                JObject location;
                                if (_geo.TryGetValue((string)ip, out location))
                                {
                                    result.Add((string)ip, location.DeepClone());
                                }
                            }
                        }
                        return Ok(result);
                    }

                case "update":                                      // SuiteUpdateCheckUrl / SATuneupUpdateCheckUrl / SABackupUpdateCheckUrl
                    {
                        string kind = At(seg, 1);
                        JObject update;
                        lock (_locker)
                        {
                            _received["updatechecks"].Add(new JObject { { "kind", kind }, { "receivedUtc", Now() }, { "request", ParseBody(body) } });
                            _updates.TryGetValue(kind, out update);
                        }
                        // No "result" means no update.
                        return update == null ? Ok() : Ok(update.DeepClone(), "result");
                    }

                case "auth":
                    return _authRoute(seg, body);

                case "nodes":                                       // NodeByIDUrl/<nodeId>
                    {
                        JObject account = _accountOfNode(At(seg, 1));
                        if (account == null)
                        {
                            return Fail(404, "No account is linked to this node");
                        }
                        return Ok(new JObject
                        {
                            { "FirstName", account["FirstName"] }, { "LastName", account["LastName"] },
                            { "Email", account["EmailAddress"] }, { "MyAccountURL", account["MyAccountUrl"] }
                        });
                    }

                case "vulnerability":                               // VulnerabilityAppList
                    lock (_locker)
                    {
                        return Json(200, new JObject { { "error", false }, { "Software", _vulnerabilityApps.DeepClone() } });
                    }

                case "backup":                                      // Backup/<id>[/OneTimeToken|/AuthToken|/Validate], backup services
                    return _backupRoute(method, seg);

                case "entitlement":                                 // licence server: refuses
                case "activation":
                case "deactivate":                                  // DeactivateURL
                    lock (_locker)
                    {
                        _received["refused"].Add(new JObject { { "path", "/" + string.Join("/", seg) }, { "receivedUtc", Now() } });
                    }
                    return Fail(403, "Licence refused: no valid licence key");
            }

            return Fail(404, "Unknown path /" + string.Join("/", seg));
        }

        // The backup provider's sign-in: Backup/<productId>/AuthToken gives a token, Backup/<productId> the
        // account, named after the product id, with the space the SDK replacement (stubs/sosdk) holds for it
        // in its store (SOSSDK_STORE_FOLDER, default <temp>/SosSdkStore: <store>/<login>/index.txt, the size
        // is the 4th column) and, as total, that plus the free space of the store's drive.
        private static Reply _backupRoute(string method, string[] seg)
        {
            string productId = At(seg, 1);
            if (method == "GET" && seg.Length == 3 && At(seg, 2).Equals("AuthToken", StringComparison.OrdinalIgnoreCase))
            {
                return Ok(new JObject { { "Token", Guid.NewGuid().ToString("N") } });
            }
            if (method != "GET" || seg.Length != 2)
            {
                return Fail(404, "No backup account service at /" + string.Join("/", seg));
            }

            string store = Environment.GetEnvironmentVariable("SOSSDK_STORE_FOLDER");
            store = Path.GetFullPath(string.IsNullOrEmpty(store) ? Path.Combine(Path.GetTempPath(), "SosSdkStore") : store);
            string folder = new string(productId.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
            string index = Path.Combine(store, folder, "index.txt");
            long used = 0;
            if (File.Exists(index))
            {
                used = File.ReadAllLines(index).Select(l => l.Split('\t')).Where(p => p.Length == 6).Sum(p => long.Parse(p[3]));
            }
            long free = new DriveInfo(Path.GetPathRoot(store)).AvailableFreeSpace;
            return Ok(new JObject
            {
                { "Username", productId }, { "IsSuspended", false }, { "Status", "Active" },
                { "UsedSpaceBytes", used }, { "TotalSpaceBytes", used + free }
            });
        }

        private static JObject _accountOfNode(string nodeId)
        {
            lock (_locker)
            {
                string userName;
                JObject account;
                if (_nodeAccounts.TryGetValue(nodeId, out userName) && _accounts.TryGetValue(userName, out account))
                {
                    return account;
                }
            }
            return null;
        }

        private static Reply _authRoute(string[] seg, string body)
        {
            if (At(seg, 1).Equals("2fa", StringComparison.OrdinalIgnoreCase))      // smb2FactorAuthUrl (form encoded)
            {
                Dictionary<string, string> form = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (string pair in (body ?? "").Split('&'))
                {
                    int eq = pair.IndexOf('=');
                    if (eq > 0)
                    {
                        form[Uri.UnescapeDataString(pair.Substring(0, eq))] = Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
                    }
                }
                string accountId, code;
                form.TryGetValue("userAccountId", out accountId);
                form.TryGetValue("verificationCode", out code);
                lock (_locker)
                {
                    bool match = _accounts.Values.Any(a => (string)a["AccountId"] == accountId
                                                         && !string.IsNullOrEmpty((string)a["VerificationCode"])
                                                         && (string)a["VerificationCode"] == code);
                    return match ? Ok() : Fail(403, "Verification code denied");
                }
            }

            // Auth: { nodeId, userName, password }
            JToken login = ParseBody(body);
            string user = (string)login?["userName"] ?? "";
            lock (_locker)
            {
                JObject account;
                if (!_accounts.TryGetValue(user, out account) || (string)account["password"] != (string)login?["password"])
                {
                    return Fail(401, "Invalid user name or password");
                }
                string nodeId = (string)login["nodeId"];
                if (!string.IsNullOrEmpty(nodeId))
                {
                    _nodeAccounts[nodeId] = user;
                }
                return Ok(new JObject
                {
                    { "FirstName", account["FirstName"] }, { "LastName", account["LastName"] },
                    { "EmailAddress", account["EmailAddress"] }, { "MyAccountUrl", account["MyAccountUrl"] }
                });
            }
        }

        private static Reply _devicesRoute(string method, string[] seg, Dictionary<string, string> query, string body)
        {
            string sub = At(seg, 1).ToLowerInvariant();

            if (sub == "sendemail")                                  // DevicesSendEmail
            {
                lock (_locker)
                {
                    _received["mails"].Add(new JObject { { "receivedUtc", Now() }, { "mail", ParseBody(body) } });
                }
                return Ok();
            }
            if (sub == "invite")                                     // InviteURL(email, productId)
            {
                string email, productId;
                query.TryGetValue("email", out email);
                query.TryGetValue("productId", out productId);
                if (string.IsNullOrEmpty(email))
                {
                    return Fail(400, "email is required");
                }
                lock (_locker)
                {
                    _received["invites"].Add(new JObject { { "email", email }, { "productId", productId }, { "receivedUtc", Now() } });
                }
                return Ok();
            }
            if (sub == "get")                                        // DevicesGet/<nodeId>
            {
                lock (_locker)
                {
                    JObject device;
                    if (!_devices.TryGetValue(At(seg, 2), out device) || (string)device["Status"] == "Deleted")
                    {
                        return Fail(404, "Unknown device " + At(seg, 2));
                    }
                    return Ok(device.DeepClone());
                }
            }
            if (sub == "delete")                                     // DeviceSoftDeleteURL/<deviceId>
            {
                lock (_locker)
                {
                    JObject device;
                    if (!_devices.TryGetValue(At(seg, 2), out device))
                    {
                        return Fail(404, "Unknown device " + At(seg, 2));
                    }
                    device["Status"] = "Deleted";
                    return Ok();
                }
            }

            if (method == "POST")                                    // Devices: DevicePostData upsert
            {
                JToken post = ParseBody(body);
                string deviceId = (string)post?["DeviceId"];
                if (string.IsNullOrEmpty(deviceId))
                {
                    return Fail(400, "DeviceId is required");
                }
                lock (_locker)
                {
                    JObject device;
                    if (!_devices.TryGetValue(deviceId, out device))
                    {
                        device = new JObject
                        {
                            { "DeviceId", deviceId }, { "Name", deviceId }, { "DeviceType", "PCSecure" },
                            { "CreatedDate", Now() }, { "Status", "Active" }, { "ImageUrl", "" }, { "Details", new JArray() }
                        };
                        _devices[deviceId] = device;
                    }
                    // Null fields (details-only posts) keep what the server holds.
                    foreach (string field in new[] { "Name", "Status", "ImageUrl" })
                    {
                        if (post[field] != null && post[field].Type != JTokenType.Null)
                        {
                            device[field] = post[field];
                        }
                    }
                    if (post["Details"] is JArray details)
                    {
                        device["Details"] = details.DeepClone();
                    }
                    if ((string)device["Status"] == "Deleted")
                    {
                        device["Status"] = "Active";
                    }
                    device["LastSyncDate"] = Now();
                    return Ok(device.DeepClone());
                }
            }

            // Devices/<nodeId>: the node's device as CurrentDevice, the other devices as Results.
            string nodeId = At(seg, 1);
            string deviceType;
            query.TryGetValue("deviceType", out deviceType);
            bool includeDetails = !query.ContainsKey("includeDetails") || query["includeDetails"].Equals("true", StringComparison.OrdinalIgnoreCase);
            int pageSize, pageNumber;
            if (!query.ContainsKey("pageSize") || !int.TryParse(query["pageSize"], out pageSize) || pageSize <= 0) pageSize = 50;
            if (!query.ContainsKey("pageNumber") || !int.TryParse(query["pageNumber"], out pageNumber) || pageNumber <= 0) pageNumber = 1;

            lock (_locker)
            {
                Func<JObject, JObject> view = d =>
                {
                    JObject c = (JObject)d.DeepClone();
                    if (!includeDetails) c["Details"] = new JArray();
                    return c;
                };
                List<JObject> others = _devices.Values
                    .Where(d => (string)d["Status"] != "Deleted" && !((string)d["DeviceId"]).Equals(nodeId, StringComparison.OrdinalIgnoreCase))
                    .Where(d => string.IsNullOrEmpty(deviceType) || ((string)d["DeviceType"]).Equals(deviceType, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(d => (string)d["CreatedDate"]).ToList();
                JObject current;
                JObject o = new JObject
                {
                    { "IsSuccess", true }, { "TotalResults", others.Count }, { "PageNumber", pageNumber }, { "PageSize", pageSize },
                    { "Results", new JArray(others.Skip((pageNumber - 1) * pageSize).Take(pageSize).Select(view)) }
                };
                if (_devices.TryGetValue(nodeId, out current) && (string)current["Status"] != "Deleted")
                {
                    o["CurrentDevice"] = view(current);
                }
                return Json(200, o);
            }
        }

        private static void _delivered(string kind, string to, JToken item)
        {
            _received["delivered"].Add(new JObject { { "kind", kind }, { "to", to }, { "deliveredUtc", Now() }, { "item", item.DeepClone() } });
        }

        private static Reply _messagesRoute(string[] seg, Dictionary<string, string> query)
        {
            // Messages/<nodeId>?suiteType=..  or  Messages/request/<nodeId>?type=..
            bool requested = At(seg, 1).Equals("request", StringComparison.OrdinalIgnoreCase);
            string nodeId = requested ? At(seg, 2) : At(seg, 1);
            string requestType, suiteType;
            query.TryGetValue("type", out requestType);
            query.TryGetValue("suiteType", out suiteType);

            JArray results = new JArray();
            lock (_locker)
            {
                List<JObject> held = ListOf(_messages, nodeId);
                foreach (JObject m in held.ToList())
                {
                    string mRequestType = (string)m["RequestType"];
                    string mSuiteType = (string)m["SuiteType"];
                    bool match = requested
                        ? !string.IsNullOrEmpty(mRequestType) && mRequestType.Equals(requestType ?? "", StringComparison.OrdinalIgnoreCase)
                        : string.IsNullOrEmpty(mRequestType) && (string.IsNullOrEmpty(mSuiteType) || mSuiteType.Equals(suiteType ?? "", StringComparison.OrdinalIgnoreCase));
                    if (match)
                    {
                        results.Add(m.DeepClone());
                        held.Remove(m);
                        _delivered("message", nodeId, m);
                    }
                }
            }
            return Ok(results, "Results");
        }

        private static Reply _commandsRoute(HttpListenerRequest req, Dictionary<string, string> query)
        {
            string deviceId;
            if (!query.TryGetValue("deviceId", out deviceId))
            {
                deviceId = req.Headers["DeviceId"];
            }
            bool peek = query.ContainsKey("peek") && query["peek"].Equals("true", StringComparison.OrdinalIgnoreCase);

            JArray results = new JArray();
            lock (_locker)
            {
                List<JObject> held = ListOf(_commands, deviceId ?? "");
                foreach (JObject c in held)
                {
                    results.Add(c.DeepClone());
                    if (!peek)
                    {
                        _delivered("command", deviceId, c);
                    }
                }
                if (!peek)
                {
                    held.Clear();
                }
                if (query.ContainsKey("includeIntervalUpdate") && query["includeIntervalUpdate"].Equals("true", StringComparison.OrdinalIgnoreCase))
                {
                    long interval;
                    if (!_commandIntervals.TryGetValue(deviceId ?? "", out interval))
                    {
                        interval = 300;
                    }
                    results.Add(new JObject { { "Id", Guid.NewGuid().ToString() }, { "Command", "IntervalUpdate" }, { "CurrentInterval", interval } });
                }
            }
            return Ok(results);
        }

        private static Reply _configRoute(string[] seg, Dictionary<string, string> query)
        {
            string nodeId = At(seg, 1);
            string type = At(seg, 2);
            lock (_locker)
            {
                if (!string.IsNullOrEmpty(type))                    // config/<nodeId>/<type>: the effective policy
                {
                    Dictionary<string, JObject> byType;
                    JObject policy;
                    if (!_policies.TryGetValue(nodeId, out byType) || !byType.TryGetValue(type, out policy))
                    {
                        return Fail(404, "No " + type + " for " + nodeId);
                    }
                    return Ok(policy.DeepClone());
                }

                // config/<nodeId>: queued updates, marked delivered unless peek=True
                bool peek = query.ContainsKey("peek") && query["peek"].Equals("true", StringComparison.OrdinalIgnoreCase);
                List<JObject> queued = ListOf(_configQueue, nodeId);
                JArray results = new JArray(queued.Select(q => q.DeepClone()));
                if (!peek)
                {
                    foreach (JObject q in queued)
                    {
                        _delivered("config", nodeId, q);
                    }
                    queued.Clear();
                }
                return Ok(results, "Results");
            }
        }

        #endregion

        #region Test-side paths (/_stub/...)

        private static Reply _admin(string method, string[] seg, string body, HttpListener listener)
        {
            string what = At(seg, 1).ToLowerInvariant();
            string key = At(seg, 2);
            JToken data = ParseBody(body);

            if (what == "shutdown")         // GET or POST /_stub/shutdown: stop listening
            {
                ThreadPool.QueueUserWorkItem(_ => { Thread.Sleep(200); listener.Stop(); });
                return Ok();
            }

            lock (_locker)
            {
                if (method == "GET")
                {
                    if (what == "devices") return Ok(new JArray(_devices.Values.Select(d => d.DeepClone())), "Results");
                    if (what == "pending")
                    {
                        return Ok(new JObject
                        {
                            { "messages", JObject.FromObject(_messages) }, { "commands", JObject.FromObject(_commands) },
                            { "config", JObject.FromObject(_configQueue) }
                        });
                    }
                    JArray list;
                    if (_received.TryGetValue(what, out list)) return Ok(list.DeepClone(), "Results");
                    return Fail(404, "Unknown stub collection " + what);
                }

                switch (what)
                {
                    case "messages":        // POST /_stub/messages/<nodeId>  message object or array
                        foreach (JToken m in data as JArray ?? new JArray { data })
                        {
                            ListOf(_messages, key).Add((JObject)m);
                        }
                        return Ok();

                    case "commands":        // POST /_stub/commands/<deviceId>  {Id, Command} or array; /_stub/commands/<deviceId>/interval  {CurrentInterval}
                        if (At(seg, 3).Equals("interval", StringComparison.OrdinalIgnoreCase))
                        {
                            _commandIntervals[key] = (long)data["CurrentInterval"];
                            return Ok();
                        }
                        foreach (JToken c in data as JArray ?? new JArray { data })
                        {
                            JObject command = (JObject)c;
                            if (command["Id"] == null) command["Id"] = Guid.NewGuid().ToString();
                            ListOf(_commands, key).Add(command);
                        }
                        return Ok();

                    case "policies":        // PUT /_stub/policies/<nodeId>/<type>  policy JSON; also queued as a config update
                        {
                            string type = At(seg, 3);
                            if (string.IsNullOrEmpty(type) || !(data is JObject))
                            {
                                return Fail(400, "Use /_stub/policies/<nodeId>/<type> with a policy object");
                            }
                            Dictionary<string, JObject> byType;
                            if (!_policies.TryGetValue(key, out byType))
                            {
                                byType = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);
                                _policies[key] = byType;
                            }
                            byType[type] = (JObject)data;
                            ListOf(_configQueue, key).Add(new JObject { { "type", type }, { "content", data.ToString(Formatting.None) } });
                            return Ok();
                        }

                    case "config":          // POST /_stub/config/<nodeId>  {type, content}: a config update only
                        ListOf(_configQueue, key).Add((JObject)data);
                        return Ok();

                    case "geo":             // PUT /_stub/geo/<ip>  {countryCode, regionCode}
                        _geo[key] = (JObject)data;
                        return Ok();

                    case "updates":         // PUT /_stub/updates/<suite|satuneup|sabackup>  update attributes
                        _updates[key] = (JObject)data;
                        return Ok();

                    case "vulnerability":   // PUT /_stub/vulnerability  { "<software name>": "1", ... }
                        _vulnerabilityApps = (JObject)data;
                        return Ok();

                    case "accounts":        // POST /_stub/accounts  {userName, password, AccountId, VerificationCode, FirstName, LastName, EmailAddress, MyAccountUrl}
                        _accounts[(string)data["userName"]] = (JObject)data;
                        return Ok();
                }
            }
            return Fail(404, "Unknown stub path");
        }

        #endregion
    }
}
