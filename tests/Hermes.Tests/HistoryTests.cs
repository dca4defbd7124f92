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
    /// first session, then restored at the next start.
    /// </summary>
    [Collection("App history")]
    [TestCaseOrderer("Hermes.Tests.ByName", "Hermes.Tests")]
    public class HistoryTests
    {
        readonly AppFixture app;

        public HistoryTests(AppFixture app) => this.app = app;

        [Fact]
        public void TheNextStartRestoresTheChatAndTheChatWorks()
        {
            app.ChatAfterTutorial();
            var last = app.ChatTexts().Last();
            var firstPage = app.ChatPage;
            app.OS.Relaunch();
            app.WaitUntil(() => app.ChatPage != firstPage && app.ChatPage.CanChat && app.ChatTexts().Contains(last));
            var panel = app.OnMain(() => app.ChatPage.GetControlPanel());
            app.WaitUntil(() => panel.GetChatButton().IsEnabled);
        }

        [Fact]
        public void ScrollingUpAfterTheOldestViewsWereTrimmedBringsBackEveryRow()
        {
            var chat = app.ChatAfterTutorial();
            int Rows() => HistoryDatabase.Instance.GetChatHistoryMaxId().Result;
            // Whatever the bot was saying is said and stored first.
            AppFixture.Eventually(() =>
            {
                var rows = Rows();
                Thread.Sleep(1000);
                return Rows() == rows && !app.OnMain(() => chat.WaitingForBotSpeechCompletion);
            });
            var said = new List<string>();
            // Each text is stored before the next is said, so the rows keep the order of the chat.
            void Say(Func<Task> say)
            {
                var rows = Rows();
                app.OnMain(say).Wait();
                AppFixture.Eventually(() => Rows() > rows);
            }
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
    }
}
