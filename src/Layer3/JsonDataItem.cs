/*
 * Builds JSON-ready views of data items for the GUI. Newtonsoft serializes the public fields. The
 * raw DateTime is excluded, and a local-time string in day.month.year format is sent instead. The
 * comment body is HTML-encoded.
 */
using Newtonsoft.Json;
using System;
using System.Net;

namespace Distropine.Layer3
{
	public abstract class JsonDataItem
	{
		protected JsonDataItem()
		{ }
	}
	public class JsonComment : JsonDataItem
	{
		private const string dateformat = "dd.MM.yyyy HH:mm";

		[JsonIgnore]
		public readonly DateTime publishDate_;
		public readonly string url;
		public readonly string nickname;
		public readonly string publishDate;
		public readonly string body;
		public readonly long hash;

		public JsonComment(Comment cmt)
		{
			if (cmt == null)
				throw new ArgumentNullException();

			publishDate_ = cmt.PublishDate;
			url = cmt.URL.ToString();
			nickname = cmt.Nickname;
			publishDate = cmt.PublishDate.ToLocalTime().ToString(dateformat);
			// Encoding here means the GUI can insert the body as markup without interpreting user
			// text as HTML.
			body = WebUtility.HtmlEncode(cmt.Body);
			hash = cmt.InnerKey;
		}
		private JsonComment(int hash, string url, string nickname, DateTime dt, string body)
		{
			this.publishDate_ = dt;
			this.url = url;
			this.nickname = nickname;
			this.publishDate = dt.ToLocalTime().ToString(dateformat);
			this.body = body;
		}
	}
}
