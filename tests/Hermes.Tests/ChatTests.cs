/*
 * Drives the chat after the tutorial through the shared App fixture: typing free text, replying to
 * the bot's proposals, the news feed and its pulls, and the feed's socket client. Helpers open the
 * input panel or switch the home view between chat and feed, and wait on
 * Settings.IsHomeViewNewsfeed. Server state is set with TestEnvironment.Train and read back
 * through separate HermesClient instances via TestEnvironment.Next. Settings and the home view are
 * restored in finally blocks, because all tests share one app.
 */
using System.Collections.Generic;
using System.Linq;
using Hermes.Forms;
using ValtaNor.Xamarin.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;

namespace Hermes.Tests
{
    /// <summary>Free-text chat and the news feed, once the tutorial is over.</summary>
    [Collection("App")]
    public class ChatTests
    {
        readonly AppFixture app;

        public ChatTests(AppFixture app) => this.app = app;

        /// <summary>
        /// Returns the free-input entry. If the input panel is hidden, it first waits for the chat
        /// button to be enabled, clicks it, and waits for the panel to show.
        /// </summary>
        Entry OpenChatInput()
        {
            var chat = app.ChatAfterTutorial();
            var panel = app.OnMain(() => app.ChatPage.GetControlPanel());
            // The entry is taken before the panel is shown; it is the same entry either way.
            var entry = app.Find<ChatInputPanel>(panel).GetFreeInputEntry();
            if (!app.OnMain(() => app.Find<ChatInputPanel>(panel).IsVisible))
            {
                var chatButton = app.OnMain(() => panel.GetChatButton());
                app.WaitUntil(() => chatButton.IsEnabled);
                app.Click(chatButton);
                app.WaitUntil(() => app.Find<ChatInputPanel>(panel).IsVisible);
            }
            return entry;
        }

        /// <summary>
        /// A bot text matches when it equals one whole line of a resource that may have several.
        /// For resource "A\nB", "B" matches but "A\nB" does not.
        /// </summary>
        static bool IsParagraphOf(string text, string resource) => resource.Split('\n').Contains(text);

        /// <summary>
        /// Switches to the feed and waits until the setting shows the feed is the home view.
        /// </summary>
        void ShowFeed()
        {
            var feedButton = app.OnMain(() => app.ChatPage.GetControlPanel().GetShowNewsfeedButton());
            app.WaitUntil(() => feedButton.IsEnabled && feedButton.IsVisible);
            app.Click(feedButton);
            app.WaitUntil(() => Settings.IsHomeViewNewsfeed);
        }

        /// <summary>
        /// Does the opposite of ShowFeed: waits until the setting no longer shows the feed.
        /// </summary>
        void ShowChat()
        {
            var chatButton = app.OnMain(() => app.ChatPage.GetControlPanel().GetShowBotButton());
            app.WaitUntil(() => chatButton.IsEnabled && chatButton.IsVisible);
            app.Click(chatButton);
            app.WaitUntil(() => !Settings.IsHomeViewNewsfeed);
        }

        [Fact]
        public void ATopicIsRemovedFromItsFeedCard()
        {
            app.ChatAfterTutorial();
            TestEnvironment.Train("fitness");
            // A separate client reads the server's topics, so the check does not depend on the
            // app.
            var trainer = new HermesClient(HConstants.HermesServerAddress);
            ShowFeed();
            try
            {
                var pull = app.Find<Refractored.XamForms.PullToRefresh.PullToRefreshLayout>(app.ChatPage);
                // Each try starts a refresh by hand, pauses 1 s, and then looks for a fitness
                // card. This repeats until one appears.
                AppFixture.Eventually(() =>
                {
                    app.OnMain(() => { pull.IsRefreshing = true; pull.RefreshCommand.Execute(null); });
                    System.Threading.Thread.Sleep(1000);
                    return app.Find<NewsfeedArticleView>(app.ChatPage, v => v.Item?.Article?.topic == "fitness") != null;
                });
                // A card shows its topic once its picture has loaded.
                RoundedContentView TopicTag() => AppFixture.Descendants(app.ChatPage).OfType<NewsfeedArticleView>().Where(v => v.Item?.Article?.topic == "fitness")
                    .SelectMany(AppFixture.Descendants).OfType<RoundedContentView>().FirstOrDefault(v => v.GestureRecognizers.Count > 0 && v.IsVisible);
                app.WaitUntil(() => TopicTag() != null);
                // TopicTag runs on the main thread, because it walks the view tree.
                app.TapView(app.OnMain(TopicTag));
                AppFixture.Eventually(() => Dialogs.Pending.Any(d => d.Title == AppResources.TopicMoreMenuTitle));
                // Removing the topic takes two dialogs: first the topic menu, then a confirmation
                // answered with OK.
                Dialogs.Answer(AppResources.RemoveTopic);
                AppFixture.Eventually(() => Dialogs.Pending.Any(d => d.Title == AppResources.DeleteTopicDialogTitle));
                Dialogs.Answer(AppResources.OK);
                app.WaitUntil(() => app.Find<NewsfeedArticleView>(app.ChatPage, v => v.Item?.Article?.topic == "fitness") == null);
                // The card leaving the feed is not enough; the server's topic list must also drop
                // fitness.
                AppFixture.Eventually(() => !TestEnvironment.Next<string[]>(h => trainer.GetTopicsSuccess += t => h(t), trainer.GetTopics).Result.Contains("fitness"));
            }
            finally
            {
                // Always returns to the chat, so later tests do not start in the feed.
                ShowChat();
            }
        }

        [Fact]
        public void AFreeTextSearchShowsAnArticleAndOffersItsTopic()
        {
            var chat = app.ChatAfterTutorial();
            // The number of previews before typing is taken so a new preview can be told apart
            // from older ones.
            var before = app.OnMain(() => AppFixture.Descendants(chat).OfType<ArticlePreviewBubble>().Count());
            app.Type(OpenChatInput(), "gadgets");
            app.WaitUntil(() => app.ChatTexts().Any(t => IsParagraphOf(t, AppResources.ChatAddInterestProposal)));
            var texts = app.ChatTexts();
            // The typed text appears in the chat as its own text.
            Assert.Contains("gadgets", texts);
            Assert.Contains(texts, t => IsParagraphOf(t, AppResources.SearchResult));
            // The newest preview in the chat must be of the searched topic.
            Assert.Equal("gadgets", app.OnMain(() => AppFixture.Descendants(chat).OfType<ArticlePreviewBubble>().Last().Item.Article.topic));
            Assert.True(app.OnMain(() => AppFixture.Descendants(chat).OfType<ArticlePreviewBubble>().Count()) > before);
            app.Tap(chat, AppResources.ChatReplyNotNow);
            // After "not now", the last chat text must be a paragraph of the acknowledgement.
            app.WaitUntil(() => app.ChatTexts().Last() is string last && IsParagraphOf(last, AppResources.NegativeReplyAcknowledgement));
        }

        [Fact]
        public void AThirdLikeAfterThreeDaysAsksForARatingInTheStore()
        {
            var chat = app.ChatAfterTutorial();
            app.Type(OpenChatInput(), "music");
            app.WaitUntil(() => app.ChatTexts().Any(t => IsParagraphOf(t, AppResources.ChatAddInterestProposal)) && app.Find<ArticlePreviewBubble>(chat, b => b.Item?.Article?.topic == "music") != null);
            app.Tap(chat, AppResources.ChatReplyNotNow);
            app.OnMain(() =>
            {
                // Sets up the rating prompt: the first launch was 4 days ago, no store request was
                // ever made (MinValue), and 2 likes are already counted, so the like below is the
                // third.
                Settings.FirstAppLaunchTime = System.DateTime.Now.AddDays(-4);
                Settings.LastStoreFeedbackRequestTime = System.DateTime.MinValue;
                Settings.ArticleLikeCount = 2;
            });

            var bubble = app.Find<ArticlePreviewBubble>(chat, b => b.Item?.Article?.topic == "music");
            // Clicking the outline heart likes the article.
            app.Click(app.Find<TelralorIconButton>(bubble, b => b.IconKey == "miu_heart_outline"));
            // A side button whose IsToggled is bound with no source follows the context it sits in.
            app.WaitUntil(() => bubble.Item.IsLiked);
            // The StackLayout is not kept anywhere. It exists only to hand bubble.Item to the
            // button as its binding context.
            var side = app.OnMain(() =>
            {
                var button = new ArticleSideButton { OutlineIconKey = "miu_heart_outline", FilledIconKey = "miu_heart" };
                button.SetBinding(ArticleSideButton.IsToggledProperty, nameof(ArticleItem.IsLiked));
                new StackLayout { BindingContext = bubble.Item, Children = { button } };
                return button;
            });
            // Since the item is liked, the toggled button shows the filled heart.
            Assert.Equal("miu_heart", app.Find<TelralorIconButton>(side).IconKey);
            app.WaitUntil(() => app.ChatTexts().Any(t => IsParagraphOf(t, AppResources.ChatSendFeedbackProposal)));
            app.Tap(chat, AppResources.ChatReplyAgree);
            // The opened URIs are read under a lock on the list, and one must be a store details
            // page.
            AppFixture.Eventually(() => { lock (Android.App.AndroidSystem.OpenedUris) return Android.App.AndroidSystem.OpenedUris.Any(u => u.Contains("play.google.com/store/apps/details?id=")); });
        }

        [Fact]
        public void BackInTheAppTheBotAsksThePendingQueryAtMostOnceADay()
        {
            app.ChatAfterTutorial();
            TestEnvironment.Train("IT");
            app.OnMain(() =>
            {
                // With no pending query and the last check 2 days ago, the next return to the app
                // is due for a check.
                Settings.NotificationPendingQuery = null;
                Settings.LastPendingQueryCheckTime = System.DateTime.UtcNow.AddDays(-2);
            });
            // Counts the texts that begin with the intro format up to its first '{'. For example,
            // "Train {0}" gives the prefix "Train ".
            int Intros() => app.ChatTexts().Count(t => t.StartsWith(AppResources.PendingQueryTrainIntro.Split('{')[0]));
            var before = app.OnMain(Intros);

            app.OS.Leave();
            // Leaving and returning triggers the check, so exactly one new intro must appear.
            app.OS.Return();
            app.WaitUntil(() => Intros() == before + 1);
            // The time of the check is read back as it was stored, in UTC.
            Assert.Equal(System.DateTimeKind.Utc, Settings.LastPendingQueryCheckTime.Kind);

            // A second training and return on the same day must add no intro. The test waits 1.5 s
            // and finds the count unchanged.
            TestEnvironment.Train("IT");
            app.OS.Leave();
            app.OS.Return();
            System.Threading.Thread.Sleep(1500);
            Assert.Equal(before + 1, app.OnMain(Intros));
        }

        [Fact]
        public void KoreanTextWhileInEnglishAsksToSwitchFirst()
        {
            var chat = app.ChatAfterTutorial();
            app.Type(OpenChatInput(), "영화");
            app.WaitUntil(() => app.ChatTexts().Any(t => IsParagraphOf(t, AppResources.KoreanLanguageSwitchProposal)));
            app.Tap(chat, AppResources.KoreanLanguageSwitchProposalReplyNo);
            // Answering no leaves the language as English.
            Assert.Equal("en", Settings.Language);
        }

        [Fact]
        public void TheFeedsSocketConnectsOnTheNextRequestAfterAnAuthenticationThatFailed()
        {
            app.WaitUntil(() => !string.IsNullOrEmpty(Settings.AuthToken));
            // A socket client of the test's own, so its connection and page count are separate
            // from the app's.
            var socket = new HermesWSClient(HConstants.HermesWSServerAddress);
            var pages = 0;
            // Pages are counted with Interlocked, since the event is raised off the test thread.
            socket.GetArticlesSuccess += articles => System.Threading.Interlocked.Increment(ref pages);
            // This address answers 404 to the authentication, which raises no Authenticated.
            socket.SetHermesClient(new HermesClient(HConstants.HermesServerAddress + "/missing"));
            try
            {
                socket.GetArticles(1);
                // Even with the failed authentication, the first request still delivers exactly
                // one page.
                AppFixture.Eventually(() => pages == 1);
                socket.Disconnect();
                // After Disconnect the request is made while the failing client is still set. The
                // working client is set only afterwards.
                socket.GetArticles(1);
                socket.SetHermesClient(new HermesClient(HConstants.HermesServerAddress));
                // Requests are repeated every 500 ms until a second page arrives, which shows that
                // a later request connects again.
                AppFixture.Eventually(() => { socket.GetArticles(1); System.Threading.Thread.Sleep(500); return pages > 1; });
            }
            finally
            {
                // Disconnects even on failure, so no socket is left open.
                socket.Disconnect();
            }
        }

        [Fact]
        public void TheFeedShowsArticlesOfTheUsersTopicsAndSwitchesBack()
        {
            var chat = app.ChatAfterTutorial();
            var panel = app.OnMain(() => app.ChatPage.GetControlPanel());
            // Topics with articles enough for more than two pages: a page shorter than 10 ends the
            // feed, and the pulls with it, and the feed may fetch a second page as it shows the first.
            foreach (var topic in new[] { "travel", "science", "health", "gaming", "automotive" })
                TestEnvironment.Train(topic);
            try
            {
                // A notification flag whose article is not at the end of the chat leaves the feed as usual.
                app.OnMain(() => chat.AddBotSpeech("Here is your feed.")).Wait();
                // Setting the flag on the main thread after the bot speech means the flag's
                // article is not at the end of the chat.
                app.OnMain(() => Settings.HasUnviewedNotificationArticle = true);
                var feedButton = app.OnMain(() => panel.GetShowNewsfeedButton());
                app.WaitUntil(() => feedButton.IsEnabled && feedButton.IsVisible);
                app.Click(feedButton);
                var client = new HermesClient(HConstants.HermesServerAddress);
                // The user's topics come from the server through a separate client and are
                // compared against every card shown.
                var topics = TestEnvironment.Next<string[]>(h => client.GetTopicsSuccess += t => h(t), client.GetTopics).Result;
                // A longer wait, passed as 30, is allowed for the first feed page.
                app.WaitUntil(() => Settings.IsHomeViewNewsfeed && app.Find<NewsfeedArticleView>(app.ChatPage, v => v.Item?.Article != null) != null, 30);
                Assert.All(app.OnMain(() => AppFixture.Descendants(app.ChatPage).OfType<NewsfeedArticleView>().Where(v => v.Item?.Article != null).Select(v => v.Item.Article.topic).ToList()),
                    topic => Assert.Contains(topic, topics));
                // Showing the feed clears the notification flag.
                Assert.False(Settings.HasUnviewedNotificationArticle);

                // Pulling the feed down asks for the next page, which replaces the list. A pull while
                // a page is on its way is ignored, so the user pulls again.
                var pull = app.Find<Refractored.XamForms.PullToRefresh.PullToRefreshLayout>(app.ChatPage);
                // The URLs of the cards that have an article, read on the main thread.
                List<string> Shown() => app.OnMain(() => AppFixture.Descendants(app.ChatPage).OfType<NewsfeedArticleView>().Where(v => v.Item?.Article != null).Select(v => v.Item.Article.url).ToList());
                // Starts a refresh by hand, pauses 1 s so it can begin, waits until refreshing
                // ends, and returns the URLs then shown.
                List<string> Pull()
                {
                    app.OnMain(() => { pull.IsRefreshing = true; pull.RefreshCommand.Execute(null); });
                    System.Threading.Thread.Sleep(1000);
                    app.WaitUntil(() => !pull.IsRefreshing);
                    return Shown();
                }
                var first = Shown();
                // The pull succeeds once it shows a non-empty list with no URL from the first
                // page.
                AppFixture.Eventually(() => Pull() is var shown && shown.Any() && !shown.Intersect(first).Any());

                // A page shorter than 10 ends the paging, not the pulls.
                AppFixture.Eventually(() => Pull().Count < 10);

                // A new auth token drops the feed's socket, which connects again for the next page
                // only; that new connection starts the feed over.
                AppFixture.Eventually(() => { var quiet = Settings.AuthToken; System.Threading.Thread.Sleep(1000); return quiet == Settings.AuthToken; });
                // Authenticates again with the same provider and external token, which gives the
                // app a new token.
                app.ChatPage.HermesClient.Authenticate(new HermesAuthenticateRequest { provider = Settings.ExternalTokenProvider, externalToken = Settings.ExternalToken }).Wait();
                var token = Settings.AuthToken;
                System.Threading.Thread.Sleep(2000);
                // No further token change may follow in the next 2 s.
                Assert.Equal(token, Settings.AuthToken);
                // An overlap with the first page shows the feed has started over on the new
                // connection.
                AppFixture.Eventually(() => Pull().Intersect(first).Any());
            }
            finally
            {
                // Returns to the chat even on failure, the same as ShowChat does.
                var chatButton = app.OnMain(() => panel.GetShowBotButton());
                app.WaitUntil(() => chatButton.IsEnabled && chatButton.IsVisible);
                app.Click(chatButton);
                app.WaitUntil(() => !Settings.IsHomeViewNewsfeed);
            }
        }
    }
}
