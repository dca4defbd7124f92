/*
 * Shows the user's bookmarked articles in a list and lets each one be opened, shared,
 * unbookmarked, liked or disliked. Setup subscribes to the client's bookmark-list event and Clean
 * removes that handler, while the delete event is followed only between OnAppearing and
 * OnDisappearing. Both appearing and deletion call Update, which asks the client for bookmarks
 * without awaiting; the reply arrives in OnBookmarkList, which rebuilds the bound collection on
 * the main thread. Taps and long presses resolve the shown article to an ArticleItem through
 * FetchArticleItem, which searches items registered by other code, then chat history, and only
 * then builds a new item.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Collections.Generic;
using ValtaNor.Core;
using ValtaNor.Xamarin.Forms;
using System.Collections.ObjectModel;
using Xamarin.Forms;

namespace Hermes.Forms
{
    public sealed partial class BookmarksPage : HermesPage
    {
        static readonly string Tag = Log.CreateLogTag(typeof(BookmarksPage));

        /// <summary>
        /// Built lazily by the property below and reused across taps; OnArticleSelection clears it
        /// when it still has a parent so that a fresh instance is created.
        /// </summary>
        ArticlePage articlePage;
        private ArticlePage ArticlePage
        {
            get
            {
                if (articlePage == null)
                {
                    articlePage = new ArticlePage();
                }
                return articlePage;
            }
        }

        ArticleItem[] historyArticleItems;
        private ArticleItem[] HistoryArticleItems
        {
            get
            {
                if (historyArticleItems == null)
                {
                    // Queried once on first access and cached for the page's lifetime, so chat
                    // rows added later are not searched; .Result blocks the caller until the
                    // database call completes, and only bot-article rows are kept.
                    historyArticleItems = HistoryDatabase.Instance.GetChatHistoryRows().Result.Where(i => i.Type == ChatItemType.BotArticle).Select(i => i.ToItem(HermesClient).Article).ToArray();
                }
                return historyArticleItems;
            }
        }
        public List<ArticleItem> LoadedArticleItems { get; set; }

        /// <summary>
        /// Bound as the list's ItemsSource, so every Clear, Add and Remove in this class shows in
        /// the view directly.
        /// </summary>
        ObservableCollection<HermesArticle> BookmarkedArticles = new ObservableCollection<HermesArticle>();
        HermesClient HermesClient;
        public BookmarksPage(HermesClient hermesClient)
        {
            InitializeComponent();
            OnLanguageChange();
			LoadedArticleItems = new List<ArticleItem>();
            HermesClient = hermesClient;
            ArticleList.ItemsSource = BookmarkedArticles;
            // The template runs only when cells are created, and the collection is empty during
            // construction, so the CellWidth it reads has already been set below; the cell's view
            // is passed along so Share can anchor to it.
            ArticleList.ItemTemplate = new DataTemplate(() =>
            {
                var result = new BookmarkViewCell(CellWidth);
                result.Tap += OnArticleSelection;
                result.LongPress += (article) => OnLongPress(article, result.View);
                return result;
            });
            CellWidth = ScreenArea.DisplayScreenWidth;
            if (Device.RuntimePlatform == Device.iOS)
            {
                CellWidth -= 15;
            }
            // Setup adds the bookmark-list handler; until Clean removes it, the client's event
            // keeps a reference to this page.
            Setup();
        }

        double CellWidth;
        public override void Setup()
        {
            Log.Debug(Tag, $"Setup");
            base.Setup();
            HermesClient.GetBookmarksSuccess += OnBookmarkList;
        }
        public override void Clean()
        {
            Log.Debug(Tag, $"Clean");
            base.Clean();
            HermesClient.GetBookmarksSuccess -= OnBookmarkList;
        }

        protected override void OnLanguageChange(string oldValue = null, string newValue = null)
        {
            Log.Debug(Tag, $"OnLanguageChange with oldValue={oldValue}, newValue={newValue}");
            Title = AppResources.BookmarksPageTitle;
            NoBookmarkTitleLabel.Text = AppResources.NoBookmarkTitle;
            NoBookmarkInstructionsLabel.Text = AppResources.NoBookmarkInstructions;
        }
        public override void ShowFakeNavBar(bool isVisible)
        {
            NavigationPage.SetHasNavigationBar(this, !isVisible);
            // The first grid row takes the NavBarHeight resource when the fake bar is visible and
            // collapses to 0 otherwise, and the native bar is shown exactly when the fake one is
            // not.
            Container.RowDefinitions[0].Height = isVisible ? FormsUtils.GetResource<GridLength>(HermesResourceKeys.NavBarHeight) : 0;
        }

        // Lifecycle

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Refreshing on every appearance also picks up deletions made while the page was
            // hidden and not listening.
            HermesClient.DeleteBookmarkSuccess += OnBookmarkDeleted;
            Update();
        }
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            HermesClient.DeleteBookmarkSuccess -= OnBookmarkDeleted;
        }
        void OnBookmarkDeleted(string url)
        {
            Update();
        }
        void Update()
        {
            // The task is not awaited; results come back through GetBookmarksSuccess to
            // OnBookmarkList.
            HermesClient.GetBookmarks().Forget();
        }

        void OnArticleSelection(HermesArticle selectedArticle)
        {
            Log.Debug(Tag, $"OnArticleSelection with selectedArticle={selectedArticle}");
            var article = FetchArticleItem(selectedArticle);
            if (article != null)
            {
                if (Settings.UseExternalBrowser)
                {
                    article.OpenInBrowser();
                    return;
                }
                // A cached page that still has a parent is dropped so the property creates a new
                // one before SetArticle and the push.
                if (ArticlePage.Parent != null)
                {
                    Log.Debug(Tag, $"We reset ArticlePage because it already has a parent remaining from a quick push/pop.");
                    articlePage = null;
                }
                ArticlePage.SetArticle(article);
                try
                {
                    // Because the push task is not awaited, only exceptions thrown synchronously
                    // by PushAsync reach this catch.
                    Navigation.PushAsync(ArticlePage).Forget();
                }
                catch (Exception ex)
                {
                    Log.Warn(Tag, $"failed to push page, ex={ex}");
                }
            }
        }
        ArticleItem FetchArticleItem(HermesArticle selectedArticle)
        {
            // Lookup order is loaded items first, then chat history, so an item already on screen
            // keeps its like state. Every article on this page is bookmarked, whatever the item
            // last saw.
            ArticleItem article = LoadedArticleItems.FirstOrDefault(i => i.Article.Equals(selectedArticle));
            if (article == null)
            {
                article = HistoryArticleItems.FirstOrDefault(i => i.Article.Equals(selectedArticle));
            }
            if (article == null)
            {
                article = new ArticleItem()
                {
                    HermesClient = HermesClient,
                    Article = selectedArticle,
                    IsBookmarked = true
                };
            }
            article.IsBookmarked = true;
            return article;
        }
        void OnBookmarkList(HermesArticle[] articles)
        {
            // The collection drives the bound list, so it is changed on the main thread whatever
            // thread raised the event.
            Device.BeginInvokeOnMainThread(() =>
            {
                // Each reply replaces the whole list rather than merging, so the view always
                // matches the latest server result.
                BookmarkedArticles.Clear();
                foreach (var article in articles)
                {
                    BookmarkedArticles.Add(article);
                }
                UpdateVisibility();
            });
        }

        public void RegisterLoadedArticleItem(ArticleItem article)
        {
            LoadedArticleItems.Add(article);
        }
        void UpdateVisibility()
        {
            Log.Debug(Tag, $"UpdateVisibility with {BookmarkedArticles.Count} articles");
            bool hasArticles = BookmarkedArticles.Any();
            ArticleList.IsVisible = hasArticles;
            NoContentPanel.IsVisible = !hasArticles;
            // The progress indicator is hidden on the first result and nothing here shows it
            // again.
            Progress.IsVisible = false;
        }
        void OnLongPress(HermesArticle article, View cell)
        {
            Log.Debug(Tag, $"OnLongPress with article={article}");
            ArticleItem item = FetchArticleItem(article);

            var moreMenuEntries = new List<MoreMenuEntry>
            {
                new MoreMenuEntry(AppResources.RemoveBookmark, ()=>
                {
                    // Removing locally first updates the list at once; ToggleBookmark then flips
                    // the flag FetchArticleItem forced to true, and the following
                    // DeleteBookmarkSuccess reloads the full list.
                    BookmarkedArticles.Remove(article);
                    UpdateVisibility();
                    item.ToggleBookmark(ActionOrigin.BookmarksPage);
                }),
                new MoreMenuEntry(AppResources.Share, ()=>{item.Share(cell, null);}),
                new MoreMenuEntry(AppResources.OpenInBrowser, item.OpenInBrowser),
            };
            // Like and Dislike appear only when not already set, so the menu has three to five
            // entries; for example a liked item gets Remove, Share, Open in browser and Dislike.
            if (!item.IsLiked)
            {
                moreMenuEntries.Add(new MoreMenuEntry(AppResources.Like, item.ToggleLike));
            }
            if (!item.IsDisliked)
            {
                moreMenuEntries.Add(new MoreMenuEntry(AppResources.Dislike, item.ToggleDislike));
            }
            FormsUtils.DisplayActionSheet(AppResources.BookmarkMoreMenuTitle, AppResources.Cancel, moreMenuEntries, null, Application.Current.MainPage);
        }
    }
}
