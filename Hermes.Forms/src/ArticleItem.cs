/*
 * Wraps a HermesArticle with bindable viewed, liked, disliked and bookmarked flags for the UI. It
 * sends rating and bookmark changes to HermesClient and writes the whole item as JSON back into
 * any chat or newsfeed history row it came from. ChatHistoryId and NewsfeedHistoryId link it to
 * those rows. Each state-changing method ends with Save, and no call is awaited.
 */
using System.Runtime.CompilerServices;
using ValtaNor.Core;
using ValtaNor.Xamarin.Forms;
using Xamarin.Essentials;
using Xamarin.Forms;

using Log = ValtaNor.Core.Log;

namespace Hermes.Forms
{
	public class ArticleItem : BindableObject
	{
		public long ChatHistoryId { get; set; }
		public long NewsfeedHistoryId { get; set; }

		public HermesArticle Article { get; set; }
		public HermesClient HermesClient { get; set; }

		public ArticleItem()
		{
			// A value of -1 means the item is not stored in that table; Save skips negative ids,
			// and the rows' ToItem sets the real ones.
			ChatHistoryId = -1;
			NewsfeedHistoryId = -1;
		}

		public bool IsViewed {
			get { return this.GetValue<bool>(IsViewedProperty); }
			set { SetValue(IsViewedProperty, value); }
		}
		public bool IsLiked {
			get { return this.GetValue<bool>(IsLikedProperty); }
			set { SetValue(IsLikedProperty, value); }
		}
		public bool IsDisliked {
			get { return this.GetValue<bool>(IsDislikedProperty); }
			set { SetValue(IsDislikedProperty, value); }
		}
		public bool IsBookmarked {
			get { return this.GetValue<bool>(IsBookmarkedProperty); }
			set { SetValue(IsBookmarkedProperty, value); }
		}

		/// <summary>
		/// Saves only on the first change from not viewed.
		/// </summary>
		public void MarkAsViewed()
		{
			if (!IsViewed) {
				IsViewed = true;
				Save();
			}
		}

		/// <summary>
		/// Like and dislike exclude each other: an active dislike is first undone through
		/// ToggleDislike, which sends its own rating and saves. This expects the two flags never to
		/// be set together, since each method calls the other only when the other's flag is set.
		/// </summary>
		public void ToggleLike()
		{
			if (IsDisliked) ToggleDislike();
			IsLiked = !IsLiked;
			HermesClient.RateArticle(Article.url, IsLiked).Forget();
			Save();
		}

		/// <summary>
		/// Mirrors ToggleLike, except that the rating sent is the negation of the new IsDisliked
		/// value.
		/// </summary>
		public void ToggleDislike()
		{
			if (IsLiked) ToggleLike();
			IsDisliked = !IsDisliked;
			HermesClient.RateArticle(Article.url, !IsDisliked).Forget();
			Save();
		}

		/// <summary>
		/// Adding sends the full article and logs an analytics event tagged with the origin;
		/// removing sends only the URL.
		/// </summary>
		public void ToggleBookmark(ActionOrigin origin)
		{
			IsBookmarked = !IsBookmarked;
			if (IsBookmarked) {
				HermesClient.AddBookmark(Article).Forget();
				DependencyService.Get<IUserEngagementTracker>().LogEvent(
					HConstants.AnalyticsEventAddBookmark, new System.Collections.Generic.Dictionary<string, string>() {{"origin", origin.ToString()}});
			} else {
				HermesClient.DeleteBookmark(Article.url).Forget();
			}
			Save();
		}

		/// <summary>
		/// Saves only when an image URL was actually cleared.
		/// </summary>
		public void RemoveImage()
		{
			if (!string.IsNullOrEmpty(Article.imageUrl)) {
				Article.imageUrl = null;
				Save();
			}
		}

		public void RemoveFavicon()
		{
			if (!string.IsNullOrEmpty(Article.favIconUrl)) {
				Article.favIconUrl = null;
				Save();
			}
		}

		public void DeleteOnServer()
		{
			HermesClient.DeleteArticle(Article.url).Forget();
		}

		/// <summary>
		/// Serializes the entire item, so an item linked to both histories is written to both rows.
		/// </summary>
		private void Save()
		{
			if (ChatHistoryId >= 0) {
				HistoryDatabase.Instance.UpdateChatHistory(ChatHistoryId, ValtaNor.Core.JsonConvert.SerializeObject(this)).Forget();
			}
			if (NewsfeedHistoryId >= 0) {
				HistoryDatabase.Instance.UpdateNewsfeedHistory(NewsfeedHistoryId, ValtaNor.Core.JsonConvert.SerializeObject(this)).Forget();
			}
		}

		public void Share(Xamarin.Forms.VisualElement ve, string app = null)
		{
			DependencyService.Get<IOtherAppHelper>().ShareUrl(Article.url, Article.title, ve, app);
		}

		public void OpenInBrowser()
		{
			Browser.OpenAsync(Article.url, BrowserLaunchMode.SystemPreferred);
		}

		public override string ToString()
		{
			return $"[ArticleItem: ChatHistoryId={ChatHistoryId}, NewsfeedHistoryId={NewsfeedHistoryId}, IsViewed={IsViewed}, IsLiked={IsLiked}, IsDisliked={IsDisliked}, IsBookmarked={IsBookmarked}, Article={Article}]";
		}

		/// <summary>
		/// Each flag defaults to false and binds TwoWay, so a bound control can change it directly,
		/// without Save.
		/// </summary>
		public static readonly BindableProperty IsViewedProperty =
			BindableProperty.Create("IsViewed", typeof(bool), typeof(ArticleItem), false, defaultBindingMode: BindingMode.TwoWay);
		public static readonly BindableProperty IsLikedProperty =
			BindableProperty.Create("IsLiked", typeof(bool), typeof(ArticleItem), false, defaultBindingMode: BindingMode.TwoWay);
		public static readonly BindableProperty IsDislikedProperty =
			BindableProperty.Create("IsDisliked", typeof(bool), typeof(ArticleItem), false, defaultBindingMode: BindingMode.TwoWay);
		public static readonly BindableProperty IsBookmarkedProperty =
			BindableProperty.Create("IsBookmarked", typeof(bool), typeof(ArticleItem), false, defaultBindingMode: BindingMode.TwoWay);
	}
}
