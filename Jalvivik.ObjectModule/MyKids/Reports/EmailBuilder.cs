/*
 * Builds the HTML bodies of two report emails by replacing $$name$$ placeholders in templates
 * supplied by the caller. The summary body fills in the header values. It then expands one row per
 * accessed site, per blocked site and per category, and uses a localized message row when a list
 * has nothing to show. The alerts body repeats a per-user section for each user in AlertsData and
 * shows or hides sections by turning their begin/end markers into empty strings or HTML comment
 * delimiters. Both methods read the templates by fixed index, so the array must be ordered to
 * match.
 */
using Jalvivik.Common;
using System;
using System.Net;

namespace Jalvivik.ObjectModule.MyKids.Reports
{
    public class EmailBuilder
    {
        /// <summary>
        /// The array is stored without copying, and each compose method indexes into it. The
        /// summary needs at least three entries and the alerts body needs four; with fewer, the
        /// compose call throws IndexOutOfRangeException.
        /// </summary>
        public EmailBuilder(string[] templates)
        {
            Templates = templates;
        }

        public string[] Templates
        {
            get;
            set;
        }

        /// <summary>
        /// Expects Templates[0] to be the page with the header placeholders and Templates[1] a
        /// two-cell row with $$domain$$ and $$hit$$. Templates[2] is a single-message row with
        /// $$message$$. Accessed-site, blocked-site and category rows all share Templates[1].
        /// </summary>
        public string ComposeReportSummaryBody(MyKidsEmailInfo info)
        {
            string reportTemplate = Templates[0];

            string emailTemplate = Templates[1];
            string rowTemplate = Templates[2];


            string report = reportTemplate;
            report = report.Replace("$$title$$", info.Title);
            report = report.Replace("$$recipient$$", info.RecipientName);
            report = report.Replace("$$user$$", WebUtility.HtmlEncode(info.UserName));
            report = report.Replace("$$day_count$$", info.ReportDuration);
            // A zero count becomes an empty string rather than "0", so the header shows nothing
            // for an empty list; three sites give "3".
            report = report.Replace("$$sitesAccessedCount$$", info.SitesAccessed.Count == 0 ? "" : info.SitesAccessed.Count.ToString());
            report = report.Replace("$$sitesBlockedCount$$", info.SitesBlocked.Count == 0 ? "" : info.SitesBlocked.Count.ToString());

            string sitesAccessed = "";
            string sitesBlocked = "";
            string colCategories = "";

            // Sites Accessed ***************************************
            foreach (var siteInfo in info.SitesAccessed)
            {
                // Domains are HTML-encoded before insertion, while the numeric hit count goes in
                // directly. Rows keep the list's enumeration order.
                string site = emailTemplate.Replace("$$domain$$", WebUtility.HtmlEncode(siteInfo.Domain));
                sitesAccessed += site.Replace("$$hit$$", siteInfo.Hits.ToString());
            }

            // An empty list leaves the accumulator empty, and the localized "no sites" message row
            // takes the place of the rows.
            if (string.IsNullOrEmpty(sitesAccessed))
            {
                string message = ResourceMgr.Instance.GetValue("JID_EmailBuilderNoSitesAccesses");
                sitesAccessed = rowTemplate.Replace("$$message$$", message);
            }

            report = report.Replace("$$sitesAccessed$$", sitesAccessed);

            // Sites Denied ***************************************

            foreach (var siteInfo in info.SitesBlocked)
            {
                string site = emailTemplate.Replace("$$domain$$", WebUtility.HtmlEncode(siteInfo.Domain));
                sitesBlocked += site.Replace("$$hit$$", siteInfo.Hits.ToString());
            }

            if (string.IsNullOrEmpty(sitesBlocked))
            {
                string message = ResourceMgr.Instance.GetValue("JID_EmailBuilderNoSiteBlocked");
                sitesBlocked = rowTemplate.Replace("$$message$$", message);
            }

            report = report.Replace("$$sitesBlocked$$", sitesBlocked);

            // Categories ***************************************
            bool noCategories = true;

            // Looks for any category with non-zero hits. If the list is empty or every category
            // has zero hits, the section becomes a single message row instead of a table of zeros.
            foreach (var catInfo in info.Categories)
            {
                if (catInfo.Hits != 0)
                {
                    noCategories = false;
                    break;
                }
            }

            if (!noCategories)
            {
                // Once any category has hits, every category is listed, including those with zero
                // hits.
                foreach (var catInfo in info.Categories)
                {
                    // Two decimals are kept unless they are exactly ".00". For example, 12.5
                    // formats as "12.50" and stays, while 25.0 formats as "25.00" and is cut to
                    // "25".
                    string percentage = string.Format("{0:0.00}", catInfo.FPercentage);
                    if (percentage.EndsWith(".00"))
                    {
                        percentage = ((int)(catInfo.FPercentage)).ToString();
                    }
                    // Gives a cell such as "3 (12.50%)", with the category name in the $$domain$$
                    // slot.
                    string hit = string.Format("{0} ({1}%)", catInfo.Hits, percentage);

                    colCategories += emailTemplate.Replace("$$domain$$", WebUtility.HtmlEncode(catInfo.CategoryName)).Replace("$$hit$$", hit);
                }
            }
            else
            {
                string message = ResourceMgr.Instance.GetValue("JID_EmailBuilderNoCategories");
                colCategories = rowTemplate.Replace("$$message$$", message);
            }

            report = report.Replace("$$categories$$", colCategories);

            return report;
        }

        /// <summary>
        /// Expects Templates[1] to be the per-user section, with marker pairs around the whole user
        /// block and around each of three alert sections. Templates[2] is a row with $$domain$$ and
        /// $$hit$$, where the hit cell here shows the alert time.
        /// </summary>
        public string ComposeReportAlertsBody(MyKidsEmailInfo info)
        {
            string reportTemplate = Templates[0];

            string usersTemplate = Templates[1];
            string rowTemplate = Templates[2];
            string emptyRowTemplate = Templates[3];

            string report = reportTemplate;
            report = report.Replace("$$title$$", info.Title);
            report = report.Replace("$$recipient$$", info.RecipientName);

            // With no users at all, the placeholder gets the bare localized text, not wrapped in
            // any row template, and the method returns before any per-user work.
            if (info.AlertsData.Count == 0)
            {
                // Show "No alerts generated by the user"
                string sInfo = ResourceMgr.Instance.GetValue("JID_EmailBuilderNoUserActivity");
                report = report.Replace("$$users_alerts$$", sInfo);
                return report;
            }

            string colUsers = "";

            foreach (var user in info.AlertsData)
            {
                // Each user starts again from the unmodified section template, so one user's
                // replacements never carry into the next.
                string userTemplate = usersTemplate;

                // Show or Hide section sections depending on the alert count
                bool hasAccessAlerts = user.Value.ContainsKey(AlertType.AccessAttempt) && user.Value[AlertType.AccessAttempt].Count > 0;
                // A type counts only when its key exists and its list is non-empty; a missing key
                // is treated the same as an empty list.
                bool hasOverrideAlerts = user.Value.ContainsKey(AlertType.OverrideAttempt) && user.Value[AlertType.OverrideAttempt].Count > 0;
                bool hasParentalAly = user.Value.ContainsKey(AlertType.ParentalAcountAccessAttempt) && user.Value[AlertType.ParentalAcountAccessAttempt].Count > 0;

                // When the user has nothing to show, the whole block is wrapped in one HTML
                // comment and the inner section markers are erased first. HTML comments cannot
                // nest, so an inner "-->" would end the outer comment early. With the markers
                // already gone, the later else branches find nothing to turn into delimiters.
                if (!hasAccessAlerts && !hasOverrideAlerts && !hasParentalAly)
                {
                    userTemplate = userTemplate.Replace("$$userAlerts_comments_begin$$", "<!--");
                    userTemplate = userTemplate.Replace("$$userAlerts_comments_end$$", "-->");
                    userTemplate = userTemplate.Replace("$$accessAttempts_comments_begin$$", "");
                    userTemplate = userTemplate.Replace("$$accessAttempts_comments_end$$", "");
                    userTemplate = userTemplate.Replace("$$overrideAttempts_comments_begin$$", "");
                    userTemplate = userTemplate.Replace("$$overrideAttempts_comments_end$$", "");
                    userTemplate = userTemplate.Replace("$$parentalAccountAccessAttempts_comments_begin$$", "");
                    userTemplate = userTemplate.Replace("$$parentalAccountAccessAttempts_comments_end$$", "");
                }
                else
                {
                    userTemplate = userTemplate.Replace("$$userAlerts_comments_begin$$", "");
                    userTemplate = userTemplate.Replace("$$userAlerts_comments_end$$", "");
                }

                userTemplate = userTemplate.Replace("$$user$$", WebUtility.HtmlEncode(user.Key));

                // The count and the rows are filled only for a visible section. In a hidden
                // section those placeholders stay as literal text, which the HTML comment hides as
                // long as the template places them between that section's markers.
                if (hasAccessAlerts)
                {
                    userTemplate = userTemplate.Replace("$$accessAttempts_comments_begin$$", "");
                    userTemplate = userTemplate.Replace("$$accessAttempts_comments_end$$", "");

                    string colAccessAlerts = "";
                    foreach (var alertInfo in user.Value[AlertType.AccessAttempt])
                    {
                        colAccessAlerts += rowTemplate.Replace("$$domain$$", WebUtility.HtmlEncode(alertInfo.Domain)).Replace("$$hit$$", WebUtility.HtmlEncode(alertInfo.Time));
                    }

                    userTemplate = userTemplate.Replace("$$accessAttemptsCount$$", user.Value[AlertType.AccessAttempt].Count.ToString());
                    userTemplate = userTemplate.Replace("$$accessAttempts$$", colAccessAlerts);
                }
                else
                {
                    userTemplate = userTemplate.Replace("$$accessAttempts_comments_begin$$", "<!--");
                    userTemplate = userTemplate.Replace("$$accessAttempts_comments_end$$", "-->");
                }

                if (hasOverrideAlerts)
                {
                    userTemplate = userTemplate.Replace("$$overrideAttempts_comments_begin$$", "");
                    userTemplate = userTemplate.Replace("$$overrideAttempts_comments_end$$", "");

                    string colOverrideAlerts = "";
                    foreach (var alertInfo in user.Value[AlertType.OverrideAttempt])
                    {
                        colOverrideAlerts += rowTemplate.Replace("$$domain$$", WebUtility.HtmlEncode(alertInfo.Domain)).Replace("$$hit$$", WebUtility.HtmlEncode(alertInfo.Time));
                    }

                    userTemplate = userTemplate.Replace("$$overrideAttemptsCount$$", user.Value[AlertType.OverrideAttempt].Count.ToString());
                    userTemplate = userTemplate.Replace("$$overrideAttempts$$", colOverrideAlerts);
                }
                else
                {
                    userTemplate = userTemplate.Replace("$$overrideAttempts_comments_begin$$", "<!--");
                    userTemplate = userTemplate.Replace("$$overrideAttempts_comments_end$$", "-->");
                }

                if (hasParentalAly)
                {
                    userTemplate = userTemplate.Replace("$$parentalAccountAccessAttempts_comments_begin$$", "");
                    userTemplate = userTemplate.Replace("$$parentalAccountAccessAttempts_comments_end$$", "");

                    string colParentalAlerts = "";
                    foreach (var alertInfo in user.Value[AlertType.ParentalAcountAccessAttempt])
                    {
                        // Parental-account alerts show the literal "Parent" in the first cell
                        // instead of a domain.
                        colParentalAlerts += rowTemplate.Replace("$$domain$$", "Parent").Replace("$$hit$$", WebUtility.HtmlEncode(alertInfo.Time));
                    }

                    userTemplate = userTemplate.Replace("$$parentalAccountAttemptsCount$$", user.Value[AlertType.ParentalAcountAccessAttempt].Count.ToString());
                    userTemplate = userTemplate.Replace("$$parentalAccountAttempts$$", colParentalAlerts);
                }
                else
                {
                    userTemplate = userTemplate.Replace("$$parentalAccountAccessAttempts_comments_begin$$", "<!--");
                    userTemplate = userTemplate.Replace("$$parentalAccountAccessAttempts_comments_end$$", "-->");
                }

                colUsers += userTemplate;
            }

            report = report.Replace("$$users_alerts$$", colUsers);

            return report;
        }
    }
}
