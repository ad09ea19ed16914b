/*
 * Typed view over a GenericPacket built from JSON text. Each property reads and writes its value
 * under a fixed string key, and missing string keys read as empty.
 */
using Jalvivik.Common;
using Jalvivik.ObjectModule.Messages;
using System.Collections.Generic;

namespace Jalvivik.ObjectModule.Messages.Types
{
	public class CamMicIPM : GenericPacket
	{
		/// <summary>
		/// Passes the JSON to the base GetPacket before any property is read.
		/// </summary>
		public CamMicIPM(string json)
		{
			base.GetPacket(json);
		}

		/// <summary>
		/// Stored as serialized JSON; the getter deserializes a new list each time, so edits to the
		/// returned list are lost unless assigned back through the setter.
		/// </summary>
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

		public string VisitMessageText
		{
			get
			{
				return base.GetValue("VisitMessageText", "");
			}
			set
			{
				base.AddValue("VisitMessageText", value);
			}
		}

		public string VisitMessageAction
		{
			get
			{
				return base.GetValue("VisitMessageAction", "");
			}
			set
			{
				base.AddValue("VisitMessageAction", value);
			}
		}

		public string VisitMessageHighLightedText
		{
			get
			{
				return base.GetValue("VisitMessageHighLightedText", "");
			}
			set
			{
				base.AddValue("VisitMessageHighLightedText", value);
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
