/*
 * Builds a JSON report of VPN and Wi-Fi network events from the last N days. GetFullReport turns
 * its text argument into a time window and queries the Events table for rows at or after that
 * time. It turns each row's RowJsonData into a report line whose text and severity depend on the
 * row's Subtype. VPN-connected rows produce no line; their channel IDs are collected instead, and
 * matching lines are relabeled once all rows are read.
 */
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Common;
using Jalvivik.ObjectModule.VPN;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Jalvivik.DAL
{
    public class VPNDal
    {
        /// <summary>
        /// Column order matters here: the loop reads Subtype at index 1 and RowJsonData at index 5.
        /// </summary>
        private static string FullReportSQL = "SELECT Type, Subtype, ID, Time, Val, RowJsonData from Events where [Time] >= @time";
        /// <summary>
        /// Returns a list holding one JSON string of report lines. Parse, query or serialization
        /// errors give an empty list, while an error in a single row only drops that row.
        /// </summary>
        public static List<string> GetFullReport(string data)
        {
            List<ReportLineEx2> lines = new List<ReportLineEx2>();
            ReportLineEx2 line = null;
            string TAG = nameof(VPNDal);
            GenericPacket packet = new GenericPacket();

            try
            {
                //A value of 0 loads the default ROI period, else the last (days)
                int days = 0;

                try
                {
                    // Non-numeric input such as "abc" is rethrown with context and reaches the
                    // outer catch, which logs it and returns an empty list.
                    days = int.Parse(data);
                }
                catch (Exception ex1)
                {
                    throw new InvalidOperationException($"{TAG} GetFullReport Parse {data} Error: {ex1.Message}");
                }
                
                if (days == 0)
                {
                    // Zero falls back to the configured ROI period, so "0" and "7" give the same
                    // window when that period is 7.
                    days = Convert.ToInt32(GlobalVar.ROIPeriod);
                }
                
                // Example: days = 7 at noon today gives the time_t of noon seven days ago, and
                // every event at or after it is included.
                int from_time = CommonHelper.DateTimeToTimeT(DateTime.Now.AddDays(-days));

                List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>>();
                parameters.Add(new KeyValuePair<string, string>("@time", from_time.ToString()));

                DataTable dataTable = CommonDAL.GetDataBaseTable(CommonDAL.VPNDataBaseFilePath, FullReportSQL, parameters);
                // Maps each channel ID that saw a VPN-connected event to that subtype; because it
                // is keyed by channel, repeated events collapse into one entry.
                Dictionary<string, string> LinksSlideOut = new Dictionary<string, string>();

                foreach (DataRow row in dataTable.Rows)
                {
                    try
                    {
                        line = new ReportLineEx2();
                        line.ReportLineFormat = ReportLineFormat.LinkSubTextLink;

                        packet.Reset();
                        // The packet is rebuilt from column 5, the RowJsonData JSON, and all later
                        // reads use this fresh instance.
                        packet.GetPacket(row[5].ToString());
                        packet = new GenericPacket(row[5].ToString());

                        // Index 1 is Subtype, not Type, given the SELECT order; ExtraInfo keeps it
                        // on the line.
                        string type = row[1].ToString();

                        line.ExtraInfo = type;

                        // Missing keys default to 0 and an empty adapter name; the strength
                        // decides severity for detection, added-to-trusted and
                        // removed-from-trusted events.
                        PasswordStrength passwordStrength = (PasswordStrength)packet.GetIntValue("passwordStrength", 0);
                        string AdapaterName = packet.GetValue("AdapaterName", string.Empty);

                        if (type == Protocol.VPN.SubTypeDetectionEvent)
                        {
                            // An open network gets High severity; any other strength gets Medium.
                            if (passwordStrength == PasswordStrength.OpenPassword)
                            {
                                line.Text = ResourceMgr.Instance.GetTokendStringValue("JID_CC_WIFI_NOPWD_NET_DETECTED", new List<string> { AdapaterName });
                                line.HighlightedText = AdapaterName;
                                line.Severity = ReportSeverity.High;
                            }
                            else
                            {
                                line.Text = ResourceMgr.Instance.GetTokendStringValue("JID_CC_WIFI_NET_DETECTED", new List<string> { AdapaterName });
                                line.HighlightedText = AdapaterName;
                                line.Severity = ReportSeverity.Medium;
                            }
                        }
                        else if (type == Protocol.VPN.SubTypeDetectionIgnoredTrustedNetwork)
                        {
                            line.Text = ResourceMgr.Instance.GetTokendStringValue("JID_CC_WIFI_NET_TRUSTED", new List<string> { AdapaterName });
                            line.HighlightedText = AdapaterName;
                            line.Severity = ReportSeverity.Normal;
                        }
                        else if (type == Protocol.VPN.SubTypeDetectionIgnoredVPNAlreadyConnected)
                        {
                            line.Text = ResourceMgr.Instance.GetTokendStringValue("JID_CC_WIFI_NET_DETECTED_VPN_ALREADY_ENABLED", new List<string> { AdapaterName });
                            line.HighlightedText = AdapaterName;
                            line.Severity = ReportSeverity.Normal;
                        }
                        else if (type == Protocol.VPN.SubTypeVPNAddedToTrustedFromIPM)
                        {
                            line.Text = ResourceMgr.Instance.GetTokendStringValue("JID_CC_WIFI_NOPWD_NET_DETECTED_ADDED_TO_TRUSTED", new List<string> { AdapaterName });
                            line.HighlightedText = AdapaterName;
                            line.Severity = (passwordStrength == PasswordStrength.OpenPassword) ? ReportSeverity.High : ReportSeverity.Normal;
                        }
                        else if (type == Protocol.VPN.SubTypeRemovedFromTrustedNetworks)
                        {
                            line.Text = ResourceMgr.Instance.GetTokendStringValue("JID_CC_WIFI_REMOVED_FROM_TRUSTED", new List<string> { AdapaterName });
                            line.HighlightedText = AdapaterName;
                            line.Severity = (passwordStrength == PasswordStrength.OpenPassword) ? ReportSeverity.High : ReportSeverity.Normal;
                        }
                        else if (type == Protocol.VPN.SubTypeVPNConnectedFromIPM)
                        {
                            // No line is built for this event; it only marks the channel so that
                            // channel's lines are relabeled after the loop.
                            LinksSlideOut[packet.channelid] = type;
                            continue;
                        }
                        else if (type == Protocol.VPN.SubTypeDetectionIgnoredLocationServicesRequired)
                        {
                            line.Text = ResourceMgr.Instance.GetStringValue("JID_CC_LOCATION_SERVICES_REQUIRED");
                            line.Severity = ReportSeverity.High;
                            // This line sets no HighlightedText; the tuple maps a placeholder to a
                            // localized label and a settings URI.
                            line.TokensProperties.Add(new Tuple<string, string, string>("{MICROSOFT_LOCATION_SERVICES}", ResourceMgr.Instance.GetStringValue("JID_IPM_Token_MSFT_Location_Services"), "ms-settings:privacy-location"));
                        }
                        else
                        {
                            // Unknown subtypes are logged and skipped rather than failing the
                            // whole report.
                            Logger.Instance.Error($"{TAG} GetFullReport - Unknown SubType:{type}, skipping...", true);
                            continue;
                        }

                        line.channelID = packet.channelid;
                        // CreationTime comes from the event JSON, not from the Time column; a
                        // missing value becomes time_t 0.
                        line.Time = CommonHelper.TimeTToDateTime(packet.GetIntValue("CreationTime", 0), false);
                        line.TimeDesc = OMCommon.TimeAgoEx(line.Time, out string TimeDecimal);
                        line.TimeDecimal = TimeDecimal;

                        lines.Add(line);
                    }
                    catch (Exception ex1)
                    {
                        // A failing row is logged and dropped, and the loop moves on to the next
                        // row.
                        Logger.Instance.Error($"Error -{ex1.Message}", false);
                    }
                }

                // This pass runs after all rows because a connected event may come before or after
                // its channel's lines in row order.
                if (LinksSlideOut?.Count > 0)
                {
                    foreach (KeyValuePair<string, string> kv in LinksSlideOut)
                    {
                        List<ReportLineEx2> LinkSlideOut = lines.Where(r => r.channelID == kv.Key).ToList();
                        if (LinkSlideOut.Count > 0)
                        {
                            foreach (ReportLineEx2 reportLine in LinkSlideOut)
                            {
                                // Every line on the channel, whatever its subtype, is retitled as
                                // VPN-enabled with its HighlightedText as the token and set to
                                // Normal.
                                reportLine.Text = ResourceMgr.Instance.GetTokendStringValue("JID_CC_WIFI_NET_DETECTED_VPN_ENABLED", new List<string> { reportLine.HighlightedText });
                                reportLine.Severity = ReportSeverity.Normal;
                            }
                        }
                    }
                }

                // Lines are sorted newest first by Time and serialized as a single JSON string.
                return new List<string>()
                {
                    NewtonsoftHelper.SerializesObject(lines.OrderByDescending(o => o.Time).ToList())
                };
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"{TAG} GetFullReport Error: {ex.Message}", ex, true);
            }

            return new List<string>();
        }
    }
}
