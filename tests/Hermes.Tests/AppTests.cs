/*
 * Checks the app as it starts and as a user taps through it, using the shared App fixture: first
 * the values the fixture holds for the server being down, then the guest sign-up and the start of
 * the tutorial chat.
 */
using System.Linq;
using Android.OS;
using Hermes.Forms;
using Xunit;

namespace Hermes.Tests
{
    /// <summary>The app as it starts and as a user drives it.</summary>
    [Collection("App")]
    public class AppTests
    {
        readonly AppFixture app;

        public AppTests(AppFixture app) => this.app = app;

        [Fact]
        public void WithTheServerDownTheAppKeepsTryingWithoutCrashing()
        {
            // The fixture's server-down values must show no auth token, no chat and zero uncaught
            // exceptions.
            Assert.True(string.IsNullOrEmpty(app.AuthTokenWhileServerDown));
            Assert.False(app.CanChatWhileServerDown);
            Assert.Equal(0, app.UncaughtWhileServerDown);
        }

        [Fact]
        public void TheAppSignsUpAsAGuestAndTheTutorialGreets()
        {
            // Both conditions must hold together: a token is set and the tutorial greeting is in
            // the chat.
            app.WaitUntil(() => !string.IsNullOrEmpty(Settings.AuthToken) && app.ChatTexts().Contains(AppResources.TutorialBotHi));
            Assert.Equal("guest", Settings.ExternalTokenProvider);

            var chat = app.OnMain(() => app.ChatPage.GetChatView());
            // The reply is tapped only if its button is still found, since the shared app may
            // already be past this step.
            if (app.Find<Xamarin.Forms.Button>(chat, b => b.Text == AppResources.TutorialUserHi) != null)
                app.Tap(chat, AppResources.TutorialUserHi);
            app.WaitUntil(() => app.ChatTexts().Contains(AppResources.TutorialBotIntro1));
            var texts = app.ChatTexts();
            // Checks order as well as presence: the bot's greeting must come before the user's
            // reply in the chat texts.
            Assert.True(texts.IndexOf(AppResources.TutorialBotHi) < texts.IndexOf(AppResources.TutorialUserHi));
            Assert.Empty(Looper.MainLooper.UncaughtExceptions);
        }
    }
}
