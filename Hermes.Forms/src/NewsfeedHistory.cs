/*
 * Holds newsfeed entries and their SQLite rows. Unlike chat rows, every row holds an article
 * serialized as JSON along with its date and IsPrimary flag.
 */
using System;
using ValtaNor.Core;
using SQLite;

namespace Hermes.Forms
{
	public class NewsfeedHistoryItem
	{
		public DateTime Date { get; set; }
		public bool IsPrimary { get; set; }
		public ArticleItem Article { get; set; }

		public NewsfeedHistoryItem()
		{
			Date = DateTime.Now;
		}

		public override string ToString()
		{
			return $"[NewsfeedHistoryItem: Date={Date}, IsPrimary={IsPrimary}, Article={Article}]";
		}
	}

	public class NewsfeedHistoryRow
	{
		[PrimaryKey, AutoIncrement]
		public long Id { get; set; }
		public DateTime Date { get; set; }
		public bool IsPrimary { get; set; }
		public string Content { get; set; }

		public static NewsfeedHistoryRow FromItem(NewsfeedHistoryItem item)
		{
			return new NewsfeedHistoryRow() {
				Date = item.Date,
				IsPrimary = item.IsPrimary,
				Content = ValtaNor.Core.JsonConvert.SerializeObject(item.Article),
			};
		}

		/// <summary>
		/// Restores the article, gives it the client, and sets NewsfeedHistoryId to this row's Id
		/// so that later saves by ArticleItem update the same row.
		/// </summary>
		public NewsfeedHistoryItem ToItem(HermesClient hermesClient)
		{
			ArticleItem articleItem = ValtaNor.Core.JsonConvert.DeserializeObject<ArticleItem>(Content);
			articleItem.HermesClient = hermesClient;
			articleItem.NewsfeedHistoryId = Id;
			return new NewsfeedHistoryItem() {
				Date = Date,
				IsPrimary = IsPrimary,
				Article = articleItem,
			};
		}

		public override string ToString()
		{
			return $"[NewsfeedHistoryRow: Id={Id}, Date={Date}, IsPrimary={IsPrimary}, Content={Content}]";
		}
	}
}
