/*
 * Loads the alert data for one report email from a JSON or XML file, groups the alerts by user and
 * alert type, and renders them into an HTML body through EmailBuilder. Generate picks the loader
 * by LocalConfig.MyKidsJsonDB. Each loader fills a shared MyKidsEmailInfo with sender and header
 * fields and collects raw alerts into MyKidsAlertsData. BuildAlertsDataPerUser then turns that
 * into the nested per-user dictionary the alerts body reads. The XML loader also rewrites its
 * input file as UTF-8 before parsing, and failures are logged and reported as a false return
 * instead of being thrown.
 */
using Newtonsoft.Json;
using Jalvivik.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;


namespace Jalvivik.ObjectModule.MyKids.Reports
{
    public static class MyKidsAlertReport
    {
        /// <summary>
        /// filePath is the alert data file and htmlFilesPath the folder holding the four HTML
        /// templates. A loader that fails returns false before outEmail is touched. True means
        /// outEmail received the header fields and a composed body.
        /// </summary>
        public static bool Generate(string filePath, string htmlFilesPath, ref MyKidsEmail outEmail)
        {
            Logger.Instance.Trace($"MyKidsAlertReport : Generate invoked. filePath={filePath}, htmlFilesPath={htmlFilesPath}");
            try
            {
                MyKidsEmailInfo emailInfo = new MyKidsEmailInfo();
                if (LocalConfig.MyKidsJsonDB)
                {
                    if (CreateFromJson(filePath, ref emailInfo))
                    {
                        string reportTemplate = "", emailTemplate = "", rowTemplate = "", emptyEmailTemplate = "";

                        var emailTemplateFile = System.IO.Path.Combine(htmlFilesPath, "alerts_email_template.htm");
                        // The encoding detected from the main template is reused for the other
                        // three files, so all four templates must be saved in that same encoding.
                        var encoding = CommonHelper.GetFileEncoding(emailTemplateFile);
                        reportTemplate = System.IO.File.ReadAllText(emailTemplateFile, encoding);
                        rowTemplate = System.IO.File.ReadAllText(System.IO.Path.Combine(htmlFilesPath, "row_template.htm"), encoding);
                        emailTemplate = System.IO.File.ReadAllText(System.IO.Path.Combine(htmlFilesPath, "user_alerts_email_template.htm"), encoding);
                        emptyEmailTemplate = System.IO.File.ReadAllText(System.IO.Path.Combine(htmlFilesPath, "empty_row_template.htm"), encoding);

                        // The array order must match the indexes used in ComposeReportAlertsBody:
                        // page, per-user section, alert row, then the empty-row template. The read
                        // order above differs, but only this order matters.
                        EmailBuilder emailBuilder = new EmailBuilder(new string[] { reportTemplate, emailTemplate, rowTemplate, emptyEmailTemplate });
                        outEmail.From = emailInfo.From;
                        outEmail.FromDisplay = emailInfo.FromDisplay;
                        outEmail.SendTo = emailInfo.SendTo;
                        outEmail.Subject = emailInfo.Subject;
                        // Body is assigned last. If composing throws, the From, FromDisplay,
                        // SendTo and Subject values already copied stay on outEmail while the
                        // catch returns false.
                        outEmail.Body = emailBuilder.ComposeReportAlertsBody(emailInfo);
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    // A false result here falls through to the final return false, matching the
                    // JSON branch.
                    if (CreateFromXml(filePath, ref emailInfo))
                    {
                        string reportTemplate = "", emailTemplate = "", rowTemplate = "", emptyEmailTemplate = "";

                        var emailTemplateFile = System.IO.Path.Combine(htmlFilesPath, "alerts_email_template.htm");
                        var encoding = CommonHelper.GetFileEncoding(emailTemplateFile);
                        reportTemplate = System.IO.File.ReadAllText(emailTemplateFile, encoding);
                        rowTemplate = System.IO.File.ReadAllText(System.IO.Path.Combine(htmlFilesPath, "row_template.htm"), encoding);
                        emailTemplate = System.IO.File.ReadAllText(System.IO.Path.Combine(htmlFilesPath, "user_alerts_email_template.htm"), encoding);
                        emptyEmailTemplate = System.IO.File.ReadAllText(System.IO.Path.Combine(htmlFilesPath, "empty_row_template.htm"), encoding);

                        EmailBuilder emailBuilder = new EmailBuilder(new string[] { reportTemplate, emailTemplate, rowTemplate, emptyEmailTemplate });
                        outEmail.From = emailInfo.From;
                        outEmail.FromDisplay = emailInfo.FromDisplay;
                        outEmail.SendTo = emailInfo.SendTo;
                        outEmail.Subject = emailInfo.Subject;
                        outEmail.Body = emailBuilder.ComposeReportAlertsBody(emailInfo);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as a missing template file, is logged together with its inner
                // exception (one level deep) and ends in false.
                string msg = ex.Message;
                Logger.Instance.Error($"Exception caught in MyKidsAlertReport.Generate : {msg}", ex, false);
                if (ex.InnerException != null)
                {
                    string innerMsg = ex.InnerException.Message;
                    Logger.Instance.Error($"Inner exception: {innerMsg}", ex.InnerException, false);
                }
            }
            return false;
        }

        /// <summary>
        /// Reads an XML file with an EmailInfo element and RestrictedAccess, RestrictedOverride and
        /// RestrictedParentalControlAccess lists of item elements. Before loading, the file on disk
        /// is rewritten as UTF-8, and a failed rewrite is only logged.
        /// </summary>
        private static bool CreateFromXml(string xmlFilePath, ref MyKidsEmailInfo emailInfo)
        {
            Logger.Instance.Trace($"MyKidsAlertReport.CreateFromXml - invoked with path {xmlFilePath}");

            try
            {
                var encoding = CommonHelper.GetFileEncoding(xmlFilePath);
                try
                {
                    var str = System.IO.File.ReadAllText(xmlFilePath, encoding);
                    // File.WriteAllText with no encoding writes UTF-8 and overwrites the source
                    // file, so the declaration is made to say utf-8 too. If the rewrite fails, the
                    // error is logged and loading still goes ahead with the file unchanged.
                    XDocument converted = XDocument.Parse(str, LoadOptions.PreserveWhitespace);
                    if (converted.Declaration != null)
                    {
                        converted.Declaration.Encoding = "utf-8";
                        // The declaration is prepended by hand because XDocument.ToString leaves
                        // it out. DisableFormatting together with PreserveWhitespace keeps the
                        // original layout.
                        str = converted.Declaration + converted.ToString(SaveOptions.DisableFormatting);
                    }
                    System.IO.File.WriteAllText(xmlFilePath, str);
                    Logger.Instance.Trace("MyKidsAlertReports.CreateFromXml - File " + xmlFilePath + " converted from encoding:" + encoding.EncodingName + " to UTF8.");
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("MyKidsAlertReports.CreateFromXml - Error converting " + xmlFilePath + " from encoding:" + encoding.EncodingName + " to UTF8, Error:" + ex.Message, false);
                }

                // If the rewrite above failed, this loads the file as it was.
                XDocument doc = XDocument.Load(xmlFilePath);

                // These queries are lazy and run only in the foreach loops below. A missing child
                // element makes Element return null, so reading Value throws
                // NullReferenceException, which the outer catch turns into false.
                var xparent = from item in doc.Descendants("EmailInfo")
                              select new
                              {
                                  sendTo_ = item.Element("SendTo").Value,
                                  from_ = item.Element("From").Value,
                                  fromDisplay_ = item.Element("FromDisplay").Value,
                                  subject_ = item.Element("Subject").Value,
                                  title_ = item.Element("Title").Value,
                                  recipientName_ = item.Element("RecipientName").Value,
                                  userName_ = item.Element("UserName").Value,
                              };

                var xAccessAlerts = from item in doc.Descendants("RestrictedAccess").Elements("item")
                                    select new
                                    {
                                        userName_ = item.Element("UserName").Value,
                                        domain_ = item.Element("Data").Value,
                                        time_ = item.Element("Time").Value
                                    };

                var xOverrideAlerts = from item in doc.Descendants("RestrictedOverride").Elements("item")
                                      select new
                                      {
                                          userName_ = item.Element("UserName").Value,
                                          domain_ = item.Element("Data").Value,
                                          time_ = item.Element("Time").Value
                                      };

                // Parental items are read without a Data element, so these alerts keep a null
                // Domain.
                var xParentalAlerts = from item in doc.Descendants("RestrictedParentalControlAccess").Elements("item")
                                      select new
                                      {
                                          userName_ = item.Element("UserName").Value,
                                          time_ = item.Element("Time").Value
                                      };

                if (xparent != null)
                {
                    // Only the first EmailInfo element is used. With none, the header fields keep
                    // whatever emailInfo already held.
                    foreach (var item in xparent)
                    {
                        emailInfo.SendTo = item.sendTo_;
                        emailInfo.From = item.from_;
                        emailInfo.FromDisplay = item.fromDisplay_;
                        emailInfo.Subject = item.subject_;
                        emailInfo.Title = item.title_;
                        emailInfo.RecipientName = item.recipientName_;
                        emailInfo.UserName = item.userName_;
                        break; // There should only be 1 item in xparent
                    }
                }

                MyKidsAlertsData colAlerts = new MyKidsAlertsData();

                if (xAccessAlerts != null)
                {
                    foreach (var item in xAccessAlerts)
                    {
                        MyKidsAlertInfo alertInfo = new MyKidsAlertInfo();
                        alertInfo.UserName = item.userName_;
                        alertInfo.Domain = item.domain_;
                        alertInfo.Time = item.time_;
                        colAlerts.AccessAlerts.Add(alertInfo);
                    }
                }

                if (xOverrideAlerts != null)
                {
                    foreach (var item in xOverrideAlerts)
                    {
                        MyKidsAlertInfo alertInfo = new MyKidsAlertInfo();
                        alertInfo.UserName = item.userName_;
                        alertInfo.Domain = item.domain_;
                        alertInfo.Time = item.time_;
                        colAlerts.OverrideAlerts.Add(alertInfo);
                    }
                }

                if (xParentalAlerts != null)
                {
                    foreach (var item in xParentalAlerts)
                    {
                        MyKidsAlertInfo alertInfo = new MyKidsAlertInfo();
                        alertInfo.UserName = item.userName_;
                        alertInfo.Time = item.time_;
                        colAlerts.ParentalAccountAlerts.Add(alertInfo);
                    }
                }

                // Grouping waits until all three lists are filled, because it replaces
                // emailInfo.AlertsData in one step.
                BuildAlertsDataPerUser(colAlerts, ref emailInfo);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Exception caught in MyKidsAlertReport.CreateFromXml", ex, false);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Copies the header fields and the three alert lists of a MyKidsEmailInfoJson file into
        /// emailInfo. A null deserialization result is turned into an exception, so the single
        /// catch logs it and returns false.
        /// </summary>
        private static bool CreateFromJson(string jsonFilePath, ref MyKidsEmailInfo emailInfo)
        {
            Logger.Instance.Trace($"MyKidsAlertReport.CreateFromJson - invoked with path {jsonFilePath}");

            try
            {
                // No encoding is passed, so ReadAllText honours a byte order mark and otherwise
                // reads UTF-8. Unlike the XML path, the file is not rewritten.
                var txt = System.IO.File.ReadAllText(jsonFilePath);

                var info = NewtonsoftHelper.DeserializeObject<MyKidsEmailInfoJson>(txt, true, false);
                if (info == null) throw new Exception($"Failed to DeserializeObject the json file");

                emailInfo.SendTo = info.SendTo;
                emailInfo.From = info.From;
                emailInfo.FromDisplay = info.FromDisplay;
                emailInfo.Subject = info.Subject;
                emailInfo.Title = info.Title;
                emailInfo.RecipientName = info.RecipientName;
                emailInfo.UserName = info.UserName;

                MyKidsAlertsData colAlerts = new MyKidsAlertsData();

                // If a deserialized list is null, its foreach throws, and the catch turns that
                // into false; this holds for all three lists.
                foreach (var item in info.RestrictedAccess)
                {
                    MyKidsAlertInfo alertInfo = new MyKidsAlertInfo();
                    alertInfo.UserName = item.UserName;
                    alertInfo.Domain = item.Domain;
                    alertInfo.Time = item.Time;
                    colAlerts.AccessAlerts.Add(alertInfo);
                }

                foreach (var item in info.RestrictedOverride)
                {
                    MyKidsAlertInfo alertInfo = new MyKidsAlertInfo();
                    alertInfo.UserName = item.UserName;
                    alertInfo.Domain = item.Domain;
                    alertInfo.Time = item.Time;
                    colAlerts.OverrideAlerts.Add(alertInfo);
                }

                // Domain is copied for parental alerts here, but the alerts body shows "Parent" in
                // its place.
                foreach (var item in info.ParentalRestrictedAccess)
                {
                    MyKidsAlertInfo alertInfo = new MyKidsAlertInfo();
                    alertInfo.UserName = item.UserName;
                    alertInfo.Domain = item.Domain;
                    alertInfo.Time = item.Time;
                    colAlerts.ParentalAccountAlerts.Add(alertInfo);
                }

                BuildAlertsDataPerUser(colAlerts, ref emailInfo);

                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Exception caught in MyKidsAlertReport.CreateFromJson", ex, false);
                return false;
            }
        }

        /// <summary>
        /// Rebuilds emailInfo.AlertsData as a map from user name to alert type to alerts. LINQ
        /// grouping keeps users in first-appearance order and keeps each group's original order.
        /// For example, access alerts (ann, a.com), (bob, b.com), (ann, c.com) plus one override
        /// (bob, d.com) give ann with AccessAttempt [a.com, c.com]. The same input gives bob with
        /// AccessAttempt [b.com] and OverrideAttempt [d.com].
        /// </summary>
        private static void BuildAlertsDataPerUser(MyKidsAlertsData alertsData, ref MyKidsEmailInfo emailInfo)
        {
            emailInfo.AlertsData = new Dictionary<string, Dictionary<AlertType, List<MyKidsAlertInfo>>>();

            // Organize Access Attempts by UserName
            var colAccessAlertsByUser = (from u in alertsData.AccessAlerts
                                         group u by u.UserName into grp
                                         select new
                                         {
                                             UserName = grp.Key,
                                             Alerts = grp.ToList()
                                         }).ToList();

            // Organize Override Attempts by UserName
            var colOverrideAlertsByUser = (from u in alertsData.OverrideAlerts
                                           group u by u.UserName into grp
                                           select new
                                           {
                                               UserName = grp.Key,
                                               Alerts = grp.ToList()
                                           }).ToList();

            // Organize Parental Account Access Attempts by UserName
            var colParentalAlertsByUser = (from u in alertsData.ParentalAccountAlerts
                                           group u by u.UserName into grp
                                           select new
                                           {
                                               UserName = grp.Key,
                                               Alerts = grp.ToList()
                                           }).ToList();

            // A user's entry is created the first time any alert type mentions them. The type key
            // is then added without a check, because grouping yields at most one group per user
            // for each type and the dictionary starts empty.
            foreach (var grp in colAccessAlertsByUser)
            {
                // A null UserName makes ContainsKey throw ArgumentNullException, which the
                // callers' catch blocks turn into false.
                if (!emailInfo.AlertsData.ContainsKey(grp.UserName))
                {
                    Dictionary<AlertType, List<MyKidsAlertInfo>> colAlerts = new Dictionary<AlertType, List<MyKidsAlertInfo>>();
                    emailInfo.AlertsData.Add(grp.UserName, colAlerts);
                }
                emailInfo.AlertsData[grp.UserName].Add(AlertType.AccessAttempt, grp.Alerts);
            }

            foreach (var grp in colOverrideAlertsByUser)
            {
                if (!emailInfo.AlertsData.ContainsKey(grp.UserName))
                {
                    Dictionary<AlertType, List<MyKidsAlertInfo>> colAlerts = new Dictionary<AlertType, List<MyKidsAlertInfo>>();
                    emailInfo.AlertsData.Add(grp.UserName, colAlerts);
                }
                emailInfo.AlertsData[grp.UserName].Add(AlertType.OverrideAttempt, grp.Alerts);
            }

            foreach (var grp in colParentalAlertsByUser)
            {
                if (!emailInfo.AlertsData.ContainsKey(grp.UserName))
                {
                    Dictionary<AlertType, List<MyKidsAlertInfo>> colAlerts = new Dictionary<AlertType, List<MyKidsAlertInfo>>();
                    emailInfo.AlertsData.Add(grp.UserName, colAlerts);
                }
                emailInfo.AlertsData[grp.UserName].Add(AlertType.ParentalAcountAccessAttempt, grp.Alerts);
            }
        }
    }
}
