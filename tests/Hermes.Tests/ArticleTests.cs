/*
 * Drives reading articles through the shared App fixture. ArticleInChat fetches an article of a
 * topic from the server with its own HermesClient and adds it to the chat as a preview bubble.
 * Open touches that bubble and waits for an ArticlePage, and Back pops to the chat page. Every UI
 * call goes through app.OnMain, and waits use WaitUntil or Eventually. Tests that change settings
 * or leave a page open undo this in finally, because later tests run on the same app.
 */
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Hermes.Droid;
using Hermes.Forms;
using ValtaNor.Xamarin.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;

namespace Hermes.Tests
{
    /// <summary>Reading articles: the article page, reader mode, and a page that is gone.</summary>
    [Collection("App")]
    public class ArticleTests
    {
        readonly AppFixture app;

        public ArticleTests(AppFixture app) => this.app = app;

        NavigationPage Navigation => app.Navigation;

        /// <summary>An article of the topic, from the server, shown in the chat as a search result would be.</summary>
        ArticlePreviewBubble ArticleInChat(string topic, string id = null, string favIconUrl = null)
        {
            // The tutorial article is called up first and its bubble is not used; only the state
            // it leaves in the chat matters here.
            app.TutorialArticle();
            var client = new HermesClient(HConstants.HermesServerAddress);
            // Next subscribes its handler to GetArticlesSuccess and then asks for 5 articles of
            // the topic. With no id the first article is taken; with id "en-28" it takes the one
            // whose url ends in "/en-28". If none matches, First throws.
            var article = TestEnvironment.Next<HermesArticle[]>(h => client.GetArticlesSuccess += a => h(a), () => client.GetArticles(5, topic)).Result
                .First(a => id == null || a.url.EndsWith("/" + id));
            // The article's own favicon is kept unless the caller passes one.
            article.favIconUrl = favIconUrl ?? article.favIconUrl;
            return (ArticlePreviewBubble)app.OnMain(() => app.ChatPage.AddArticlePreview(article)).Result;
        }

        /// <summary>Touches the article's bubble and waits for the article page.</summary>
        ArticlePage Open(ArticlePreviewBubble bubble)
        {
            // If an article page is already on top, Back is called first, so the wait below can
            // only match a newly pushed page.
            if (app.OnMain(() => Navigation.CurrentPage is ArticlePage))
                Back();
            // The touch goes to the speech bubble inside the preview, not to the preview itself.
            app.Touch(app.Find<SimpleBotSpeechBubble>(bubble));
            app.WaitUntil(() => Navigation.CurrentPage is ArticlePage);
            return (ArticlePage)app.OnMain(() => Navigation.CurrentPage);
        }

        void Back()
        {
            app.OnMain(() => Navigation.PopAsync());
            // PopAsync is only started on the main thread, so the method waits until the chat page
            // is on top again.
            app.WaitUntil(() => Navigation.CurrentPage is ChatPage);
        }

        [Fact]
        public void AnArticleOpensInTheArticlePageAndTheTutorialGoesOnAfter()
        {
            var bubble = app.TutorialArticle();
            var url = app.OnMain(() => bubble.Item.Article.url);
            var page = Open(bubble);
            // The page counts as loaded once one of its web views has a URL source equal to the
            // article's url.
            app.WaitUntil(() => AppFixture.Descendants(page).OfType<HermesWebView>().Any(w => (w.Source as UrlWebViewSource)?.Url == url));
            Back();
            // Going back from the tutorial article lets the tutorial go on to its next bot text.
            app.WaitUntil(() => app.ChatTexts().Contains(AppResources.TutorialBotTrainMore));
        }

        [Fact]
        public void ALongPressOnALinkInThePageOffersToCopyIt()
        {
            var page = Open(ArticleInChat("science"));
            try
            {
                var webView = app.OnMain(() => AppFixture.Descendants(page).OfType<HermesWebView>().First(w => w.Source is UrlWebViewSource));
                // The renderer's native Control is the view whose last hit-test result the test
                // can set.
                var native = app.OnMain(() => ((HermesWebViewRenderer)Platform.GetRenderer(webView)).Control);
                const string link = "https://news.example/related";
                app.OnMain(() =>
                {
                    // This fakes a long press on an anchor. Setting the hit result and opening the
                    // context menu together on the main thread raises a dialog whose title is the
                    // link.
                    native.LastHitTestResult = new Android.Webkit.WebView.HitTestResult(Android.Webkit.HitTestResult.SrcAnchor, link);
                    native.ShowContextMenu();
                });
                AppFixture.Eventually(() => Dialogs.Pending.Any(d => d.Title == link));
                Dialogs.Answer(AppResources.CopyLink);
                var clipboard = (Android.Content.ClipboardManager)Android.App.Application.Context.GetSystemService(Android.Content.Context.ClipboardService);
                // PrimaryClip is null until something is copied, so the check is false until then.
                AppFixture.Eventually(() => clipboard.PrimaryClip?.ToString() == link);
            }
            finally
            {
                // Back runs even when the test fails, so the next test starts on the chat page.
                Back();
            }
        }

        [Fact]
        public void ReaderModeFillsTheTemplateWithTheArticleAndTheSettings()
        {
            var bubble = ArticleInChat("travel");
            var url = app.OnMain(() => bubble.Item.Article.url);
            // Both settings are set on the main thread before the page opens. The finally block
            // turns them off again for the other tests.
            app.OnMain(() => { Settings.AutoReaderMode = true; Settings.ReaderModeDark = true; });
            try
            {
                var page = Open(bubble);
                // The reader HTML must contain the article url and the dark sans-serif class, and
                // no placeholder may be left in it.
                app.WaitUntil(() => AppFixture.Descendants(page).OfType<HermesWebView>().Select(w => w.Source).OfType<HtmlWebViewSource>()
                    .Any(s => s.Html.Contains(url) && s.Html.Contains("class=\"dark sans-serif\"") && !s.Html.Contains("[CONTENT_PLACEHOLDER]")));
                // The reader mode button turns white while reader mode is on.
                Assert.Equal(Color.White, app.OnMain(() => { page.IsReaderModeEnabled = true; return page.FindByName<ArticleSideButton>("ToggleReaderModeButton").DiscFillColor; }));
                Back();
            }
            finally
            {
                app.OnMain(() => { Settings.AutoReaderMode = false; Settings.ReaderModeDark = false; });
            }
        }

        [Fact]
        public void AFaviconThatFailsToLoadIsHiddenInItsBubble()
        {
            var favicon = TestEnvironment.ServerAddress + "/no-such-favicon.png";
            var bubble = ArticleInChat("fashion", favIconUrl: favicon);
            // The check passes only when the failed load has cleared favIconUrl to null and the
            // one image with that URI is hidden. Single throws if the bubble has no such image or
            // more than one.
            app.WaitUntil(() => bubble.Item.Article.favIconUrl == null
                && !AppFixture.Descendants(bubble).OfType<Image>().Single(i => (i.Source as UriImageSource)?.Uri.ToString() == favicon).IsVisible);
        }

        [Fact]
        public void AnArticleWhosePageIsGoneIsReportedAndLeft()
        {
            // The article with id en-28 is used as the one whose page is gone.
            var gone = ArticleInChat("beauty", "en-28").Item;
            // Any other preview that has an article becomes the article actually shown.
            var bubble = app.Find<ArticlePreviewBubble>(app.ChatPage, b => b.Item?.Article != null && b.Item != gone);
            var shown = bubble.Item;
            var deleted = new List<string>();
            // The handler can run off the test thread, so every read and write of the list is
            // locked.
            app.ChatPage.HermesClient.DeleteArticleSuccess += url => { lock (deleted) deleted.Add(url); };
            var page = Open(bubble);
            // The page goes back to the shown article while the gone one is still being checked.
            app.OnMain(() => { page.SetArticle(gone); page.SetArticle(shown); });
            AppFixture.Eventually(() => Dialogs.Pending.Any(d => d.Title == AppResources.PageNotFoundDialogTitle));
            Dialogs.Answer(AppResources.OK);
            app.WaitUntil(() => Navigation.CurrentPage is ChatPage);
            // Only the gone article may be deleted. The shown one must stay, even though the page
            // switched to it after the gone one was set.
            AppFixture.Eventually(() => { lock (deleted) return deleted.Contains(gone.Article.url); });
            lock (deleted) Assert.DoesNotContain(shown.Article.url, deleted);
        }
    }
}
