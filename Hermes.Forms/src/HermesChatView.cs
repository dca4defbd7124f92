/*
 * Shows a chat whose messages are saved to a local history database and replayed from it. New bot
 * speech, articles, user speech and session separators are written as history rows unless they are
 * being replayed. RestoreHistory reads a batch of older rows and replays them at the top of the
 * chat, keeping the scroll position; scrolling to the top loads the next older batch.
 * CheckNewHistory adds article rows saved after the last shown one. Article bubbles are tracked so
 * that changes to IsAuthenticated reach each of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ValtaNor.Core;
using ValtaNor.Xamarin.Forms;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Hermes.Forms
{
    public class HermesChatView : ChatView
    {

        /// <summary>
        /// Bindable so the authentication state can be bound; each change is pushed to every
        /// tracked article bubble through OnIsAuthenticatedChanged.
        /// </summary>
        public static readonly BindableProperty IsAuthenticatedProperty =
            BindableProperty.Create(
                nameof(IsAuthenticated),
                typeof(bool),
                typeof(ArticleItem),
                default(bool),
                propertyChanged: OnIsAuthenticatedChanged,
                defaultBindingMode: BindingMode.OneWay
            );

        public bool IsAuthenticated
        {
            get => this.GetValue<bool>(IsAuthenticatedProperty);
            set => SetValue(IsAuthenticatedProperty, value);
        }

        public delegate void ArticleClickedHandler(ArticleItem item);

        public delegate void SimilarArticleRequestedHandler(ArticleItem item);

        public delegate void ArticleLoadedHandler(ArticleItem item);

        /// <summary>
        /// Raised for clicks in any bot speech panel, since BuildBotSpeechPanel forwards each
        /// panel's event here.
        /// </summary>
        public event ArticleClickedHandler ArticleClicked;
        public event SimilarArticleRequestedHandler SimilarArticleRequested;
        /// <summary>
        /// Raised after an article bubble has been added, whether live, replayed or from a
        /// notification.
        /// </summary>
        public event ArticleLoadedHandler ArticleLoaded;

        public HermesClient HermesClient { get; set; }

        private static readonly string Tag = Log.CreateLogTag(typeof(HermesChatView));

        /// <summary>
        /// Upper bound on how many rows CheckNewHistory shows in one pass; only the newest rows are
        /// kept.
        /// </summary>
        public static int MaxRestoredNotificationArticleCount = 7;

        /**
         * ActivityIndicator to show the loading or "replaying" state
         */
        private ActivityIndicator ReplayIndicator;

        /// <summary>
        /// Set for the whole of RestoreHistory so that scroll events during a restore do not start
        /// a second one.
        /// </summary>
        private bool IsRestoring;

        /// <summary>
        /// True until the first RestoreHistory call ends; CheckNewHistory does nothing while it is
        /// true.
        /// </summary>
        private bool FirstRestore;

        /**
         * Db Id of oldest and newest restored item
         */
        private long OldestRestoredId;
        /// <summary>
        /// Id of the newest row from the last restored batch; CheckNewHistory starts after it or
        /// after LastDisplayedArticleItemId, whichever is larger.
        /// </summary>
        private long LastRestoredId;

        /**
         * Db id of last displayed hermes article (article shared by "looping" session service notification)
         * Used to check if new articles have been shown (while app was not responding)
         */
        private long LastDisplayedArticleItemId;

        /// <summary>
        /// Every article bubble added to the chat, kept so that authentication changes can be
        /// applied to them later.
        /// </summary>
        private List<ArticlePreviewBubble> MonitoredBubbles;

        /// <summary>
        /// When false, reaching the top of the scroll does not load older history.
        /// </summary>
        public bool MonitorTopScroll { get; set; }

        public bool WaitingForBotSpeechCompletion { get; set; }
        public bool WaitingForUserOptionSelection { get; set; }

        /// <summary>
        /// Adds the replay indicator as a header above all messages and a small spacer as footer,
        /// then hooks the option and scroll events.
        /// </summary>
        public HermesChatView() : base()
        {

            FirstRestore = true;

            MonitoredBubbles = new List<ArticlePreviewBubble>();

            ReplayIndicator = new ActivityIndicator { Color = FormsUtils.GetResource<Color>(HermesResourceKeys.ActivityIndicatorColor),
                                             Margin = new Thickness(10),
                                             IsVisible = false, IsRunning = false };
            AddHeader(ReplayIndicator);
            AddFooter(new BoxView() { HeightRequest = 5 });

            OptionsDisplayed += OnUserOptionsDisplayed;
            OptionSelected += OnUserOptionSelected;

            Scrolled += OnScroll;

            MonitorTopScroll = true;

        }

        public void OnLanguageChange()
        {
            CancelSpeech = AppResources.Cancel;
        }

        /// <summary>
        /// Showing user options ends waiting for bot speech and starts waiting for a choice.
        /// </summary>
        private void OnUserOptionsDisplayed()
        {
            WaitingForUserOptionSelection = true;
            WaitingForBotSpeechCompletion = false;
        }

        private void OnUserOptionSelected()
        {
            WaitingForUserOptionSelection = false;
        }

        /// <summary>
        /// Loads older history when scrolled to the top, no restore is running and rows older than
        /// the oldest shown one remain. The task is not awaited, so the scroll handler returns at
        /// once.
        /// </summary>
        private void OnScroll(object sender, ScrolledEventArgs e)
        {
            if (MonitorTopScroll && e.ScrollY <= 0 && !IsRestoring && OldestRestoredId > 1)
            {
                RestoreHistory(OldestRestoredId - 1).Forget();
            }
        }

        private void OnAuthenticationStatusChange(bool isAuthenticated)
        {
            foreach (var bubble in MonitoredBubbles)
            {
                bubble.IsAuthenticated = isAuthenticated;
            }
        }

        private static void OnIsAuthenticatedChanged(BindableObject bindable, object oldValue, object newValue)
        {
            (bindable as HermesChatView).OnAuthenticationStatusChange((bool)newValue);
        }

        /// <summary>
        /// Replays up to HConstants.HistoryRestoreItemCount rows ending at maxId and returns them,
        /// with the oldest row first.
        /// </summary>
        public async Task<List<ChatHistoryRow>> RestoreHistory(long maxId)
        {

            Log.Debug(Tag, $"RestoreHistory with maxId={maxId}");
            if (maxId <= 0)
            {
                // With no history, the first row that the chat shows is row 1.
                OldestRestoredId = 1;
                FirstRestore = false;
                return new List<ChatHistoryRow>();
            }

            IsRestoring = true;
            // The loading indicator is only shown during the restore on iOS.
            if (Device.RuntimePlatform == Device.iOS)
            {
                ReplayIndicator.IsVisible = true;
                ReplayIndicator.IsRunning = true;
            }

            // Captured before the replay so that the new children can be counted and the scroll
            // offset corrected afterwards.
            var previousViewCount = ChatPanel.Children.Count;
            var previousHeight = base.Content.Height;
            var previousScrollY = ScrollY;

            // With a batch size of 20, maxId 100 gives limit 80 and count 20; maxId 12 gives limit
            // 0 and count 12, so count never exceeds maxId.
            long limit = Math.Max(0, maxId - HConstants.HistoryRestoreItemCount);
            long count = maxId - limit;
            List<ChatHistoryRow> history = await HistoryDatabase.Instance.GetChatHistoryRows(limit, count);
            if (history.Any())
            {
                ResetCurrentBotSpeechPanel();
                // The code treats the first returned row as the oldest; the list is then reversed
                // so the newest is replayed first, because replayed items are placed above the
                // earlier ones.
                OldestRestoredId = history.First().Id;
                LastRestoredId = history.Last().Id;
                history.Reverse();
                foreach (ChatHistoryRow row in history)
                {
                    await row.ToItem(HermesClient).Replay(this);
                    await Task.Delay(10);
                }
                // The last replayed panel is the oldest, at the top; the next bot speech starts a
                // panel at the bottom.
                ResetCurrentBotSpeechPanel();
                // Only on the first restore, the id of the first article row after the reversal,
                // which is the newest one, becomes the last displayed article, so CheckNewHistory
                // starts after it.
                if (FirstRestore)
                {
                    var firstArticle = history.FirstOrDefault(i => i.Type == ChatItemType.BotArticle);
                    if (firstArticle != null)
                    {
                        LastDisplayedArticleItemId = firstArticle.Id;
                    }
                }
            }
            else
            {
                // An empty result starts a new session by saving a separator row; the task is not
                // awaited.
                SaveEvent(new ChatHistoryItem { Type = ChatItemType.SessionSeparator, Date = DateTime.Now }).Forget();
            }

            FirstRestore = false;

            // The newly added children are at indexes 0 to (new count minus old count minus 1), so
            // only they fade in.
            for (var i = ChatPanel.Children.Count - previousViewCount - 1; i >= 0; i--)
            {
                ChatPanel.Children[i].FadeIn();
            }

            // The indicator stays visible while older rows remain, that is while OldestRestoredId
            // is not 1.
            ReplayIndicator.IsVisible = !(OldestRestoredId == 1);
            ReplayIndicator.IsRunning = false;

            var contentHeightRequest = base.Content.Measure(Width, double.MaxValue).Request;
            // Adds the height gained above the view to the old offset: at offset 0 with content
            // growing from 1000 to 1600, the view scrolls to 600 so the same messages stay in
            // view.
            var targetScrollY = previousScrollY + contentHeightRequest.Height - previousHeight;
            if (targetScrollY > 0)
            {
                await ScrollToAsync(0, targetScrollY, false);
            }

            ReplayIndicator.IsRunning = true;

            IsRestoring = false;

            return history;

        }

        /// <summary>
        /// For article rows stored after the newest restored or displayed one, for example while
        /// the app was in the background: with 10 such rows only the last 7 are added. The last
        /// displayed id then becomes the newest stored article id.
        /// </summary>
        public async Task CheckNewHistory()
        {
            if (!FirstRestore)
            {
                var lastStoredArticleId = await HistoryDatabase.Instance.GetChatHistoryLastArticleId();
                Log.Debug(Tag, $"CheckNewHistory LastRestoredId={LastRestoredId}, LastDisplayedArticleItemId={LastDisplayedArticleItemId}, lastStoredArticleId={lastStoredArticleId}");
                var rows = await HistoryDatabase.Instance.GetChatHistoryAfter(Math.Max(LastRestoredId, LastDisplayedArticleItemId));
                foreach(var row in rows.TakeLast(MaxRestoredNotificationArticleCount))
                {
                    var item = row.ToItem(HermesClient).Article;
                    await AddNotificationArticle(item);
                }
                LastDisplayedArticleItemId = lastStoredArticleId;
            }
        }

        /// <summary>
        /// Inserts one history row; callers that need the row id await this, while others discard
        /// the task.
        /// </summary>
        private async Task SaveEvent(ChatHistoryItem item)
        {
            await HistoryDatabase.Instance.Insert(ChatHistoryRow.FromItem(item));
        }

        /**
         * Create a bot speech panel with article click callback
         */
        protected override SimpleBotSpeechPanel BuildBotSpeechPanel()
        {
            // Each panel's article events are forwarded to this view's events, so subscribers do
            // not have to track panels.
            var panel = new HermesBotSpeechPanel(AvailableWidth);
            panel.ArticleClicked += delegate (ArticleItem item)
            {
                ArticleClicked?.Invoke(item);
            };
            panel.SimilarArticleRequested += delegate (ArticleItem item)
            {
                SimilarArticleRequested?.Invoke(item);
            };

            return panel;
        }


        /**
         * Simple view creation from a text resource
         * If text is not replayed, create a ChatHistoryItem and save it
         */
        public async Task AddBotSpeech(string text, bool replay = false)
        {
            WaitingForBotSpeechCompletion = true;
            // The selected paragraph, not the resource key, is stored, so a replay shows the same
            // text.
            var selectedText = GetRandomParagraphFromResource(text);
            if (!replay)
            {
                SaveEvent(new ChatHistoryItem { Type = ChatItemType.BotSpeech, Text = selectedText }).Forget();
            }
            await base.AddBotSpeech(selectedText, replay);
            WaitingForBotSpeechCompletion = false;
        }

        /**
         * Create a text speech box from a text and an illustration spec
         * - if it already exists, update it
         * - add a delay to give a replaying effect
         * If text is not replayed, create a ChatHistoryItem and store it in db
         */
        public async Task<View> AddBotSpeech(string text, SpeechIllustrationSpec illustrationSpec, bool replay = false)
        {
            Log.Debug(Tag, $"AddBotSpeech with text={text}, illustrationSpec={illustrationSpec}, replay={replay}");

            WaitingForBotSpeechCompletion = true;

            // Store element in db if not replay *before* the delay, so that it can be sorted in time
            if (!replay)
            {
                SaveEvent(new ChatHistoryItem { Type = ChatItemType.BotSpeech, Text = text }).Forget();
            }            

            var botSpeechPanel = InitCurrentBotSpeechPanel(replay);
            if (!replay)
            {
                await Task.Delay(200);
            }

            View bubble = null;
            if (botSpeechPanel is HermesBotSpeechPanel hermesPanel)
            {
                bubble = await hermesPanel.AddSpeech(text, illustrationSpec, replay);
            }
            else
            {
                Log.Error(Tag, $"Failed to add article bubble to panel={botSpeechPanel}");
            }

            WaitingForBotSpeechCompletion = false;

            return bubble;
        }

        /**
         * Add an article bubble to the currrent panel
         * If replay = false
         *  - wait a bit so that "user" can read previous text
         */
        public async Task<View> AddBotSpeech(ArticleItem item, bool replay = false)
        {
            Log.Debug(Tag, $"AddBotSpeech with item={item}, replay={replay}");

            WaitingForBotSpeechCompletion = true;

            if (!replay)
            {
                await SaveEvent(new ChatHistoryItem { Type = ChatItemType.BotArticle, Article = item });
                // Read only after the awaited insert has finished, so the id refers to this
                // article's row and is stored on the item.
                LastDisplayedArticleItemId = await HistoryDatabase.Instance.GetLastInsertId();
                item.ChatHistoryId = LastDisplayedArticleItemId;
            }

            // The returned panel is not used; AddArticleSpeech reads CurrentBotSpeechPanel
            // instead.
            InitCurrentBotSpeechPanel(replay);

            if (!replay)
            {
                await Task.Delay(200);
            }

            var bubble = await AddArticleSpeech(item, replay);

            WaitingForBotSpeechCompletion = false;

            return bubble;

        }

        private async Task<View> AddArticleSpeech(ArticleItem item, bool replay)
        {
            if (CurrentBotSpeechPanel is HermesBotSpeechPanel hermesPanel)
            {
                var articleBubble = (await hermesPanel.AddSpeech(item, replay));
                // The bubble is tracked and given the current state so that it follows later
                // changes to IsAuthenticated.
                MonitoredBubbles.Add(articleBubble);
                articleBubble.IsAuthenticated = IsAuthenticated;

                ArticleLoaded?.Invoke(item);

                return articleBubble;
            }
            else
            {
                Log.Error(Tag, $"Failed to add article bubble to panel={CurrentBotSpeechPanel}");
                return null;
            }
        }

        /// <summary>
        /// Shows an article whose row is already stored: AddArticleSpeech is called directly, so no
        /// row is saved and there is no delay, although replay is false.
        /// </summary>
        private async Task AddNotificationArticle(ArticleItem item)
        {
            WaitingForBotSpeechCompletion = true;
            InitCurrentBotSpeechPanel(false);
            await AddArticleSpeech(item, false);
            WaitingForBotSpeechCompletion = false;
        }
        
        /// <summary>
        /// Saves the text as a user speech row before it is shown, unless it is being replayed.
        /// </summary>
        public override void AddUserSpeech(string text, bool replay = false)
        {
            if (!replay)
            {
                SaveEvent(new ChatHistoryItem { Type = ChatItemType.UserSpeech, Text = text }).Forget();
            }
            base.AddUserSpeech(text, replay);
        }

        /// <summary>
        /// Saves the separator with the session start date unless replaying, then adds the
        /// separator view.
        /// </summary>
        public void AddSessionSeparator(DateTime sessionStart, bool replay = false)
        {
            Log.Debug(Tag, $"AddSessionSeparator with sessionStart={sessionStart}, replay={replay}");
            if (!replay)
            {
                SaveEvent(new ChatHistoryItem { Type = ChatItemType.SessionSeparator, Date = sessionStart }).Forget();
            }
            AddView(new ChatSessionSeparator() { SessionStart = sessionStart }, replay);
        }

        public override void AddToChat(View v, bool replay)
        {
            // When more than 50 children are shown, the oldest 20 are removed; OldestRestoredId
            // moves forward by the number of history rows they held, so scrolling to the top
            // reloads them.
            if (!replay && GetChildCount() > HConstants.ChatTrimmingTriggerChildCount)
            {
                var removedElementsCount = RemoveOldChildren(HConstants.ChatTrimmingMaxChildCount);
                OldestRestoredId += removedElementsCount;
                // Older rows now exist above the trimmed chat, so the indicator is shown again.
                ReplayIndicator.IsVisible = true;
            }
            base.AddToChat(v, replay);
        }

    }

}
