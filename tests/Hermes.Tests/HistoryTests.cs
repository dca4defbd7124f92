using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Hermes.Forms;
using Xunit;

namespace Hermes.Tests
{
    /// <summary>
    /// The chat history: trimmed while the chat grows and restored on scrolling up, in the app's
    /// first session, then restored at the next start and again on scrolling up.
    /// </summary>
    [Collection("App history")]
    [TestCaseOrderer("Hermes.Tests.ByName", "Hermes.Tests")]
    public class HistoryTests
    {
        readonly AppFixture app;

        public HistoryTests(AppFixture app) => this.app = app;

        static int Rows() => HistoryDatabase.Instance.GetChatHistoryMaxId().Result;

        /// <summary>Whatever the bot was saying is said and stored first.</summary>
        void WaitForQuietChat(HermesChatView chat) => AppFixture.Eventually(() =>
        {
            var rows = Rows();
            Thread.Sleep(1000);
            return Rows() == rows && !app.OnMain(() => chat.WaitingForBotSpeechCompletion);
        });

        /// <summary>Each text is stored before the next is said, so the rows keep the order of the chat.</summary>
        void Say(Func<Task> say)
        {
            var rows = Rows();
            app.OnMain(say).Wait();
            AppFixture.Eventually(() => Rows() > rows);
        }

        /// <summary>Starts the app again; returns its new chat once the chat works and shows the text again.</summary>
        HermesChatView Relaunch(string shown)
        {
            var firstPage = app.ChatPage;
            app.OS.Relaunch();
            app.WaitUntil(() => app.ChatPage != firstPage && app.ChatPage.CanChat && app.ChatTexts().Contains(shown));
            return app.OnMain(() => app.ChatPage.GetChatView());
        }

        [Fact]
        public void TheNextStartRestoresTheChatAndTheChatWorks()
        {
            app.ChatAfterTutorial();
            Relaunch(app.ChatTexts().Last());
            var panel = app.OnMain(() => app.ChatPage.GetControlPanel());
            app.WaitUntil(() => panel.GetChatButton().IsEnabled);
        }

        [Fact]
        public void ScrollingUpAfterTheOldestViewsWereTrimmedBringsBackEveryRow()
        {
            var chat = app.ChatAfterTutorial();
            WaitForQuietChat(chat);
            var said = new List<string>();
            for (var turn = 0; turn < 30; turn++)
            {
                foreach (var text in new[] { $"bot {turn} a", $"bot {turn} b" })
                {
                    said.Add(text);
                    Say(() => chat.AddBotSpeech(text));
                }
                said.Add($"user {turn}");
                Say(() => { chat.AddUserSpeech($"user {turn}"); return Task.CompletedTask; });
            }
            List<string> Shown() => app.ChatTexts().Where(said.Contains).ToList();
            var trimmed = said.IndexOf(Shown()[0]);
            Assert.True(trimmed > 0);

            // Scrolled to the top, the chat brings back the 20 rows before the oldest it shows.
            app.OnMain(() => chat.ScrollToAsync(0, 0, false));
            app.WaitUntil(() => said.IndexOf(Shown()[0]) == Math.Max(0, trimmed - 20));
            var shown = Shown();
            Assert.Equal(said.Skip(said.IndexOf(shown[0])), shown);
        }

        [Fact]
        public void TheBotsNextWordsAfterTheNextStartAndAScrollUpGoToTheBottom()
        {
            var chat = app.ChatAfterTutorial();
            WaitForQuietChat(chat);
            // Two pages of the bot's words: the start restores the newer, scrolling up the older.
            var said = Enumerable.Range(0, 40).Select(i => $"page {i}").ToList();
            foreach (var text in said)
                Say(() => chat.AddBotSpeech(text));
            chat = Relaunch(said[39]);
            WaitForQuietChat(chat);
            Assert.DoesNotContain(said[19], app.ChatTexts());

            app.OnMain(() => chat.ScrollToAsync(0, 0, false));
            app.WaitUntil(() => app.ChatTexts().Contains(said[0]));
            WaitForQuietChat(chat);
            Say(() => chat.AddBotSpeech("after the restore"));
            Assert.Equal("after the restore", app.ChatTexts().Last());
        }
    }
}
