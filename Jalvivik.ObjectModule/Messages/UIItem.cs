/*
 * One message choice: label text, action ID, selection flag, data.
 */
using Jalvivik.ObjectModule.Net;
using System;

namespace Jalvivik.ObjectModule.Messages
{
	[Serializable]
	public class UIItem
	{
		public string Text;

		public ActionID ID;

		public bool Selected;

		public string Data;
	}
}
