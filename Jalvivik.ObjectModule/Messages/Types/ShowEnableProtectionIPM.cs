/*
 * Holds a UIItems list in the base packet as JSON under "UIItems". The JSON constructor passes its
 * text to GetPacket first; the empty constructor leaves values to be set later.
 */
using Jalvivik.Common;
using Jalvivik.ObjectModule.Messages;
using System.Collections.Generic;

namespace Jalvivik.ObjectModule.Messages.Types
{
	public class ShowEnableProtectionIPM : GenericPacket
	{
		public ShowEnableProtectionIPM()
		{
		}

		public ShowEnableProtectionIPM(string json)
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
