/*
 * Works the settings page of the running app through the shared AppFixture: opening pages from its
 * rows, answering dialogs through Dialogs, flipping switches, and then reading Settings and the
 * server. Most tests change state that other tests of the App collection also see, so each puts it
 * back in finally, by picking English again, switching off or closing the pages it opened. Server
 * checks use a fresh HermesClient. Changes the app sends in the background are awaited with
 * Eventually or WaitUntil rather than checked at once.
 */
using System.Linq;
using System.Threading.Tasks;
using Hermes.Forms;
using ValtaNor.Xamarin.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;

namespace Hermes.Tests
{
    /// <summary>The settings page: language, account connection and sign-out.</summary>
    [Collection("App")]
    public class SettingsTests
    {
        readonly AppFixture app;

        public SettingsTests(AppFixture app) => this.app = app;

        NavigationPage Navigation => app.Navigation;

        SettingsPage OpenSettings() => app.OpenSettings();

        void Close() => app.Close();

        static Cell[] Cells(SettingsPage page) => AppFixture.Cells(page);

        void TapRow(SettingsPage page, string text) => app.TapRow(page, text);

        /// <summary>
        /// Waits until the language dialog is pending before answering it with the language's name.
        /// </summary>
        void PickLanguage(SettingsPage page, string name)
        {
            TapRow(page, AppResources.LanguageCellTitle);
            AppFixture.Eventually(() => Dialogs.Pending.Any(d => d.Title == AppResources.LanguageDialogTitle));
            Dialogs.Answer(name);
        }

        [Fact]
        public void ChangingTheLanguageRetranslatesAndTellsTheServer()
        {
            var page = OpenSettings();
            try
            {
                PickLanguage(page, "Français");
                // Both the chat page title and the settings row must show French, which proves the
                // whole UI was retranslated, not only the page tapped.
                app.WaitUntil(() => app.ChatPage.Title == "Discussion" && Cells(page).OfType<TextCell>().Any(c => c.Text == "Langue"));
                var client = new HermesClient(HConstants.HermesServerAddress);
                // The server is updated asynchronously, so it is asked again until it reports fr.
                AppFixture.Eventually(() => TestEnvironment.Next<string>(h => client.GetLanguageSuccess += l => h(l), client.GetLanguage).Result == "fr");
            }
            finally
            {
                PickLanguage(page, "English");
                app.WaitUntil(() => app.ChatPage.Title == AppResources.ChatPageTitle && Settings.Language == "en");
                Close();
            }

            // An unknown code is set on the main thread, and the stored language stays en.
            app.OnMain(() => Settings.Language = "xx");
            Assert.Equal("en", Settings.Language);
        }

        /// <summary>
        /// A new client each time means the answer comes from the server and not from any state the
        /// app holds.
        /// </summary>
        static Task<string[]> ServerTopics()
        {
            var client = new HermesClient(HConstants.HermesServerAddress);
            return TestEnvironment.Next<string[]>(h => client.GetTopicsSuccess += t => h(t), client.GetTopics);
        }

        T OpenFromSettings<T>(string cell) where T : Page
        {
            var settings = OpenSettings();
            TapRow(settings, cell);
            // Tapping the row pushes the page asynchronously, so the cast is taken only once the
            // top of the navigation stack is a T.
            app.WaitUntil(() => Navigation.CurrentPage is T);
            return (T)app.OnMain(() => Navigation.CurrentPage);
        }

        [Fact]
        public void FacebookLinksImportTheChosenTopics()
        {
            try
            {
                var page = OpenFromSettings<ImportInterestsPage>(AppResources.ImportInterestsCellTitle);
                app.TapView(app.Find<BrandedButton>(page, b => b.LogoIcon == "ic_facebook"));
                var expected = new[] { "cinema", "food", "travel" };
                // The import may take a while, so this waits up to 30 for exactly these three
                // topics, compared after sorting.
                app.WaitUntil(() => AppFixture.Descendants(page).OfType<TopicToggleButton>().Select(b => b.Topic).OrderBy(t => t).SequenceEqual(expected), 30);
                var save = app.Find<TelralorButton>(page, b => b.Text == AppResources.Save);
                Assert.False(app.OnMain(() => save.IsEnabled));
                // A finger on the disabled Save does nothing.
                app.Touch(app.OnMain(() => ((ButtonRenderer)Platform.GetRenderer(save)).Control));
                // The pause gives a click on the disabled button time to act, so the missing
                // completion text below is meaningful.
                System.Threading.Thread.Sleep(1000);
                Assert.DoesNotContain(app.OnMain(() => AppFixture.Descendants(page).OfType<Label>().Select(l => l.Text).ToList()), t => t == AppResources.TopicImportComplete);

                // Choosing a topic is what enables Save.
                app.Click(app.Find<TopicToggleButton>(page, b => b.Topic == "cinema"));
                app.WaitUntil(() => save.IsEnabled);
                app.Click(save);
                app.WaitUntil(() => AppFixture.Descendants(page).OfType<Label>().Any(l => l.Text == AppResources.TopicImportComplete));
                // Only the chosen topic reaches the server; food was offered but not chosen, so it
                // does not.
                Assert.Contains("cinema", ServerTopics().Result);
                Assert.DoesNotContain("food", ServerTopics().Result);
            }
            finally
            {
                Close();
            }
        }

        [Fact]
        public void TwitterSignInThroughItsPageImportsTheTimelinesTopics()
        {
            try
            {
                var page = OpenFromSettings<ImportInterestsPage>(AppResources.ImportInterestsCellTitle);
                app.TapView(app.Find<BrandedButton>(page, b => b.LogoIcon == "ic_twitter"));
                // Leaving the page during the import and coming back to it shows the import going on.
                app.WaitUntil(() => page.IsImporting);
                // Popping the page while IsImporting is true must not stop the import.
                app.OnMain(() => Navigation.PopAsync());
                app.WaitUntil(() => Navigation.CurrentPage is SettingsPage);
                // Settings reopens the same page instance, so the page keeps the import it
                // started.
                Assert.Same(page, OpenFromSettings<ImportInterestsPage>(AppResources.ImportInterestsCellTitle));
                var expected = new[] { "automotive", "gaming", "science" };
                app.WaitUntil(() => AppFixture.Descendants(page).OfType<TopicToggleButton>().Select(b => b.Topic).OrderBy(t => t).SequenceEqual(expected), 30);
                // The Twitter sign-in must leave no modal page behind once the import is done.
                Assert.Empty(app.OnMain(() => app.App.MainPage.Navigation.ModalStack));
            }
            finally
            {
                Close();
            }
        }

        [Fact]
        public void AnInterestIsRemovedAfterConfirmation()
        {
            try
            {
                app.TutorialArticle();
                // The tutorial has already given finance, so music is a second interest that the
                // page can remove while finance stays.
                TestEnvironment.Train("music");
                var music = ChatPage.GetTopicForDisplay("music");

                var page = OpenFromSettings<ManageInterestsPage>(AppResources.ManageInterestsCellTitle);
                // Buttons carry the display form of the topic, not the topic key.
                app.WaitUntil(() => app.Find<ChatOptionButton>(page, b => b.Text == music) != null);
                app.Click(app.Find<ChatOptionButton>(page, b => b.Text == music));
                AppFixture.Eventually(() => Dialogs.Pending.Any(d => d.Title == AppResources.DeleteTopicDialogTitle));
                Dialogs.Answer(AppResources.OK);
                // The removal reaches the server only after OK, so the server is polled before the
                // button is expected to disappear.
                AppFixture.Eventually(() => !ServerTopics().Result.Contains("music"));
                app.WaitUntil(() => app.Find<ChatOptionButton>(page, b => b.Text == music) == null);
                Assert.Contains("finance", ServerTopics().Result);
            }
            finally
            {
                Close();
            }
        }

        [Fact]
        public void TurningOnTheExternalBrowserTurnsOffAutoReaderMode()
        {
            var page = OpenSettings();
            // Auto reader mode is switched on first so that the toggle below has something to turn
            // off.
            app.OnMain(() => Settings.AutoReaderMode = true);
            var toggle = app.Switch(page, AppResources.UseExternalBrowser);
            try
            {
                app.OnMain(() => toggle.Checked = true);
                Assert.True(Settings.UseExternalBrowser);
                Assert.False(Settings.AutoReaderMode);
            }
            finally
            {
                app.OnMain(() => toggle.Checked = false);
                Assert.False(Settings.UseExternalBrowser);
                Close();
            }
        }

        [Fact]
        public void AGuestConnectsToGoogleThroughItsSignInScreen()
        {
            var page = OpenSettings();
            try
            {
                // The Google button is the only branded button in the page's view cells that has
                // an image logo.
                var google = app.OnMain(() => Cells(page).OfType<ViewCell>().SelectMany(c => AppFixture.Descendants(c.View)).OfType<BrandedButton>().First(b => b.LogoImageSource != null));
                app.TapView(google);
                // Connecting changes both the provider and the user name in Settings once the
                // sign-in screen returns.
                app.WaitUntil(() => Settings.ExternalTokenProvider == "google" && Settings.UserName == "Local Test User");

                TapRow(page, AppResources.SignOut);
                AppFixture.Eventually(() => Dialogs.Pending.Any(d => d.Title == AppResources.SignOutDialogTitle));
                // After OK the account falls back to the guest provider.
                Dialogs.Answer(AppResources.OK);
                app.WaitUntil(() => Settings.ExternalTokenProvider == "guest");
            }
            finally
            {
                Close();
            }
        }

        [Fact]
        public void AGuestConnectsToFacebookThenSignsOutBackToTheGuest()
        {
            var page = OpenSettings();
            // A settings page that the bar made but never showed hears the cancelled sign-in too.
            var unshown = app.OnMain(() => new SettingsPage(app.ChatPage.HermesClient, app.ChatPage.AccountConnector));
            // The count of uncaught main-looper exceptions is taken before the sign-in, so any
            // exception the unshown page throws on hearing the cancelled sign-in shows up as a
            // difference.
            var uncaught = Android.OS.Looper.MainLooper.UncaughtExceptions.Count;
            try
            {
                app.ConnectFacebookThenSignOut(page);
                // Signing out clears Facebook's current access token.
                Assert.Null(Xamarin.Facebook.AccessToken.CurrentAccessToken);
                Assert.Equal(uncaught, Android.OS.Looper.MainLooper.UncaughtExceptions.Count);
            }
            finally
            {
                // The extra page is cleaned up on the main thread even when the test fails.
                app.OnMain(unshown.Clean);
                Close();
            }
        }
    }
}
