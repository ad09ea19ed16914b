/*
 * Packet built only from JSON text. It exposes a UIItems list stored as JSON and two button names
 * stored as plain strings, each under its own key. Absent button names read as empty strings.
 */
using Jalvivik.Common;
using Jalvivik.ObjectModule.Messages;
using System.Collections.Generic;

namespace Jalvivik.ObjectModule.Messages.Types
{
	public class VPNNetDetectIPM : GenericPacket
	{
		public VPNNetDetectIPM(string json)
		{
			base.GetPacket(json);
		}

		public List<UIItem> UIItems
		{
			get
			{
				return NewtonsoftHelper.DeserializeObject<List<UIItem>>(base.GetValue("UIItems", ""), true, false);
			}
			set
			{
				base.AddValue("UIItems", NewtonsoftHelper.SerializesObject(value));
			}
		}

		public string LeftButtonName
		{
			get
			{
				return base.GetValue("LeftButtonName", "");
			}
			set
			{
				base.AddValue("LeftButtonName", value);
			}
		}

		public string RightButtonName
		{
			get
			{
				return base.GetValue("RightButtonName", "");
			}
			set
			{
				base.AddValue("RightButtonName", value);
			}
		}
	}
}
