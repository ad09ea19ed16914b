/*
 * Same keyed-packet pattern with one UIItems value: each get deserializes a new list from the
 * stored JSON string, so changes need a set to persist.
 */
using Jalvivik.Common;
using Jalvivik.ObjectModule.Messages;
using System.Collections.Generic;

namespace Jalvivik.ObjectModule.Messages.Types
{
	public class ShowScanReportIPM : GenericPacket
	{
		public ShowScanReportIPM()
		{
		}

		public ShowScanReportIPM(string json)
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
	}
}
