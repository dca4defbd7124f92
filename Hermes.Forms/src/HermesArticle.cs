/*
 * Models one article as it travels as JSON and tidies it once received. CleanUp strips markup from
 * the text, gives the description closing punctuation, and builds a favicon path at the site root
 * when none is usable. It also blanks images beginning with "data" and estimates a reading time.
 * SearchResult adds the query that found the article, and equality for both compares url (plus
 * query).
 */
using System;
using System.Net;
using System.Text.RegularExpressions;

namespace Hermes.Forms
{
	/// <summary>
	/// Warning: Objects of this type are serialized into JSON.
	/// </summary>
	public class HermesArticle
	{
		public string url { get; set; }
		public string title { get; set; }
		public string description { get; set; }
		public string imageUrl { get; set; }
		public int length { get; set; }
		public string favIconUrl { get; set; }
		public int readingTimeMinutes { get; set; }
		public string topic { get; set; }

		const string FallbackFaviconPath = "/favicon.ico";

		/// <summary>
		/// Changes this instance in place and returns it for chaining. cleanHtml runs before the
		/// punctuation check, so a null or empty description becomes just "…". url must be an
		/// absolute URI whenever favIconUrl is missing or not absolute, or new Uri throws.
		/// </summary>
		public HermesArticle CleanUp()
		{
			title = cleanHtml(title);
			description = cleanHtml(description);

			// ensure description ends with ellipsis
			if (!Regex.IsMatch(description, @"[.!?…""”]$"))
			{
				description += "…";
			}

			// generate fallback path for invalid favIconUrl
			if (string.IsNullOrEmpty(favIconUrl) || !Uri.IsWellFormedUriString(favIconUrl, UriKind.Absolute))
			{
				var uri = new Uri(url);
				favIconUrl = uri.GetLeftPart(UriPartial.Authority) + FallbackFaviconPath;
			}

			// don't use invalid imageUrl
			if (imageUrl != null && imageUrl.StartsWith("data", StringComparison.OrdinalIgnoreCase))
			{
				imageUrl = string.Empty;
			}

			InitReadingTimeMillis(Settings.Language);
			return this;
		}

		/// <summary>
		/// Decodes entities before removing tags, so an encoded tag such as &amp;lt;b&amp;gt; is
		/// removed as well.
		/// </summary>
		static string cleanHtml(string text)
		{
			if (string.IsNullOrEmpty(text))
			{
				return string.Empty;
			}

			text = WebUtility.HtmlDecode(text);
			text = Regex.Replace(text, "<.*?>", string.Empty);
			text = text.Replace('\r', ' ').Trim();
			return text;
		}

		void InitReadingTimeMillis(string languageCode)
		{
			if (length == 0)
			{
				readingTimeMinutes = 0;
				return;
			}

			// A positive value already present, such as one that came in the JSON, is kept as it
			// is.
			if (readingTimeMinutes > 0)
			{
				return;
			}

			int millisPerLetter = languageCode == HConstants.LanguageKorean ? HConstants.KoreanCharacterReadingTimeMillis : HConstants.EnglishCharacterReadingTimeMillis;

			int millis = HConstants.ArticleInitialReadingTimeMillis + length * millisPerLetter;

			// round up time to max(1, min)
			readingTimeMinutes = (int)Math.Max(1, Math.Ceiling(TimeSpan.FromMilliseconds(millis).TotalMinutes));
		}

		public int GetReadingTimeMinutes()
		{
			if (readingTimeMinutes == 0)
			{
				InitReadingTimeMillis(HConstants.LanguageEnglish);
			}

			return readingTimeMinutes;
		}

		public bool IsCannedResponse()
		{
			return length == 0;
		}

		public override string ToString()
		{
			return string.Format("[HermesArticle: url={0}, title={1}, description={2}, imageUrl={3}, length={4}, favIconUrl={5}, readingTimeMinutes={6}, topic={7}]", url, title, description, imageUrl, length, favIconUrl, readingTimeMinutes, topic);
		}

		public override bool Equals(object obj)
		{
			var other = obj as HermesArticle;
			return other != null && url == other.url;
		}
	}

	public class SearchResult : HermesArticle
	{
		public string query { get; set; }

		public override string ToString()
		{
			return string.Format("[SearchResult: query={0}, {1}]", query, base.ToString());
		}

		public override bool Equals(object obj)
		{
			var other = obj as SearchResult;
			return base.Equals(other) && query == other.query;
		}
	}
}
