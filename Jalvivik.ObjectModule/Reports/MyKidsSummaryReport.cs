/*
 * Turns an XML report file into an HTML email. The private CreateFromXml normalises the file to
 * UTF-8 in place, loads it, and fills a MyKidsEmailInfo with header fields, accessed and blocked
 * sites, and category breakdowns. Generate is the public entry point: it reads three HTML
 * templates from a folder and hands them, with that info, to EmailBuilder. It then copies the
 * sender, recipient, subject and composed body into the caller's MyKidsEmail. Both methods report
 * failure by logging and returning false rather than throwing, so callers must check the result
 * before using the output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml.Linq;
using Jalvivik.Common;
using Jalvivik.ObjectModule.MyKids.Reports;

namespace Jalvivik.ObjectModule.Reports
{

  public static class MyKidsSummaryReport
  {

    /// <summary>
    /// Fills emailInfo from the XML at xmlFilePath and returns true. On any exception it logs and
    /// returns false, for example when a child element is missing (Element returns null, so .Value
    /// throws) or when Int32.Parse rejects a count. When false is returned, some fields may already
    /// have been set.
    /// </summary>
    private static bool CreateFromXml(string xmlFilePath, ref MyKidsEmailInfo emailInfo)
    {
      Logger.Instance.Trace(string.Format("MyKidsEmailInfo.CreateFromXml - invoked with path {0}", xmlFilePath));

      try
      {
        // The file is rewritten in place before loading. File.WriteAllText with no encoding writes
        // UTF-8 and the declaration is made to say utf-8, so a file saved in another encoding
        // becomes readable by XDocument.Load.
        System.Text.Encoding originalEncoding = CommonHelper.GetFileEncoding(xmlFilePath);

        // A failed conversion is only logged. The method still goes on to XDocument.Load on the
        // untouched file, which succeeds if the file was already readable as it stood.
        try 
        {          
          string text = File.ReadAllText(xmlFilePath, originalEncoding);
          XDocument converted = XDocument.Parse(text, LoadOptions.PreserveWhitespace);
          if (converted.Declaration != null)
          {
            converted.Declaration.Encoding = "utf-8";
            // The declaration is prepended by hand because XDocument.ToString leaves it out, and
            // the rewritten file would otherwise lose it. When the source has no declaration, only
            // the root content is written back.
            text = converted.Declaration + converted.ToString(SaveOptions.DisableFormatting);
          }
          File.WriteAllText(xmlFilePath, text);
          Logger.Instance.Trace("MyKidsSummaryReport.CreateFromXml - File " + xmlFilePath + " converted from encoding:" + originalEncoding.EncodingName + " to UTF8.");
        }
        catch (Exception innerEx)
        {
          Logger.Instance.Error("MyKidsSummaryReport.CreateFromXml - Error converting " + xmlFilePath + " from encoding:" + originalEncoding.EncodingName + " to UTF8, Error:" + innerEx.Message);
        }
        XDocument doc = XDocument.Load(xmlFilePath);


        // These queries are lazy, so each one runs only when its foreach below enumerates it. A
        // missing child element therefore throws there and lands in the outer catch.
        var entries = (
                        from item in doc.Descendants("EmailInfo")
                        select new
                        {
                          sendTo_ = item.Element("SendTo").Value,
                          from_ = item.Element("From").Value,
                          fromDisplay_ = item.Element("FromDisplay").Value,
                          subject_ = item.Element("Subject").Value,
                          title_ = item.Element("Title").Value,
                          recipientName_ = item.Element("RecipientName").Value,
                          userName_ = item.Element("UserName").Value,
                          reportDuration_ = item.Element("ReportDuration").Value
                        });


        var sitesAccessed = (
                              from item in doc.Descendants("SitesAccessed").Elements("item")
                              select new
                              {
                                domain_ = item.Element("first").Value,
                                count_ = item.Element("second").Value
                              });


        var sitesBlocked = (
                              from item in doc.Descendants("SitesBlocked").Elements("item")
                              select new
                              {
                                domain_ = item.Element("first").Value,
                                count_ = item.Element("second").Value
                              });


        var categories = (
                              from item in doc.Descendants("Categories").Elements("item")
                              select new
                              {
                                count_ = item.Element("count").Value,
                                category_ = item.Element("categoryName").Value,
                                percentage_ = item.Element("percentage").Value,
                                fpercentage_ = item.Element("fpercentage").Value
                              });


        if (entries != null)
        {
          // Only the first EmailInfo element is used and later ones are ignored. If there is none,
          // the header fields of emailInfo keep whatever values they already had.
          foreach (var item in entries)
          {
            emailInfo.SendTo = item.sendTo_;
            emailInfo.From = item.from_;
            emailInfo.FromDisplay = item.fromDisplay_;
            emailInfo.Subject = item.subject_;
            emailInfo.Title = item.title_;
            emailInfo.RecipientName = item.recipientName_;
            emailInfo.UserName = item.userName_;
            emailInfo.ReportDuration = item.reportDuration_;
            break;
          }
        }

        // Each list is replaced rather than appended to, so reusing an emailInfo does not carry
        // over sites from an earlier call. Entries follow the document order of the item elements,
        // where first holds the domain and second the hit count.
        emailInfo.SitesAccessed = new List<SiteInfo>();
        if (sitesAccessed != null)
        {
          foreach (var item in sitesAccessed)
          {
            SiteInfo site = new SiteInfo();
            site.Domain = item.domain_;
            site.Hits = Int32.Parse(item.count_);
            emailInfo.SitesAccessed.Add(site);
          }
        }

        emailInfo.SitesBlocked = new List<SiteInfo>();
        if (sitesBlocked != null)
        {
          foreach (var item in sitesBlocked)
          {
            SiteInfo site = new SiteInfo();
            site.Domain = item.domain_;
            site.Hits = Int32.Parse(item.count_);
            emailInfo.SitesBlocked.Add(site);
          }
        }

        emailInfo.Categories = new List<CategoryBreakdownInfo>();
        if (categories != null)
        {
          foreach (var item in categories)
          {
            CategoryBreakdownInfo cbi = new CategoryBreakdownInfo();
            cbi.CategoryName = item.category_;
            // Hit counts are parsed with the current culture, unlike the percentages below.
            cbi.Hits = Int32.Parse(item.count_);
            // Percentages are written with a dot as the decimal separator, so they are parsed
            // with the invariant culture.
            cbi.Percentage = Double.Parse(item.percentage_, System.Globalization.CultureInfo.InvariantCulture);
            cbi.FPercentage = Double.Parse(item.fpercentage_, System.Globalization.CultureInfo.InvariantCulture);
            emailInfo.Categories.Add(cbi);
          }
        }


      }
      catch (Exception ex)
      {
        Logger.Instance.Error("Exception caught in MyKidsEmailInfo.CreateFromXml", ex);
        return false;
      }

      return true;
    }


    /// <summary>
    /// Builds outEmail from the report XML at filePath and the templates in htmlFilesPath,
    /// returning true only when parsing and body composition both succeed. If CreateFromXml fails,
    /// outEmail is left alone. If ComposeReportSummaryBody throws, From, FromDisplay, SendTo and
    /// Subject have already been set.
    /// </summary>
    public static bool Generate(
                                    string filePath, 
                                    string htmlFilesPath, 
                                    ref MyKidsEmail outEmail)
    {
      Logger.Instance.Trace(string.Format("MyKidsSummaryReport : Generate invoked. filePath={0}, htmlFilesPath={1}", filePath, htmlFilesPath));

      try
      {
        MyKidsEmailInfo reportInfo;
        reportInfo = new MyKidsEmailInfo();

        if (CreateFromXml(filePath, ref reportInfo))
        {
          string htmlMainTemplateContent = "";
          string rowTemplateContent = "";
          string emptyRowTemplateContent = "";

          // Template paths are joined with a literal backslash, so an htmlFilesPath of "templates"
          // gives "templates\email_template.htm". A missing template throws, and the catch below
          // turns that into a false result.
          using (StreamReader reader = new StreamReader(string.Format(@"{0}\email_template.htm", htmlFilesPath)))
          {
            htmlMainTemplateContent = reader.ReadToEnd();
          }

          using (StreamReader reader = new StreamReader(string.Format(@"{0}\row_template.htm", htmlFilesPath)))
          {
            rowTemplateContent = reader.ReadToEnd();
          }

          using (StreamReader reader = new StreamReader(string.Format(@"{0}\empty_row_template.htm", htmlFilesPath)))
          {
            emptyRowTemplateContent = reader.ReadToEnd();
          }

          // The templates are passed in this order: main page, row, empty row.
          EmailBuilder bldr = new EmailBuilder( new string[] { htmlMainTemplateContent, rowTemplateContent, emptyRowTemplateContent });

          outEmail.From = reportInfo.From;
          outEmail.FromDisplay = reportInfo.FromDisplay;
          outEmail.SendTo = reportInfo.SendTo;
          outEmail.Subject = reportInfo.Subject;
          outEmail.Body = bldr.ComposeReportSummaryBody(reportInfo);

          return true;
        }
      }
      catch (Exception ex)
      {
        string errMsg = ex.Message;
       

        Logger.Instance.Error(string.Format("Exception caught in MyKidsSummaryReport.Generate : {0}", errMsg)  , ex);
        // The inner exception is logged separately so its message stays visible when the outer
        // exception wraps it.
        if (ex.InnerException != null)
        {
          string innerErrMsg = ex.InnerException.Message;
          Logger.Instance.Error(string.Format("Inner exception: {0}", innerErrMsg), ex.InnerException);
        }
      }
      return false;
    }


  }
}
