/*
 * Serializable description of a version 2 in-product message, with display, timing and token data.
 * The constructor seeds one token. Clone copies by writing the object to JSON and reading it back,
 * so only what the helper serializes carries over.
 */
using Jalvivik.Common;
using Jalvivik.ObjectModule.Net;
using System;
using System.Collections.Generic;

namespace Jalvivik.ObjectModule.Messages
{
	[Serializable]
	public class InProductMessageV2
	{
		public InProductMessageV2()
		{
			// Each token tuple holds the placeholder text, its localized replacement from the
			// resource key (with an empty fallback) and a settings URI.
			this.TokensProperties.Add(new Tuple<string, string, string>("{MICROSOFT_LOCATION_SERVICES}", ResourceMgr.Instance.GetStringValue("JID_IPM_Token_MSFT_Location_Services", ""), "ms-settings:privacy-location"));
			this.Transactional = (this.IsCloudRenewMessage = false);
		}

		public InProductMessageV2 Clone()
		{
			return NewtonsoftHelper.DeserializeObject<InProductMessageV2>(NewtonsoftHelper.SerializesObject(this), true, false);
		}

		public string ID;

		public string GroupID;

		public string DetectionID;

		public ProductType ProductType;

		public FeatureType FeatureType;

		public EventType EventType;

		public string DialogTitle;

		public string DialogSubtitle;

		public ReportSeverity Severity;

		public string Message;

		public bool ShowTime;

		/// <summary>
		/// Set to local time when the object is constructed.
		/// </summary>
		public DateTime Time = DateTime.Now;

		public bool ShowCloseButton;

		public bool IPMWasLaunched;

		public string PrivateData;

		public List<string> HighLightedText = new List<string>();

		public int IPMProcessID;

		public List<Tuple<string, string, string>> TokensProperties = new List<Tuple<string, string, string>>();

		public bool CenterOnMC;

		public bool ShowBorders;

		public string SingleInstanceNamedEvent;

		public string Category;

		public string ShutdownNamedEvent;

		public bool Transactional;

		public bool IsCloudRenewMessage;
	}
}
