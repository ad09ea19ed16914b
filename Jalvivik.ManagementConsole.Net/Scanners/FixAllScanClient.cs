/*
 * Runs a fix-all remediation over one fixed control-center channel. StartWcfScan opens a
 * named-pipe WCF channel to the features service and asks it to secure the product on that
 * channel. InterpretData then converts each status packet from that channel into ScanEvents. Both
 * channel-id properties return the same constant, so this client has no way to switch to another
 * scan's channel.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Net;
using Feature = Jalvivik.ObjectModule.Net.FeatureType;
using static Jalvivik.ObjectModule.Protocol;

namespace Jalvivik.ManagementConsole.Net.Scanners
{
	public class FixAllScanClient : WcfScanClient
	{
		public static readonly string DATAKEY_FIXALL_ERROR_MESSAGE = "datakey_fixallErrorMessage";
		public static readonly string DATAKEY_FIXALL_CURRENT_FEATURE = "datakey_fixallCurrentFeature";
		public static readonly string DATAKEY_FIXALL_CURRENT_ISSUE = "datakey_fixallCurrentIssue";
		public static readonly string DATAKEY_FIXALL_REMEDIATION_DISP = "datakey_fixallRemediationDisp";
		public static readonly string DATAKEY_FIXALL_REMEDIATION_COMPLETE = "datakey_fixallRemediationCompleted";
		public static readonly string DATAKEY_FIXALL_REMEDIATION_RESULT = "datakey_fixallRemediationResult";

		/// <summary>
		/// Reused on every InterpretData call and reset before each parse.
		/// </summary>
		private readonly SecureNowPacket _secureNowPacket = new SecureNowPacket();

		public override string ScanChannelId
		{
			get { return ControlCenter.SecureNowChannelID; }
		}

		public override string OriginalScanChannelId
		{
			get { return ControlCenter.SecureNowChannelID; }
		}

		protected override FeatureType ScanFeatureType
		{
			get { return FeatureType.List; }
		}

		protected override bool StartWcfScan()
		{
			try
			{
				// The binding is built from the named configuration "NetPipeBindingControlCenter".
				// The using block disposes the factory whether the call returns or throws.
				using (var cf = new ChannelFactory<IFeaturesService>(
					new NetNamedPipeBinding("NetPipeBindingControlCenter"),
					new EndpointAddress(
						"net.pipe://localhost/Jalvivik.ControlCenter.Net/FeaturesService")))
				{
					// The behavior has to be attached before CreateChannel, because creating the
					// first channel opens the factory and its behaviors are applied at that point.
					cf.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());

					var securedNow = cf.CreateChannel();
					if (securedNow == null)
					{
						Logger.Instance.Error(
							"SecureNowClient.StartSecureNow - Failed creating Features channel.");
						return false;
					}

					// The service's boolean reply is the result. Exceptions, such as the pipe
					// being unreachable, are logged and turned into false below.
					var result = securedNow.SecureProductNow(ExManagementConsoleServices.ProductType, this.ScanChannelId);
					if (!result)
					{
						Logger.Instance.Error("SecureNowClient.StartSecureNow - SecuredNow failed.");
					}
					return result;
				}
			}
			catch (Exception ex)
			{
				Logger.Instance.Error("Error - " + ex.Message);
			}
			return false;
		}

		protected override IEnumerable<ScanEvent> InterpretData(string data)
		{
			var eventRet = new List<ScanEvent>();
			this._secureNowPacket.Reset();
			// All fields are read before the channel check, so a packet for another channel is
			// still fully parsed.
			this._secureNowPacket.GetPacket(data);
			string currentIssue = this._secureNowPacket.RemediationCommand.ToString();
			var remediationResult = this._secureNowPacket.Result;
			var errorMessage = this._secureNowPacket.ErrorMessage;
			var message = this._secureNowPacket.DisplayMessage;
			var remediationDisplay = this._secureNowPacket.RemediationTitle;
			var currentFeature = this._secureNowPacket.FeatureType;
			int? currentPercentage = null;
			int currentPercentageVal;
			// Example: "45%" becomes 45. A value that cannot be parsed leaves currentPercentage
			// null, so no percentage is reported.
			if (int.TryParse(this._secureNowPacket.Progress.Replace("%", string.Empty), out currentPercentageVal))
			{
				currentPercentage = currentPercentageVal;
			}

			// A packet from any other channel yields a single Ignore event and nothing else.
			if (this._secureNowPacket.channelid != ControlCenter.SecureNowChannelID)
			{
				Logger.Instance.Warn("Packet " + this._secureNowPacket.channelid + " is rejected.");
				eventRet.Add(new ScanEvent { EventType = ScanEventType.Ignore });
				return eventRet;
			}
			// Keep-alive does not end processing: the status checks below still run for the same
			// packet.
			if (this._secureNowPacket.subtype == Jalvivik.ObjectModule.Protocol.Updater.SubTypeKeepAlive)
			{
				eventRet.Add(new ScanEvent { EventType = ScanEventType.KeepAlive });
			}


            // FatalError is checked before Status, so a fatal packet gives only a failure status,
            // whatever its Status says.
            if (this._secureNowPacket.FatalError)
            {
				eventRet.Add(new ScanEvent { EventType = ScanEventType.Status, Status = ScanStatus.Completed, Result=ScanResult.Failure ,Message = errorMessage});
			}
			else if (this._secureNowPacket.Status == Status.Running)
			{
				eventRet.Add(new ScanEvent {
					EventType = ScanEventType.Data,
					Status = ScanStatus.Running,
					Message = message,
					ScanPercentage = currentPercentage,
					Data = new Dictionary<string, object> { { DATAKEY_FIXALL_ERROR_MESSAGE, errorMessage }, { DATAKEY_FIXALL_CURRENT_FEATURE, currentFeature }, { DATAKEY_FIXALL_CURRENT_ISSUE, currentIssue }, { DATAKEY_FIXALL_REMEDIATION_DISP, remediationDisplay } } });
			}
			else if (this._secureNowPacket.Status == Status.Completed)
			{
				// A completed step is still reported as Running Data with a completion flag and
				// its result. The run as a whole ends only through IsRemediationCompleted below.
				eventRet.Add(new ScanEvent {
					EventType = ScanEventType.Data,
					Status = ScanStatus.Running,
					Message = message,
					ScanPercentage = currentPercentage,
					Data = new Dictionary<string, object> { { DATAKEY_FIXALL_ERROR_MESSAGE, errorMessage }, { DATAKEY_FIXALL_CURRENT_FEATURE, currentFeature }, { DATAKEY_FIXALL_CURRENT_ISSUE, currentIssue }, { DATAKEY_FIXALL_REMEDIATION_DISP, remediationDisplay }, {DATAKEY_FIXALL_REMEDIATION_COMPLETE, true},{ DATAKEY_FIXALL_REMEDIATION_RESULT, remediationResult } }} );
			}
			// This is checked independently of the branches above, so a Success status can follow
			// any event added in the same call.
			if (this._secureNowPacket.IsRemediationCompleted)
			{
				eventRet.Add(new ScanEvent { EventType = ScanEventType.Status, Status = ScanStatus.Completed, Result=ScanResult.Success});
			}
			return eventRet;
		}

	}
}
