/*
 * Declares two data holders for tune-up reporting: a vulnerability report filter made of a day
 * count and a report type, and a quick report item pairing a total with a description.
 */
using Jalvivik.ObjectModule.Common;
using System.Xml.Serialization;
using System.ServiceModel;
using System.Net.Mail;
using static Jalvivik.ObjectModule.AVUtils;
using Jalvivik.Common;



 

namespace Jalvivik.ObjectModule.Reports.Tuneup
{
  public class VulnerabilityReportFilter
  {
    public int LastDays { get; set;}

    public VulnerabilityQuickReportType DesiredReport { get; set; }       
  }

  public class TuneupQuickReportItem
  {
    public long TotalItems;

    public string Description;
  }



}
