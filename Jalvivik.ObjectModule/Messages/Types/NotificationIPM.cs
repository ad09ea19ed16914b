/*
 * Packet whose only typed value is the UIItems list, kept as a JSON string under the "UIItems"
 * key. It can start empty or from JSON text.
 */
using Jalvivik.Common;
using Jalvivik.ObjectModule.Messages;
using System.Collections.Generic;

namespace Jalvivik.ObjectModule.Messages.Types
{
	public class NotificationIPM : GenericPacket
	{
		public NotificationIPM()
		{
		}

		public NotificationIPM(string json)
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
