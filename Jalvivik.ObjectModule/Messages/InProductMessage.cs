/*
 * Serializable settings for an in-product message dialog: content, size, dismiss URL, auth token
 * and display flags. Clone and ToJson hand the whole object to shared helpers for copying and for
 * JSON text.
 */
using Jalvivik.Common;
using Jalvivik.ObjectModule.Common;
using Jalvivik.ObjectModule.Net;
using System;

namespace Jalvivik.ObjectModule.Messages
{
	[Serializable]
	public class InProductMessage
	{
		public string MessageId { get; set; }

		public MessageContentType ContentType { get; set; }

		public string Content { get; set; }

		public int DialogHeight { get; set; }

		public int DialogWidth { get; set; }

		public string DismissUrl { get; set; }

		public bool SlideInAnimation { get; set; }

		public bool ShowErrorIfNoInternet { get; set; }

		public bool RequetedMessage { get; set; }

		public ProductType productType { get; set; }

		public string AuthToken { get; set; }

		public string DialogTitle { get; set; }

		public string Category { get; set; }

		public string SingleInstanceNamedEvent { get; set; }

		/// <summary>
		/// New messages slide in by default; title and category start empty rather than null, while
		/// the other strings stay null.
		/// </summary>
		public InProductMessage()
		{
			this.SlideInAnimation = true;
			this.DialogTitle = (this.Category = "");
		}

		public InProductMessage Clone()
		{
			return OMCommon.Clone<InProductMessage>(this);
		}

		public string ToJson()
		{
			return NewtonsoftHelper.SerializesObject(this);
		}
	}
}
