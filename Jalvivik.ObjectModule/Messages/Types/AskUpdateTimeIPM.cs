/*
 * Update-check prompt values stored by key in the base GenericPacket. UIItems travel as a JSON
 * string, so each get returns a fresh list that must be set back to keep changes.
 */
using Jalvivik.Common;
using Jalvivik.ObjectModule.Messages;
using System.Collections.Generic;

namespace Jalvivik.ObjectModule.Messages.Types
{
	public class AskUpdateTimeIPM : GenericPacket
	{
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

		public string UpdateCheckResponse
		{
			get
			{
				return base.GetValue("UpdateCheckResponse", "");
			}
			set
			{
				base.AddValue("UpdateCheckResponse", value);
			}
		}
	}
}
