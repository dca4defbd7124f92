/*
 * Shows a scrolling news feed whose articles arrive in pages of ten over a websocket client. It
 * also keeps them in a local history database, so a recent feed can be restored when the user
 * returns. The Articles collection is the single source for the on-screen list: adding, removing
 * or clearing it raises change events that create, remove or wipe the matching article views, and
 * each add may start a trim of old items. Init restores history or fetches a first page, while
 * scrolling near the bottom, pull-to-refresh and all-duplicate pages fetch more. Flags shared by
 * these paths keep one request in flight and let a clear cancel a history restore still running.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using ValtaNor.Core;
using ValtaNor.Xamarin.Forms;
using Plugin.Settings;
using Refractored.XamForms.PullToRefresh;
using Xamarin.Forms;

namespace Hermes.Forms
{
    public partial class NewsfeedView : Grid
    {
        public delegate void ArticleClickedHandler(ArticleItem item);
        /// <summary>
        /// Raised with the tapped article; the view only forwards clicks coming from its article
        /// views.
        /// </summary>
        public event ArticleClickedHandler ArticleClicked;

        private static readonly string Tag = Log.CreateLogTag(typeof(NewsfeedView));
        /// <summary>
        /// Each change of this value runs Init, so setting it after sign-in starts loading the
        /// feed. Bindable properties call this back only when the value actually changes.
        /// </summary>
        public static readonly BindableProperty IsAuthenticatedProperty = BindableProperty.Create(
            nameof(IsAuthenticated),
            typeof(bool),
            typeof(NewsfeedView),
            default(bool),
            BindingMode.OneWay,
            propertyChanged: OnAuthenticationChange);
        public bool IsAuthenticated
        {
            get => (bool)GetValue(IsAuthenticatedProperty);
            set => SetValue(IsAuthenticatedProperty, value);
        }

        /// <summary>
        /// Must be set through SetHermesClient before articles arrive, since each new ArticleItem
        /// and each restored history row is given this client.
        /// </summary>
        private HermesClient HermesClient;
        private HermesWSClient HermesWSClient;

        /// <summary>
        /// Single source for the feed: its change events drive the views in Container (see
        /// OnArticlesCollectionChanged).
        /// </summary>
        private ObservableCollection<NewsfeedHistoryItem> Articles = new ObservableCollection<NewsfeedHistoryItem>();
        /// <summary>
        /// Width given to every article view, computed once in the constructor from the screen
        /// width less the container's side margins.
        /// </summary>
        private double AvailableWidth;
        /// <summary>
        /// True when reaching the bottom may request another page. GetNextArticles clears it while
        /// a request runs, so it also blocks duplicate requests; a reply sets it again only if a
        /// full page came back, and an error sets it again to allow a retry.
        /// </summary>
        private bool CanShowMoreSearchResults;
        private bool IsTrimming;
        /// <summary>
        /// Set while Init restores history. ClearArticles turns the cancel flag on if a restore is
        /// running, so LoadRecentHistory stops adding rows and Init skips its fetch.
        /// </summary>
        private bool IsLoadingHistory;
        private bool IsLoadingHistoryCancelled;
        /// <summary>
        /// Set when a pull started the current request; the reply then replaces the feed instead of
        /// appending to it.
        /// </summary>
        private bool IsPullToRefreshControlRefreshing;
        /// <summary>
        /// True from sending a request until its reply or an error; a pull is ignored meanwhile.
        /// </summary>
        private bool IsGettingArticles;
        private const int PlaceholderCount = 6;
        private const int LoadingArticleCount = 10;
        /// <summary>
        /// Above MaxArticleCount articles, the oldest are removed until this many remain; the same
        /// number caps the rows restored from history.
        /// </summary>
        private const int MaxRestoredHistoryItemCount = 50;
        private const int MaxArticleCount = 100;
        /// <summary>
        /// History whose last row is older than this many hours is discarded instead of restored.
        /// </summary>
        private const double HistoryValidityInHours = 8;

        public NewsfeedView()
        {
            InitializeComponent();

            // Replies arrive off the main thread, so they are posted to it before any view is
            // touched.
            HermesWSClient = new HermesWSClient(HConstants.HermesWSServerAddress);
            HermesWSClient.GetArticlesSuccess += (HermesArticle[] articles) =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    OnGetArticlesSuccess(articles).Forget();
                });
            };
            HermesWSClient.Error += OnWebSocketError;

            Articles.CollectionChanged += OnArticlesCollectionChanged;
            PullToRefreshControl.RefreshCommand = new Command(RefreshFromTop);

            ScrollView.Scrolled += OnPageScroll;

            Settings.Changed += OnSettingsChanged;

            AvailableWidth = ScreenArea.DisplayScreenWidth - Container.Margin.HorizontalThickness;
            CreatePlaceholders();
        }
        public void SetHermesClient(HermesClient hermesClient)
        {
            HermesClient = hermesClient;
            HermesWSClient.SetHermesClient(HermesClient);
        }

        /// <summary>
        /// A new auth token drops the websocket connection; a change of external token provider
        /// wipes the feed and its stored history on the main thread.
        /// </summary>
        private void OnSettingsChanged(string key, object oldValue, object newValue)
        {
            if (key == Settings.AuthTokenKey)
            {
                HermesWSClient.Disconnect();
            }
            else if (key == Settings.ExternalTokenProviderKey)
            {
                Log.Debug(Tag, $"OnSettingsChanged ExternalTokenProvider oldValue={oldValue}, newValue={newValue}");
                Device.BeginInvokeOnMainThread(() =>
                {
                    ClearArticles().Forget();
                });
            }
        }
        private static void OnAuthenticationChange(BindableObject bindable, object oldValue, object newValue)
        {
            (bindable as NewsfeedView).Init().Forget();
        }

        public async Task Init()
        {
            // Nothing is loaded while the home view is not the news feed.
            if (!Settings.IsHomeViewNewsfeed)
            {
                return;
            }
            Log.Debug(Tag, $"Init with IsAuthenticated={IsAuthenticated}");
            var hasContent = Articles.Any();

            // Always show the placeholders at init
            if (!hasContent)
            {
                ShowPlaceholders();
            }

            // History is restored only into an empty feed, one restore at a time, and not when a
            // notification article is waiting, since that path clears the feed anyway.
            if (!hasContent && !IsLoadingHistory && !Settings.HasUnviewedNotificationArticle)
            {
                IsLoadingHistory = true;
                var history = await HistoryDatabase.Instance.GetNewsfeedHistoryRows();

                // ShouldLoadRecentHistory clears stale history through ClearArticles, which sets
                // the cancel flag because IsLoadingHistory is already true; the else branch resets
                // both flags so a later restore is not cancelled at once.
                if (await ShouldLoadRecentHistory(history) && !IsLoadingHistoryCancelled)
                {
                    hasContent = await LoadRecentHistory(history);
                    IsLoadingHistory = false;
                    
                    // A clear during the restore means the feed was wiped or refreshed, so this
                    // call stops here without fetching.
                    if(IsLoadingHistoryCancelled)
                    {
                        Log.Debug(Tag, "Init loading history cancelled");
                        IsLoadingHistoryCancelled = false;
                        return;
                    }
                }
                else
                {
                    IsLoadingHistory = false;
                    IsLoadingHistoryCancelled = false;
                }
            }
            if (IsAuthenticated)
            {
                CanShowMoreSearchResults = true;
                SearchProgress.IsVisible = true;

                // A pending notification article replaces the whole feed and becomes its first,
                // primary item under the notification topic, before the next page is requested.
                if (Settings.HasUnviewedNotificationArticle)
                {
                    ChatHistoryRow lastRow = await HistoryDatabase.Instance.GetChatHistoryLastItem();
                    var notificationItem = lastRow?.ToItem(HermesClient);
                    if (notificationItem?.Article != null)
                    {
                        Settings.HasUnviewedNotificationArticle = false;
                        notificationItem.Article.Article.topic = HConstants.NotificationTopic;
                        await ClearArticles();
                        await AddArticle(new NewsfeedHistoryItem { Article = notificationItem.Article, IsPrimary = true });
                        GetNextArticles();
                    }
                    else
                    {
                        // With no notification article at the end of the chat, the flag is
                        // dropped and the feed loads as it would without it.
                        Settings.HasUnviewedNotificationArticle = false;
                        if (!hasContent)
                        {
                            GetNextArticles();
                        }
                    }
                }
                else if (!hasContent)
                {
                    GetNextArticles();
                }
            }
        }
        /// <summary>
        /// Clears and reloads only when the language really changed. Init runs again only if this
        /// view's page is the one the main navigation page currently shows; otherwise the feed
        /// stays empty until Init is next called.
        /// </summary>
        public async Task OnLanguageChange(string oldValue, string newValue)
        {
            Log.Debug(Tag, $"OnLanguageChange with oldValue={oldValue}, newValue={newValue}");
            Explanation.Text = AppResources.PreferenceNoTopicExplanation;
            if (newValue != null && oldValue != newValue)
            {
                await ClearArticles();
                Page mainPage = Application.Current.MainPage;
                Page parentPage = FormsUtils.FindParent<Page>(this);
                if (mainPage is TelralorIconNavigationPage navigationPage && navigationPage.DisplayedPage == parentPage)
                {
                    Init().Forget();
                }
            }
        }

        private void RefreshFromTop()
        {
            // A pull is ignored while a request is already pending, and the spinner is stopped at
            // once. After a short page, which ends the paging, a pull still asks again.
            if (IsAuthenticated && !IsGettingArticles)
            {
                Log.Debug(Tag, "RefreshFromTop");
                SearchProgress.IsVisible = false;
                // Makes the reply clear the current articles before adding new ones, and keeps
                // placeholders hidden during that clear.
                IsPullToRefreshControlRefreshing = true;
                GetNextArticles();
            }
            else
            {
                StopPullToRefresh();
            }
        }
        private void StopPullToRefresh()
        {
            IsPullToRefreshControlRefreshing = false;
            PullToRefreshControl.IsRefreshing = false;
        }
        private void CreatePlaceholders()
        {
            for (int i = 0; i < PlaceholderCount; i++)
            {
                // Indexes 0 and 4, every fourth of the six, use the primary layout.
                NewsfeedArticleView placeholder = new NewsfeedArticleView(AvailableWidth, i % 4 == 0);
                placeholder.SetPlaceholder();
                PlaceholderContainer.Children.Add(placeholder);
            }
        }
        /// <summary>
        /// Resets the feed to its loading look: placeholders fully opaque at the top, no
        /// empty-topic panel and no bottom spinner.
        /// </summary>
        private void ShowPlaceholders()
        {
            PullToRefreshControl.IsVisible = true;
            NoInterestPanel.IsVisible = false;
            SearchProgress.IsVisible = false;
            PlaceholderContainer.IsVisible = true;
            PlaceholderContainer.Opacity = 1;
            ScrollView.ScrollToAsync(0, 0, false);
        }
        private void HidePlaceholders()
        {
            if (PlaceholderContainer.IsVisible)
            {
                PlaceholderContainer.FadeOut().Forget();
            }
        }
        /// <summary>
        /// A view counts as on screen when its bottom edge, less 10, lies within the visible area;
        /// hidden views never count. Example: ScrollY 200 and height 600 cover 200 to 800; a view
        /// at Y 500, height 200 gives 690 and counts, while one at Y 700, height 150 gives 840 and
        /// does not.
        /// </summary>
        private bool IsViewWithinViewport(View view)
        {
            if (!view.IsVisible)
            {
                return false;
            }
            var scrollerY = ScrollView.ScrollY;
            var maxBotY = scrollerY + ScrollView.Height;
            double viewMaxY = view.Y + view.Height - 10;
            return scrollerY <= viewMaxY && viewMaxY <= maxBotY;
        }
        /// <summary>
        /// Marks each unviewed article now in the viewport as viewed, then requests a page when the
        /// viewport bottom reaches the end of the loaded feed.
        /// </summary>
        private void OnPageScroll(object sender, ScrolledEventArgs e)
        {
            var articles = Container.Children
                .OfType<NewsfeedArticleView>()
                .Where(v => IsViewWithinViewport(v) && !v.Item.IsViewed)
                .Select(v => v.Item)
                .ToArray();

            foreach (var article in articles)
            {
                MarkAsViewed(article);
            }

            // The end is the spinner's top when it is shown, else the content height less 10.
            // Example: ScrollY 900 and height 700 reach 1600, at least a spinner Y of 1550, so a
            // page is requested.
            var futureDisplayHeight = Container.Children.Contains(SearchProgress) && SearchProgress.IsVisible
                ? SearchProgress.Y
                : ScrollView.ContentSize.Height - 10;

            // No page is requested while a trim runs or while CanShowMoreSearchResults is false,
            // as it is during a pending request.
            if (IsAuthenticated && CanShowMoreSearchResults && !IsTrimming && ScrollView.ScrollY + ScrollView.Height >= futureDisplayHeight)
            {
                GetNextArticles();
            }
        }
        /// <summary>
        /// Views are recorded locally and sent to the server by URL only for a signed-in user;
        /// otherwise the article stays unviewed and is checked again on later scrolls.
        /// </summary>
        private void MarkAsViewed(ArticleItem item)
        {
            if (IsAuthenticated)
            {
                item.MarkAsViewed();
                HermesWSClient.RegisterArticleView(item.Article.url);
            }
        }
        /// <summary>
        /// Freshness comes from the last row's date. Example: a last row from 9 hours ago gives 9
        /// &gt; 8, so history is wiped and nothing is restored.
        /// </summary>
        private async Task<bool> ShouldLoadRecentHistory(List<NewsfeedHistoryRow> history)
        {
            if (!history.Any())
            {
                return false;
            }
            var freshness = (DateTime.Now - history.Last().Date).TotalHours;
            if (freshness > HistoryValidityInHours)
            {
                Log.Debug(Tag, $"Clear old history with freshness={freshness} hours");
                await ClearArticles();
                return false;
            }
            return true;
        }
        /// <summary>
        /// Restores at most the last 50 rows, adding one every 10 ms without awaiting each add. A
        /// ClearArticles during the loop stops it, and the result is then false.
        /// </summary>
        private async Task<bool> LoadRecentHistory(List<NewsfeedHistoryRow> history)
        {
            Log.Debug(Tag, $"LoadRecentHistory with history count={history.Count}");
            var historyItems = history
                .TakeLast(MaxRestoredHistoryItemCount)
                .Select(r => r.ToItem(HermesClient))
                .ToArray();

            for (int i = 0; i < historyItems.Length && !IsLoadingHistoryCancelled; i++)
            {
                var historyItem = historyItems[i];

                AddArticle(historyItem).Forget();
                await Task.Delay(10);
            }
            if(IsLoadingHistoryCancelled)
            {
                return false;
            }

            // Android article views start hidden, so they are revealed here in one pass.
            CanShowMoreSearchResults = true;
            ShowHiddenArticleViews();
            return true;
        }
        /// <summary>
        /// Both flags are reset by the reply or by OnWebSocketError, which keeps a single page
        /// request out at a time.
        /// </summary>
        private void GetNextArticles()
        {
            Log.Debug(Tag, "GetNextArticles");
            CanShowMoreSearchResults = false;
            IsGettingArticles = true;
            HermesWSClient.GetArticles(LoadingArticleCount);
        }
        /// <summary>
        /// Re-enables paging so a later scroll retries, and stops a running pull spinner.
        /// </summary>
        private void OnWebSocketError()
        {
            Log.Debug(Tag, $"OnWebSocketError");
            IsGettingArticles = false;
            if (IsPullToRefreshControlRefreshing)
            {
                StopPullToRefresh();
            }
            CanShowMoreSearchResults = true;
        }
        /// <summary>
        /// Each reply is grouped by topic before being added; its size decides whether paging
        /// continues.
        /// </summary>
        private async Task OnGetArticlesSuccess(HermesArticle[] articles)
        {
            Log.Debug(Tag, $"OnGetArticlesSuccess with articles={articles.Array2String()}");
            IsGettingArticles = false;
            // A pull replaces the feed: old articles and their history rows go before the new ones
            // are added.
            if (IsPullToRefreshControlRefreshing)
            {
                Log.Debug(Tag, $"AddArticle finalize pull-to-refresh by clearing articles before adding first one");
                await ClearArticles();
                StopPullToRefresh();
            }
            // Groups follow the order of each topic's first appearance, and the first article of
            // each group is primary. Example: topics a, b, a are added as a (primary), a, b
            // (primary).
            var articlesByTopic = articles.ToLookup(a => a.topic);
            bool hasContent = false;
            foreach (var topic in articlesByTopic)
            {
                var topicArticles = articlesByTopic[topic.Key].ToArray();
                for (int i = 0; i < topicArticles.Length; i++)
                {
                    var newArticleItem = new ArticleItem {HermesClient = HermesClient, Article = topicArticles[i].CleanUp()};

                    // Duplicates return false, so hasContent is true only if at least one article
                    // is new.
                    hasContent |= await AddArticle(new NewsfeedHistoryItem
                    {
                        Article = newArticleItem,
                        IsPrimary = i == 0
                    });
                }
            }
            
            // A page shorter than ten ends paging.
            CanShowMoreSearchResults = articles.Length == LoadingArticleCount;

            // With nothing at all to show, the feed gives way to the no-interest panel.
            if (!Articles.Any())
            {
                StopPullToRefresh();
                PullToRefreshControl.IsVisible = false;
                HidePlaceholders();
                NoInterestPanel.FadeIn();
            }
            if (hasContent)
            {
                ShowHiddenArticleViews();
            }
            else if (CanShowMoreSearchResults)
            {
                // A full page made only of duplicates is followed straight away by the next one.
                GetNextArticles();
            }
            else
            {
                SearchProgress.IsVisible = false;
            }
        }
        
        /// <summary>
        /// Reveals article views left hidden on Android and keeps the spinner only while more pages
        /// may follow. A later main-thread callback then marks those now in the viewport as viewed
        /// and fades the placeholders.
        /// </summary>
        private void ShowHiddenArticleViews()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                var hiddenArticleViews = Container.Children
                    .Where(v => !v.IsVisible)
                    .OfType<NewsfeedArticleView>()
                    .ToArray();
                foreach (var v in hiddenArticleViews)
                {
                    v.IsVisible = true;
                }
                StopPullToRefresh();
                SearchProgress.IsVisible = CanShowMoreSearchResults;

                Device.BeginInvokeOnMainThread(() =>
                {
                    foreach (var v in hiddenArticleViews.Where(IsViewWithinViewport))
                    {
                        var article = v.Item;
                        if (!article.IsViewed)
                        {
                            MarkAsViewed(article);
                        }
                    }
                    HidePlaceholders();
                });
            });
        }

        private async Task<bool> AddArticle(NewsfeedHistoryItem newHistoryItem)
        {
            Log.Debug(Tag, $"AddArticle with newHistoryItem={newHistoryItem}");
            var newArticleItem = newHistoryItem.Article;

            // Equality is on the wrapped article, so the same article from a new page or a restore
            // is never shown twice; the existing copy is marked as viewed instead.
            var existingItem = Articles.FirstOrDefault(i => i.Article.Article.Equals(newArticleItem.Article));
            if (existingItem != null)
            {
                Log.Warn(Tag, $"AddArticle existing article={existingItem}");
                MarkAsViewed(existingItem.Article);
                return false;
            }

            // A negative id means the item has no history row yet; the row is stored and its id
            // read back, so RemoveArticles can delete it later.
            if (newArticleItem.NewsfeedHistoryId < 0)
            {
                await HistoryDatabase.Instance.Insert(NewsfeedHistoryRow.FromItem(newHistoryItem));
                newArticleItem.NewsfeedHistoryId = await HistoryDatabase.Instance.GetLastInsertId();
            }
            // Adding raises the collection event that builds the view and may start a trim.
            Articles.Add(newHistoryItem);
            return true;
        }
        /// <summary>
        /// History rows are deleted without waiting. An emptied feed returns to placeholders and
        /// asks for a new page.
        /// </summary>
        private void RemoveArticles(NewsfeedHistoryItem[] historyItems)
        {
            Log.Debug(Tag, $"RemoveArticles with historyItems={historyItems.Array2String()}");
            foreach (var historyItem in historyItems)
            {
                HistoryDatabase.Instance.DeleteNewsfeedHistory(historyItem.Article.NewsfeedHistoryId).Forget();
                Articles.Remove(historyItem);
            }
            if (!Articles.Any())
            {
                ShowPlaceholders();
                GetNextArticles();
            }
        }
        private async Task ClearArticles()
        {
            Log.Debug(Tag, "ClearArticles");
            // During a pull the spinner already shows progress, so the placeholders stay hidden.
            if (!IsPullToRefreshControlRefreshing)
            {
                ShowPlaceholders();
            }
            // Cancels a history restore still in progress; Init and LoadRecentHistory check this
            // flag.
            IsLoadingHistoryCancelled |= IsLoadingHistory;
            await HistoryDatabase.Instance.ClearNewsfeedHistory();
            // Clear raises a Reset event, which removes every article view.
            Articles.Clear();
        }
        /// <summary>
        /// Example: with 101 articles, 51 are removed from the front, leaving 50. The work is
        /// posted to the main thread, and IsTrimming blocks another trim and paging until it ends.
        /// </summary>
        private void TrimArticlesIfNeeded()
        {
            if (Articles.Count > MaxArticleCount && !IsTrimming)
            {
                IsTrimming = true;
                Device.BeginInvokeOnMainThread(async () =>
                {
                    Log.Debug(Tag, "TrimArticlesIfNeeded start");
                    var oldCount = Math.Max(0, Articles.Count - MaxRestoredHistoryItemCount);

                    // First hide all of the articles, since their actual removal takes a long time from the UI
                    // (tested with ~100 elements on Android)
                    if (Device.RuntimePlatform == Device.Android)
                    {
                        for (var i = 0; i < oldCount; i++)
                        {
                            // Container children line up with Articles here: views are appended in
                            // order before the spinner, which stays last.
                            Container.Children[i].IsVisible = false;
                        }
                    }

                    // The count is checked again at each step: a refresh may clear and refill the
                    // list during the pauses, and its new articles stay.
                    for (var i = 0; i < oldCount && Articles.Count > MaxRestoredHistoryItemCount; i++)
                    {
                        Articles.RemoveAt(0);

                        // don't show the trimming and restoring in a slow pace: it's confusing
                        if (Device.RuntimePlatform == Device.Android)
                        {
                            await Task.Delay(10);
                        }
                    }
                    IsTrimming = false;
                    Log.Debug(Tag, "TrimArticlesIfNeeded end");
                });
            }
        }

        /// <summary>
        /// Keeps Container in step with Articles; replace and move are not expected and are only
        /// logged.
        /// </summary>
        private void OnArticlesCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (NewsfeedHistoryItem newHistoryItem in e.NewItems.Cast<NewsfeedHistoryItem>())
                    {
                        AddArticleView(newHistoryItem);
                    }
                    // Checked after each add, so the list is trimmed once it grows past the limit.
                    TrimArticlesIfNeeded();
                    break;
                case NotifyCollectionChangedAction.Remove:
                    foreach (NewsfeedHistoryItem historyItem in e.OldItems.Cast<NewsfeedHistoryItem>())
                    {
                        RemoveArticleView(historyItem);
                    }
                    break;
                case NotifyCollectionChangedAction.Reset:
                    ClearArticleViews();
                    break;
                case NotifyCollectionChangedAction.Replace:
                case NotifyCollectionChangedAction.Move:
                    Log.Warn(Tag, $"OnArticlesCollectionChanged with Action={e.Action}, OldItems={e.OldItems}, NewItems={e.NewItems}");
                    break;
            }
        }

        private void AddArticleView(NewsfeedHistoryItem historyItem)
        {
            var view = new NewsfeedArticleView(AvailableWidth, historyItem.IsPrimary)
            {
                // For Android, the articles are progressively added to the UI to improve startup time
                IsVisible = Device.RuntimePlatform != Device.Android // false
            };
            var article = historyItem.Article;
            view.SetArticle(article);
            SetupArticleView(view);
            // Inserting at Count - 1 keeps SearchProgress as the last child. Example: the spinner
            // plus three articles gives index 3, just before the spinner.
            var lastInsertIndex = Container.Children.Count - 1; // before SearchProgress
            Container.Children.Insert(lastInsertIndex, view);

            // don't display the discovery if the user has to wait
            if (lastInsertIndex < LoadingArticleCount && view.IsVisible)
            {
                // Only views among the first ten positions are checked at once; the check is
                // posted so it runs after the insert.
                Device.BeginInvokeOnMainThread(() =>
                {
                    if (IsViewWithinViewport(view) && !article.IsViewed)
                    {
                        MarkAsViewed(article);
                    }
                });
            }

            // Placeholders fade only once a real article is visible; on Android that waits for
            // ShowHiddenArticleViews.
            if (view.IsVisible)
            {
                HidePlaceholders();
            }
        }
        /// <summary>
        /// Matches the view by reference to the article item, detaches its handlers and removes it;
        /// no match does nothing.
        /// </summary>
        private void RemoveArticleView(NewsfeedHistoryItem historyItem)
        {
            Log.Debug(Tag, $"RemoveArticleView with historyItem={historyItem}");
            var view = Container.Children.OfType<NewsfeedArticleView>().FirstOrDefault(av => av.Item == historyItem.Article);
            if (view != null)
            {
                CleanArticleView(view);
                Container.Children.Remove(view);
            }
        }
        /// <summary>
        /// The spinner is added back as the only child, so AddArticleView's insert position stays
        /// before it.
        /// </summary>
        private void ClearArticleViews()
        {
            Log.Debug(Tag, "ClearArticleViews");
            foreach (var view in Container.Children.OfType<NewsfeedArticleView>())
            {
                CleanArticleView(view);
            }
            Container.Children.Clear();
            Container.Children.Add(SearchProgress);
        }
        /// <summary>
        /// Handlers subscribed here are removed in CleanArticleView whenever a view leaves
        /// Container.
        /// </summary>
        private void SetupArticleView(NewsfeedArticleView view)
        {
            view.ArticleClicked += OnArticleSelection;
            view.TopicClicked += OnTopicSelection;
        }
        private void CleanArticleView(NewsfeedArticleView view)
        {
            view.Clean();
            view.ArticleClicked -= OnArticleSelection;
            view.TopicClicked -= OnTopicSelection;
        }
        private void OnArticleSelection(ArticleItem selectedArticle)
        {
            ArticleClicked?.Invoke(selectedArticle);
        }
        /// <summary>
        /// Tapping a topic offers one action in an action sheet: removing that topic.
        /// </summary>
        private void OnTopicSelection(string topic)
        {
            Log.Debug(Tag, "OnTopicSelection");
            var deleteTopicAction = new MoreMenuEntry(AppResources.RemoveTopic, () =>
            {
                DeleteTopic(topic).Forget();
            });
            FormsUtils.DisplayActionSheet(AppResources.TopicMoreMenuTitle, AppResources.Cancel, null, deleteTopicAction, Application.Current.MainPage);
        }
        /// <summary>
        /// Asks for confirmation. On OK the topic's articles leave the feed at once, and the server
        /// delete is sent without waiting.
        /// </summary>
        private async Task DeleteTopic(string topic)
        {
            var page = Application.Current.MainPage;
            var message = string.Format(CultureInfo.InvariantCulture, AppResources.DeleteTopicDialogMessage, ChatPage.GetTopicForDisplay(topic));
            if (await page.DisplayAlert(AppResources.DeleteTopicDialogTitle, message, AppResources.OK, AppResources.Cancel))
            {
                OnTopicDeleted(topic);
                HermesClient.DeleteTopic(topic).Forget();
            }
        }
        /// <summary>
        /// A null topic clears the whole feed and its history; otherwise every article in that
        /// topic is removed along with its history row.
        /// </summary>
        public void OnTopicDeleted(string topic)
        {
            if (topic == null)
            {
                ClearArticles().Forget();
            }
            else
            {
                RemoveArticles(Articles.Where(i => i.Article.Article.topic == topic).ToArray());
            }
        }
        public TelralorScrollView GetScrollView()
        {
            return ScrollView;
        }
    }
}
