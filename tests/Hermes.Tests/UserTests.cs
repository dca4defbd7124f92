/*
 * Drives whole user jobs on the running app of AppFixture: the tutorial's article, the debug page,
 * the article and bookmark menus, sharing and the daily notification. Requests leave the app
 * asynchronously, so outcomes are awaited with Eventually or WaitUntil. They are read either from
 * the server through a fresh HermesClient or from the recorded state of AndroidSystem, whose
 * collections are locked while read because the app also writes them. Many tests begin with
 * TutorialArticle so the chat holds an article, and tests that change settings or open pages
 * restore them and close in finally.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Hermes.Forms;
using ValtaNor.Xamarin.Droid;
using ValtaNor.Xamarin.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;

namespace Hermes.Tests
{
    /// <summary>Jobs of the app, driven as a user would, on the app that AppFixture started.</summary>
    [Collection("App")]
    public class UserTests
    {
        readonly AppFixture app;

        public UserTests(AppFixture app) => this.app = app;

        [Fact]
        public void ASuggestedTopicIsTrainedAndBringsItsArticle()
        {
            app.TutorialArticle();
            // The first preview bubble that carries an article holds the tutorial's finance
            // article.
            Assert.Equal("finance", app.OnMain(() => AppFixture.Descendants(app.ChatPage.GetChatView()).OfType<ArticlePreviewBubble>().First(b => b.Item?.Article != null).Item.Article.topic));
            var texts = app.ChatTexts();
            Assert.Contains("finance", texts);
            Assert.Contains(AppResources.TutorialBotArticleFound, texts);
        }

        [Fact]
        public void TheDebugPageEditsASettingRefusesANonNumberAndReschedulesTheAlarm()
        {
            app.TutorialArticle();
            var navigation = app.Navigation;
            var page = app.OnMain(() => new DebugPage(app.ChatPage.AccountConnector));
            app.OnMain(() => navigation.PushAsync(page));
            try
            {
                app.OnMain(() => Settings.SendDailyNotifications = true);
                // The settings row is found by its label text, and its entry is typed into rather
                // than the setting being set directly.
                var hourLine = app.OnMain(() => AppFixture.Descendants(page).OfType<StackLayout>()
                    .First(l => l.Children.OfType<Label>().Any(t => t.Text == "notification_schedule_hour")));
                var hour = Settings.NotificationScheduleHour;
                // A non-number is refused and leaves the hour as it was.
                app.Type(app.Find<Entry>(hourLine), "abc");
                Assert.Equal(hour, Settings.NotificationScheduleHour);
                app.Type(app.Find<Entry>(hourLine), "9");
                Assert.Equal(9, Settings.NotificationScheduleHour);
                // The new hour must move the alarm too, so the single send_notification alarm now
                // fires at 9.
                lock (AndroidSystem.Alarms)
                    Assert.Equal(9, AndroidSystem.Alarms.Single(a => a.Operation.Intent.Action == "send_notification").TriggerAt.Hour);
            }
            finally
            {
                // The hour is set back to 6, the value that later tests then find.
                app.OnMain(() => Settings.NotificationScheduleHour = 6);
                app.Close();
            }
        }

        [Fact]
        public void SuggestionIconsAreTheAppsTintedDrawables()
        {
            app.TutorialArticle();
            var image = app.Find<TelralorVectorImage>(app.Find<TopicSuggestionButton>(app.ChatPage, b => b.Topic == "finance"));
            var native = app.OnMain(() => ((TelralorVectorImageRenderer)Platform.GetRenderer(image)).Control);
            // The native view shows the app's finance drawable and carries a colour filter, which
            // is how it is tinted.
            Assert.Equal(Hermes.Droid.Resource.Drawable.ic_topic_finance, native.ImageResource);
            Assert.NotNull(native.ColorFilter);
        }

        /// <summary>Long-presses the tutorial's article and picks the menu entry.</summary>
        string PickInArticleMenu(string entry)
        {
            var bubble = app.TutorialArticle();
            // The long press goes to the speech bubble inside the article bubble, which opens the
            // menu titled ArticleMoreMenuTitle.
            app.LongPress(app.Find<SimpleBotSpeechBubble>(bubble));
            app.WaitUntil(() => Dialogs.Pending.Any(d => d.Title == AppResources.ArticleMoreMenuTitle));
            Dialogs.Answer(entry);
            // The url is read on the main thread after the answer, for the server and system
            // checks that follow.
            return app.OnMain(() => bubble.Item.Article.url);
        }

        static Task<HermesArticle[]> ServerBookmarks()
        {
            var client = new HermesClient(HConstants.HermesServerAddress);
            return TestEnvironment.Next<HermesArticle[]>(h => client.GetBookmarksSuccess += a => h(a), client.GetBookmarks);
        }

        [Fact]
        public void TheArticleMenuBookmarksTheArticle()
        {
            var url = PickInArticleMenu(AppResources.AddBookmark);
            // The bookmark is sent in the background, so the server is polled until it lists the
            // url. Removing it through the same menu is then checked the same way.
            AppFixture.Eventually(() => ServerBookmarks().Result.Any(a => a.url == url));
            PickInArticleMenu(AppResources.RemoveBookmark);
            AppFixture.Eventually(() => !ServerBookmarks().Result.Any(a => a.url == url));
        }

        [Fact]
        public void TheArticleMenuOpensTheArticleInTheBrowser()
        {
            var url = PickInArticleMenu(AppResources.OpenInBrowser);
            AppFixture.Eventually(() => { lock (AndroidSystem.OpenedUris) return AndroidSystem.OpenedUris.Contains(url); });
        }

        [Fact]
        public void SharingReportsTheChosenApp()
        {
            var url = PickInArticleMenu(AppResources.Share);
            // Sharing goes through the system chooser, which must have been started before an app
            // can be chosen in it.
            AppFixture.Eventually(() => { lock (AndroidSystem.StartedActivities) return AndroidSystem.StartedActivities.Any(i => i.Action == Intent.ActionChooser); });
            // Choosing the Twitter composer in the last chooser is what the app reports. The
            // logged event must name the share, the app family and the article.
            app.OnMain(() => AndroidSystem.ChooseInLastChooser(new ComponentName("com.twitter.android", "com.twitter.composer.ComposerActivity")));
            lock (Xamarin.Facebook.AppEvents.AppEventsLogger.LoggedEvents)
                Assert.Contains(Xamarin.Facebook.AppEvents.AppEventsLogger.LoggedEvents, e => e.StartsWith("Share To") && e.Contains("twitter") && e.Contains(url));
        }

        /// <summary>
        /// An article of the chat, bookmarked elsewhere (as from a feed card), is listed on the
        /// bookmarks page, and its menu there removes the bookmark.
        /// </summary>
        [Fact]
        public void TheBookmarksPageListsTheBookmarksAndRemovesOne()
        {
            var bubble = app.TutorialArticle();
            var article = app.OnMain(() => bubble.Item.Article);
            var client = new HermesClient(HConstants.HermesServerAddress);
            // A second client adds the bookmark on the server, so the app learns of it from the
            // server rather than from its own menu.
            TestEnvironment.Next<HermesArticle>(h => client.AddBookmarkSuccess += a => h(a), () => client.AddBookmark(article)).Wait();
            var bookmarksButton = app.Find<TelralorIconButton>(app.ChatPage, b => b.IconKey == "miu_bookmark");
            // The bookmarks button is clicked only once it is enabled.
            app.WaitUntil(() => bookmarksButton.IsEnabled);
            app.Click(bookmarksButton);

            var navigation = app.Navigation;
            // Returns the article's bookmark cell while the bookmarks page is on top and null
            // otherwise, so the wait below also covers the page being pushed.
            BookmarkViewCell Cell() => navigation.CurrentPage is BookmarksPage page
                ? ((ITemplatedItemsView<Cell>)app.Find<ListView>(page)).TemplatedItems.OfType<BookmarkViewCell>().FirstOrDefault(c => ((HermesArticle)c.BindingContext).url == article.url)
                : null;
            app.WaitUntil(() => Cell() != null);
            app.LongPress(app.OnMain(() => Cell().View));
            app.WaitUntil(() => Dialogs.Pending.Any(d => d.Title == AppResources.BookmarkMoreMenuTitle));
            Dialogs.Answer(AppResources.RemoveBookmark);
            AppFixture.Eventually(() => !ServerBookmarks().Result.Any(a => a.url == article.url));
            app.Close();
        }

        /// <summary>Turns the daily notification on, lets its alarm go off, and returns the notification.</summary>
        Notification DailyNotification()
        {
            app.TutorialArticle();
            app.OnMain(() =>
            {
                // Notifications from earlier tests are cleared, so the key waited for below must
                // come from a new one.
                lock (AndroidSystem.Notifications)
                    AndroidSystem.Notifications.Clear();
                Settings.SendDailyNotifications = true;
            });
            Alarm alarm;
            lock (AndroidSystem.Alarms)
                alarm = AndroidSystem.Alarms.Single(a => a.Operation.Intent.Action == "send_notification");
            Assert.Equal(Settings.NotificationScheduleHour, alarm.TriggerAt.Hour);

            // Alarms due by the trigger time fire on the main thread, as they would when that time
            // came.
            app.OnMain(() => AndroidSystem.FireDueAlarms(alarm.TriggerAt));
            AppFixture.Eventually(() => { lock (AndroidSystem.Notifications) return AndroidSystem.Notifications.ContainsKey("article:100"); });
            lock (AndroidSystem.Notifications)
                return AndroidSystem.Notifications["article:100"];
        }

        [Fact]
        public void WithNoPendingQueryTheDailyAlarmAddsAnArticleToTheChatAndNotifiesIt()
        {
            app.TutorialArticle();
            // Asked for, the pending query is gone.
            var client = new HermesClient(HConstants.HermesServerAddress);
            TestEnvironment.Next<string>(h => client.GetPendingQuerySuccess += q => h(q), client.GetPendingQuery).Wait();
            // The app is left first, so the notification is sent while it is in the background.
            app.OS.Leave();
            var notification = DailyNotification();
            // The flag records that a notified article has not been seen yet.
            Assert.True(Settings.HasUnviewedNotificationArticle);
            app.OnMain(() => notification.ContentIntent.Send());
            // Opening the notification brings the app back with the notified article's title in
            // the chat.
            app.WaitUntil(() => app.ChatTexts().Contains(notification.Title));
        }

        [Fact]
        public void TheSwitchOffCancelsTheDailyAlarmAndABootSetsNone()
        {
            var page = app.OpenSettings();
            var toggle = app.Switch(page, AppResources.SendDailyNotifications);
            // True while any alarm with the send_notification action is recorded.
            bool Scheduled() { lock (AndroidSystem.Alarms) return AndroidSystem.Alarms.Any(a => a.Operation.Intent.Action == "send_notification"); }
            try
            {
                app.OnMain(() => toggle.Checked = true);
                Assert.True(Scheduled());
                app.OnMain(() => toggle.Checked = false);
                Assert.False(Scheduled());
                // A boot broadcast is delivered straight to the receiver, and with notifications
                // off it must schedule nothing.
                app.OnMain(() => new Hermes.Droid.HermesBroadcastReceiver().OnReceive(Android.App.Application.Context, new Intent(Intent.ActionBootCompleted)));
                Assert.False(Scheduled());
            }
            finally
            {
                app.Close();
            }
        }

        [Fact]
        public void OpeningTheAppFromTheNotificationAsksThePendingQuery()
        {
            app.TutorialArticle();
            // Training IT leaves it as the pending query, which the notification then carries
            // instead of an article.
            TestEnvironment.Train("IT");
            var notification = DailyNotification();
            var query = Settings.NotificationPendingQuery;
            Assert.Equal("IT", query);
            Assert.Equal(string.Format(AppResources.PendingQueryNotification, query), notification.Text);
            app.OS.Leave();
            app.OnMain(() => notification.ContentIntent.Send());
            // Opening the notification asks the query in the chat and then clears it from
            // Settings.
            app.WaitUntil(() => app.ChatTexts().Contains(string.Format(AppResources.PendingQueryTrainIntro, query)));
            Assert.True(string.IsNullOrEmpty(Settings.NotificationPendingQuery));
        }
    }
}
