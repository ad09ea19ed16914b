/*
 * Defines empty BaseVM subclasses for feature types and a DeviceSuite page labelled by a suite tag
 * or as the properties tab. It also defines two plain classes whose FromDA factories convert
 * data-access objects into bindable chart and report values.
 */
using System.Collections.Generic;
using System.Linq;
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Devices;

namespace Jalvivik.ManagementConsole.VM
{
	/*
	 * base class for feature type
	 * -> AV WIN/MAC
	 * -> Tuneup
	 * -> Vulnerability
	 * -> Backup
	 * -> Tuneup SA
	 * -> Vulnerability SA
	 * -> Backup SA
	 */

	public class FeatureTypeBaseClass : BaseVM
	{

	}

	/// <summary>
	/// These add no members, so they differ only by type.
	/// </summary>
	public class AntiVirusFeatureType : FeatureTypeBaseClass { }
	public class TuneupFeatureType : FeatureTypeBaseClass { }
	public class VulnerabilityFeatureType : FeatureTypeBaseClass { }
	public class BackupFeatureType : FeatureTypeBaseClass { }
	public class TuneupSAFeatureType : FeatureTypeBaseClass { }
	public class VulnerabilitySAFeatureType : FeatureTypeBaseClass { }
	public class BackupSAFeatureType : FeatureTypeBaseClass { }
	public class FeatureTypeUnknown : FeatureTypeBaseClass { }

	/// <summary>
	/// Uses the parameterless BaseVM constructor, so it has no parent and is not added to any
	/// Children. ToString returns its label.
	/// </summary>
	public class DeviceSuite : BaseVM
	{
		public bool IsProperties { get { return isProperiesTag; } }
		public SuiteTypeTag Tag { get { return _tag; } }

		public DeviceSuite(SuiteTypeTag tag)
		{
			_tag = tag;
			name = SuiteTypeMgr.Instance.GetProductShortDescriptionByTag(_tag);
		}

		/// <summary>
		/// Tag keeps the default SuiteTypeTag value in this case, and IsProperties is the way to
		/// tell it apart.
		/// </summary>
		public DeviceSuite() // Constructor for special case of Device Properties Page
		{
			isProperiesTag = true;
			name = BaseVM.Resx("JID_MC_TAB_PROPERTIES");
		}

		public override string ToString()
		{
			return name;
		}

		private readonly SuiteTypeTag _tag;
		private readonly bool isProperiesTag;
		private readonly string name;
	}

	public class DeviceBackupChartData
	{
		public double chartStats_Percentage{set;get;}
		public bool WarningQuota { set; get; }
		public string QuotaName { set; get; }
		public string QuotaValue { set; get; }
		public string UsedName { set; get; }
		public string UsedValue { set; get; }
		public string AvailableName { set; get; }
		public string AvailableValue { set; get; }
		public bool AvailableLow { set; get; }
		/// <summary>
		/// A null input gives null. Slice.Percentage is divided by 100, so 45 becomes 0.45.
		/// AvailableLow and WarningQuota are both true only when the remainder severity is High.
		/// </summary>
		public static DeviceBackupChartData FromDA(SingleSlicePieData data)
		{
			return data==null?null:new DeviceBackupChartData
			{
				QuotaName = data.Overall.Name,
				QuotaValue = data.Overall.Value,
				UsedName = data.Slice.Name,
				UsedValue = data.Slice.Value,
				AvailableName = data.Remainder.Name,
				AvailableValue = data.Remainder.Value,
				AvailableLow = (data.Remainder.Severity == SingleSlicePieData.Severity.High),
				chartStats_Percentage = data.Slice.Percentage / 100,
				WarningQuota = (data.Remainder.Severity == SingleSlicePieData.Severity.High)
			};
		}
	}

	public class FeatureOverviewReport
	{
        public string DeviceName { set; get; }
        public string ProfileURL { set; get; }
        public DeviceSecuredStatus SecuredStatus { set; get; }
        public IEnumerable<VM.Shared.ReportInfoLine> ReportLines { set; get; }
		public DeviceBackupChartData ChartData { set; get; }
		/// <summary>
		/// report and its deviceReport must not be null. ReportLines is a lazy Select, so each
		/// enumeration builds new ReportInfoLine objects, each attached to the given command.
		/// </summary>
		public static FeatureOverviewReport FromDA(OverviewItem report, string deviceName, string profileUrl, System.Windows.Input.ICommand btnDeviceReportLine_Click)
		{
			return new FeatureOverviewReport
			{
				DeviceName = deviceName,
				ProfileURL = profileUrl,
				SecuredStatus = DeviceModel.StatusFromDA(report.status),
				ReportLines = report.deviceReport.ReportLines.Select((rl) => VM.Shared.ReportInfoLine.ReportInfoFrom(rl,btnDeviceReportLine_Click)),
				ChartData = DeviceBackupChartData.FromDA(report.deviceReport.SingleSlicePieChartData)
			};
		}
	}
}
