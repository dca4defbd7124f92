using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.OS;
using Hermes.AndroidHost;
using Hermes.Droid;
using Hermes.Forms;
using Xamarin.Forms;
using ValtaNor.Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;

namespace Hermes.Tests
{
    [CollectionDefinition("App")]
    public class AppCollection : ICollectionFixture<AppFixture> { }

    /// <summary>Tests that start the app again or fill its chat history: they run after the others, on the same app.</summary>
    [CollectionDefinition("App history")]
    public class AppHistoryCollection : ICollectionFixture<AppFixture> { }

    /// <summary>
    /// The app, started as stubs/AndroidHost starts it, on a main thread of its own, once for both
    /// collections. It starts while the server is down; what it shows then is kept, and the server
    /// comes up afterwards.
    /// </summary>
    public class AppFixture
    {
        static AppFixture started;

        public AndroidOS OS { get; }
        public string AuthTokenWhileServerDown { get; }
        public int UncaughtWhileServerDown { get; }
        public bool CanChatWhileServerDown { get; }

        public AppFixture()
        {
            if (started != null)
            {
                (OS, AuthTokenWhileServerDown, UncaughtWhileServerDown, CanChatWhileServerDown) = (started.OS, started.AuthTokenWhileServerDown, started.UncaughtWhileServerDown, started.CanChatWhileServerDown);
                return;
            }
            started = this;
            Settings.ResetAccount();
            Settings.GuestExternalToken = null;
            TestEnvironment.StopServer();

            new Thread(Looper.MainLooper.Loop) { IsBackground = true, Name = "main" }.Start();
            OS = new AndroidOS(Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml"), typeof(MainActivity).Assembly);
            OS.Launch();
            WaitUntil(() => Application.Current?.MainPage != null);
            Thread.Sleep(2500);
            AuthTokenWhileServerDown = Settings.AuthToken;
            UncaughtWhileServerDown = Looper.MainLooper.UncaughtExceptions.Count;
            CanChatWhileServerDown = OnMain(() => (bool)ChatPage.GetValue(ChatPage.CanChatProperty));

            TestEnvironment.StartServer();
        }

        public App App => (App)Application.Current;
        public ChatPage ChatPage => App.ChatPage;

        /// <summary>Runs the function on the main thread and returns what it returns.</summary>
        public T OnMain<T>(Func<T> function)
        {
            if (Looper.MainLooper.IsCurrentThread)
                return function();
            var result = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Looper.MainLooper.Post(() =>
            {
                try
                {
                    result.SetResult(function());
                }
                catch (Exception e)
                {
                    result.SetException(e);
                }
            });
            return result.Task.WaitAsync(TimeSpan.FromSeconds(20)).GetAwaiter().GetResult();
        }

        public void OnMain(Action action) => OnMain(() => { action(); return true; });

        /// <summary>Waits until the condition, checked on the test's thread, holds.</summary>
        public static void Eventually(Func<bool> condition, int seconds = 20)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline)
                    throw new TimeoutException("it never happened");
                Thread.Sleep(100);
            }
        }

        /// <summary>Waits until the condition, checked on the main thread, holds.</summary>
        public void WaitUntil(Func<bool> condition, int seconds = 20)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!(Looper.MainLooper.Thread != null && OnMain(condition)))
            {
                if (DateTime.UtcNow > deadline)
                    throw new TimeoutException("the app never got there; the chat shows: " + string.Join(" | ", ChatTexts()));
                Thread.Sleep(50);
            }
        }

        /// <summary>Every element under the given one.</summary>
        public static IEnumerable<Element> Descendants(Element element)
        {
            foreach (var child in ((IElementController)element).LogicalChildren)
            {
                yield return child;
                foreach (var descendant in Descendants(child))
                    yield return descendant;
            }
        }

        /// <summary>The texts that the chat shows, oldest first.</summary>
        public List<string> ChatTexts() => OnMain(() =>
            Descendants(ChatPage.GetChatView().ChatPanel).OfType<Label>().Where(l => l.IsVisible && !string.IsNullOrEmpty(l.Text)).Select(l => l.Text).ToList());

        /// <summary>Taps the button that shows the text, as a user would.</summary>
        public void Tap(Element root, string text) => Click(OnMain(() => Descendants(root).OfType<Button>().Last(b => b.Text == text)));

        /// <summary>Clicks the button; a finger is not back on it within 600 ms, the time in which the app ignores a second click.</summary>
        public void Click(Button button)
        {
            Thread.Sleep(650);
            OnMain(() => ((IButtonController)button).SendClicked());
        }

        /// <summary>Taps the view, as a user's finger on its tap gestures would.</summary>
        public void TapView(View view) => OnMain(() =>
        {
            foreach (var tap in view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList())
                tap.SendTapped(view);
        });

        /// <summary>Touches the view briefly through its renderer, as a finger would.</summary>
        public void Touch(View view) => Touch(OnMain(() => Xamarin.Forms.Platform.Android.Platform.GetRenderer(view).View));

        /// <summary>
        /// Touches the native view briefly, as a finger would; a finger is not back within 600 ms,
        /// the time in which a second tap counts as a double tap.
        /// </summary>
        public void Touch(Android.Views.View native)
        {
            Thread.Sleep(650);
            OnMain(() =>
            {
                native.DispatchTouchEvent(new Android.Views.MotionEvent(Android.Views.MotionEventActions.Down, eventTime: 1000));
                native.DispatchTouchEvent(new Android.Views.MotionEvent(Android.Views.MotionEventActions.Up, eventTime: 1050));
            });
        }

        /// <summary>Presses the view for a while through its renderer, as a finger would.</summary>
        public void LongPress(View view) => OnMain(() =>
        {
            var renderer = Xamarin.Forms.Platform.Android.Platform.GetRenderer(view).View;
            renderer.DispatchTouchEvent(new Android.Views.MotionEvent(Android.Views.MotionEventActions.Down, eventTime: 1000));
            renderer.DispatchTouchEvent(new Android.Views.MotionEvent(Android.Views.MotionEventActions.Up, eventTime: 1700));
        });

        public T Find<T>(Element root, Func<T, bool> predicate = null) where T : Element =>
            OnMain(() => Descendants(root).OfType<T>().LastOrDefault(e => predicate == null || predicate(e)));

        /// <summary>
        /// The first article that the tutorial brings: the user greets the bot, goes through the
        /// introduction, and picks the finance suggestion.
        /// </summary>
        public ArticlePreviewBubble TutorialArticle()
        {
            var chat = OnMain(() => ChatPage.GetChatView());
            WaitUntil(() => !string.IsNullOrEmpty(Settings.AuthToken) && ChatTexts().Contains(AppResources.TutorialBotHi));
            foreach (var reply in new[] { AppResources.TutorialUserHi, AppResources.TutorialUserIntro1, AppResources.TutorialUserIntro2 })
            {
                if (Find<ArticlePreviewBubble>(chat, b => b.Item?.Article != null) != null)
                    break;
                WaitUntil(() => Find<Button>(chat, b => b.Text == reply) != null || ChatTexts().Contains(reply));
                if (Find<Button>(chat, b => b.Text == reply) != null)
                    Tap(chat, reply);
            }
            if (Find<ArticlePreviewBubble>(chat, b => b.Item?.Article != null) == null)
            {
                var panel = OnMain(() => ChatPage.GetControlPanel());
                WaitUntil(() => panel.IsSuggestionButtonEnabled && panel.GetSuggestionButton().IsEnabled);
                Click(OnMain(() => panel.GetSuggestionButton()));
                WaitUntil(() => Find<TopicSuggestionButton>(ChatPage, b => b.Topic == "finance") != null);
                TapView(Find<TopicSuggestionButton>(ChatPage, b => b.Topic == "finance"));
                WaitUntil(() => Find<ArticlePreviewBubble>(chat, b => b.Item?.Article != null) != null);
            }
            return Find<ArticlePreviewBubble>(chat, b => b.Item?.Article != null);
        }

        public NavigationPage Navigation => OnMain(() => (NavigationPage)App.MainPage);

        /// <summary>The settings page, opened from the navigation bar's gear.</summary>
        public SettingsPage OpenSettings()
        {
            TutorialArticle();
            if (!OnMain(() => Navigation.CurrentPage is SettingsPage))
            {
                var settingsButton = Find<TelralorIconButton>(ChatPage, b => b.IconKey == "ic_gear");
                WaitUntil(() => settingsButton.IsEnabled && Navigation.CurrentPage is ChatPage);
                Click(settingsButton);
                WaitUntil(() => Navigation.CurrentPage is SettingsPage);
            }
            return (SettingsPage)OnMain(() => Navigation.CurrentPage);
        }

        /// <summary>Back to the chat page.</summary>
        public void Close()
        {
            OnMain(() => Navigation.PopToRootAsync());
            WaitUntil(() => Navigation.CurrentPage is ChatPage);
        }

        public static Cell[] Cells(Page page) => Descendants(page).OfType<TableView>().Single().Root.SelectMany(section => section).ToArray();

        /// <summary>The native switch of the table's switch cell that shows the text.</summary>
        public Android.Widget.CompoundButton Switch(Page page, string text) => OnMain(() =>
        {
            var cell = Cells(page).OfType<SwitchCell>().Single(c => c.Text == text);
            var table = ((TableViewRenderer)Xamarin.Forms.Platform.Android.Platform.GetRenderer(Descendants(page).OfType<TableView>().Single())).Control;
            return Enumerable.Range(0, table.ChildCount).Select(table.GetChildAt).OfType<SwitchCellView>().Single(v => v.Cell == cell).Switch;
        });

        /// <summary>Taps a row of the table, as the platform's table reports a touched row.</summary>
        public void TapRow(Page page, string text) => OnMain(() =>
        {
            var table = Descendants(page).OfType<TableView>().Single();
            ((ITableViewController)table).Model.RowSelected(Cells(page).OfType<TextCell>().Single(c => c.Text == text));
        });

        /// <summary>
        /// Connects the guest to Facebook from the settings page, after one cancelled try, then
        /// signs out back to the guest. Connecting by hand also ends the tutorial.
        /// </summary>
        public void ConnectFacebookThenSignOut(SettingsPage page)
        {
            var facebook = OnMain(() => Cells(page).OfType<ViewCell>().SelectMany(c => Descendants(c.View)).OfType<BrandedButton>().First(b => b.LogoIcon == "ic_facebook"));

            Xamarin.Facebook.Login.LoginManager.Instance.CancelNextLogIn = true;
            TapView(facebook);
            Assert.Equal("guest", Settings.ExternalTokenProvider);

            TapView(facebook);
            WaitUntil(() => Settings.ExternalTokenProvider == "facebook" && Settings.UserName == "Local Test User");

            TapRow(page, AppResources.SignOut);
            Eventually(() => Dialogs.Pending.Any(d => d.Title == AppResources.SignOutDialogTitle));
            Dialogs.Answer(AppResources.OK);
            WaitUntil(() => Settings.ExternalTokenProvider == "guest" && !string.IsNullOrEmpty(Settings.AuthToken));
        }

        /// <summary>The chat with the tutorial over, as after the user connected an account by hand.</summary>
        public HermesChatView ChatAfterTutorial()
        {
            WaitUntil(() => !string.IsNullOrEmpty(Settings.AuthToken) && ChatTexts().Count > 0);
            if (OnMain(() => Settings.CurrentScenarioStep) != -1)
            {
                ConnectFacebookThenSignOut(OpenSettings());
                Close();
            }
            return OnMain(() => ChatPage.GetChatView());
        }

        /// <summary>Types the text in the entry and presses the keyboard's send key, through the entry's renderer.</summary>
        public void Type(Entry entry, string text) => OnMain(() =>
        {
            var editText = ((Xamarin.Forms.Platform.Android.EntryRenderer)Xamarin.Forms.Platform.Android.Platform.GetRenderer(entry)).Control;
            editText.Text = text;
            editText.OnEditorAction(Android.Views.InputMethods.ImeAction.Send);
        });
    }
}
