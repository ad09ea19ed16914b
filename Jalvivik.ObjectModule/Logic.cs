/*
 * Builds copies of a conclude-scan packet with fixed counts, and maps a remediation scan's counts
 * to title, report, status, colour and button texts. Each copy method serializes the given packet
 * and overlays values on a fresh GenericPacket parsed from that JSON. It then rebuilds an
 * AVConcludeScanPacket through GetPacketEx, so a parse failure gives an empty packet rather than
 * an exception. RemediationScanAnalyzer acts only when RemediateScan is true. It reads
 * MalwaresDetected, TotalStillInfected, TotalResolved, ScanStatus and RemediateRequestCount from
 * the packet.
 */
using Jalvivik.Common;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Jalvivik.ObjectModule
{
	/// <summary>
	/// Some randomized Logic for controlcenter. The goal is not to keep adding hard coded to controlcenter. All hardcoded will be limited to LocalConfig.
	/// </summary>
	/// <seealso cref="Jalvivik.ObjectModule.LocalConfig" />
	public class Logic
	{
		#region Public static methods

		/// <summary>
		/// Sets MalwaresDetected to 0 and RemediateScan to true and keeps the other keys, which
		/// steers RemediationScanAnalyzer into its no-threats branch. Use the return value, because
		/// the caller's variable still refers to the packet passed in.
		/// </summary>
		public static AVConcludeScanPacket NoThreats(AVConcludeScanPacket concludeScanPacket)
		{

			GenericPacket inPacket = new GenericPacket();
			inPacket.GetPacket(concludeScanPacket.ToJson());
			inPacket.AddIntValue("MalwaresDetected", 0);
			inPacket.AddBooleanValue("RemediateScan", true);

			concludeScanPacket = AVConcludeScanPacket.GetPacketEx(inPacket.ToJson());
			return concludeScanPacket;
		}

		public static AVConcludeScanPacket AllThreatsRemediated(AVConcludeScanPacket concludeScanPacket)
		{

			GenericPacket inPacket = new GenericPacket();
			inPacket.GetPacket(concludeScanPacket.ToJson());
			// The TotalResolved key is written, but AVConcludeScanPacket.TotalResolved computes
			// MalwaresDetected minus TotalStillInfected. Here that is 5 - 0 = 5, so the analyzer
			// takes the all-resolved branch with the title "5 Threats Resolved".
			inPacket.AddIntValue("TotalResolved", 5);
			inPacket.AddIntValue("TotalStillInfected", 0);
			inPacket.AddIntValue("MalwaresDetected", 5);
			inPacket.AddBooleanValue("RemediateScan", true);

			concludeScanPacket = AVConcludeScanPacket.GetPacketEx(inPacket.ToJson());
			return concludeScanPacket;
		}
		public static AVConcludeScanPacket PartialThreatsRemediated(AVConcludeScanPacket concludeScanPacket)
		{

			GenericPacket inPacket = new GenericPacket();
			inPacket.GetPacket(concludeScanPacket.ToJson());
			// These counts give TotalResolved 9 - 4 = 5 and drive the still-infected branch. The
			// result is the title "5 Threats Resolved, 4 Still Infected", the report "4 files are
			// still infected...", and the close text "Disinfect Later".
			inPacket.AddIntValue("TotalResolved", 5);
			inPacket.AddIntValue("TotalStillInfected", 4);
			inPacket.AddIntValue("MalwaresDetected", 9);
			inPacket.AddIntValue("RemediateRequestCount", 9);
			inPacket.AddBooleanValue("RemediateScan", true);

			concludeScanPacket = AVConcludeScanPacket.GetPacketEx(inPacket.ToJson());
			return concludeScanPacket;
		}

		public static void RemediationScanAnalyzer(AVConcludeScanPacket concludeScanPacket)
		{
            GenericPacket inPacket = new GenericPacket();
            string tokenString = ResourceMgr.Instance.GetTokendStringValue("JID_CC_LABEL_PAGER_DESCRIPTION", new List<string>() { "1", "2" });
            // Branch order matters. MalwaresDetected is tested first, so zero detections always
            // land in the no-threats case whatever TotalStillInfected holds. Only after that does
            // TotalStillInfected == 0 select the all-resolved case.
            if (concludeScanPacket.RemediateScan)
            {
                string button_action, title_message, report_message, status_message, status_color, close_button_text;
                // No threats detected
                if (concludeScanPacket.MalwaresDetected == 0)
                {
                    button_action = @"";
                    title_message = "0 Threats Detected";
                    report_message = "";
                    status_message = "No Threats";
                    // An aborted scan changes only status_color, to "Aborted"; the title and
                    // status texts stay the same.
                    if (concludeScanPacket.ScanStatus == AVUtils.ScanStatus.scanStatusAborted)
                    {
                        status_color = "Aborted";
                    }
                    else
                    {
                        status_color = "Green";
                    }
                    close_button_text = "Close";
                }
                // All threats are remediated
                else if (concludeScanPacket.TotalStillInfected == 0)
                {
                    button_action = "report";
                    // Exactly one detection gets singular wording. For 3 detections with none
                    // still infected, the title reads "3 Threats Resolved".
                    if (concludeScanPacket.MalwaresDetected == 1)
                    {
                        title_message = "1 Threat Resolved";
                        report_message = "Threat resolved, your computer is safe, Click the report button to view the remediation scan report.";
                    }
                    else
                    {
                        title_message = string.Format("{0} Threats Resolved", concludeScanPacket.MalwaresDetected);
                        report_message = "All threat were resolved, your computer is safe, Click the report button to view the remediation scan report.";
                    }
                    status_message = "Threats Resolved";
                    if (concludeScanPacket.ScanStatus == AVUtils.ScanStatus.scanStatusAborted)
                    {
                        status_color = "Aborted";
                    }
                    else
                    {
                        status_color = "Green";
                    }
                    close_button_text = "Close";
                }
                // There is one or more threat pending remediation
                else
                {
                    button_action = "continue";
                    // Singular wording is used only when exactly one threat was resolved. Zero
                    // resolved with 3 still infected gives "0 Threats Resolved, 3 Still Infected".
                    if (concludeScanPacket.TotalResolved == 0 || concludeScanPacket.TotalResolved > 1)
                    {
                        title_message = string.Format("{0} Threats Resolved, {1} Still Infected", concludeScanPacket.TotalResolved, concludeScanPacket.TotalStillInfected);
                    }
                    else
                    {
                        title_message = string.Format("{0} Threat Resolved, {1} Still Infected", concludeScanPacket.TotalResolved, concludeScanPacket.TotalStillInfected);
                    }

                    if (concludeScanPacket.TotalStillInfected == 1)
                    {
                        report_message = "The file is still infected. Click the continue button to view the remediation scan report and to take further actions.";
                    }
                    else
                    {
                        report_message = string.Format("{0} files are still infected. Click the continue button to view the remediation scan report and to take further actions.", concludeScanPacket.TotalStillInfected);
                    }

                    if (concludeScanPacket.ScanStatus == AVUtils.ScanStatus.scanStatusAborted)
                    {
                        status_color = "Red";
                    }
                    else
                    {
                        status_color = "Red";
                    }

                    status_message = "Still Infected";
                    close_button_text = "Disinfect Later";
                }

                int number_of_malwares = concludeScanPacket.MalwaresDetected;
                int number_of_malwares_that_needs_remediation = concludeScanPacket.RemediateRequestCount;
                // The method has no return value; the computed texts are only passed to
                // GlobalVar.UNREFERENCED_PARAMETER.
                GlobalVar.UNREFERENCED_PARAMETER(button_action);
                GlobalVar.UNREFERENCED_PARAMETER(title_message);
                GlobalVar.UNREFERENCED_PARAMETER(status_message);
                GlobalVar.UNREFERENCED_PARAMETER(report_message);
                GlobalVar.UNREFERENCED_PARAMETER(close_button_text);
                GlobalVar.UNREFERENCED_PARAMETER(status_color);
            }
		}

		#endregion // Public static methods
	}
}
