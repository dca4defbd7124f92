using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Hermes.Forms;
using ValtaNor.Core;
using Xunit;
using static Hermes.Tests.TestEnvironment;

namespace Hermes.Tests
{
    /// <summary>The app's own clients against the stand-in server.</summary>
    public class ServerTests
    {
        static async Task<HermesClient> SignedUpGuest()
        {
            var client = new HermesClient(HConstants.HermesServerAddress);
            await Next<string>(h => client.Authenticated += (p, e, token) => h(token), client.GuestSignUp);
            return client;
        }

        [Fact]
        public async Task GuestSignsUpThenAuthenticatesWithItsToken()
        {
            var client = await SignedUpGuest();
            Assert.Equal("guest", Settings.ExternalTokenProvider);
            var firstToken = Settings.AuthToken;

            var token = await Next<string>(h => client.Authenticated += (p, e, t) => h(t),
                () => client.Authenticate(new HermesAuthenticateRequest { provider = "guest", externalToken = Settings.ExternalToken }));
            Assert.False(string.IsNullOrEmpty(token));
            Assert.NotEqual(firstToken, token);
            Assert.Equal(token, Settings.AuthToken);
        }

        [Fact]
        public async Task UnknownGuestTokenIsUserNotFound()
        {
            var client = new HermesClient(HConstants.HermesServerAddress);
            var request = await Next<HermesAuthenticateRequest>(h => client.UserNotFound += r => h(r),
                () => client.Authenticate(new HermesAuthenticateRequest { provider = "guest", externalToken = "guest-unknown" }));
            Assert.Equal("guest-unknown", request.externalToken);
        }

        [Fact]
        public async Task ChatSearchFindsAnArticleOrOffersTopics()
        {
            var client = await SignedUpGuest();
            var response = await Next<HermesChatResponse>(h => client.ChatSuccess += r => h(r), () => client.Chat("cinema"));
            Assert.Equal("search", response.resultType);
            Assert.Equal(new[] { "cinema" }, response.result.topics);
            Assert.Equal("cinema", response.result.article.topic);
            Assert.True(response.result.newTopic);

            response = await Next<HermesChatResponse>(h => client.ChatSuccess += r => h(r), () => client.Chat("films or games?"));
            Assert.Equal(new[] { "cinema", "gaming" }, response.result.topics.OrderBy(t => t));
            Assert.Null(response.result.article);

            response = await Next<HermesChatResponse>(h => client.ChatSuccess += r => h(r), () => client.Chat("hello there"));
            Assert.Equal("greetings", response.resultType);
        }

        [Fact]
        public async Task BookmarkIsListedUntilDeleted()
        {
            var client = await SignedUpGuest();
            var article = (await Next<HermesArticle[]>(h => client.GetArticlesSuccess += a => h(a), () => client.GetArticles(1, "food")))[0];

            await Next<HermesArticle>(h => client.AddBookmarkSuccess += a => h(a), () => client.AddBookmark(article));
            var bookmarks = await Next<HermesArticle[]>(h => client.GetBookmarksSuccess += a => h(a), client.GetBookmarks);
            Assert.Equal(new[] { article.url }, bookmarks.Select(b => b.url));

            await Next<string>(h => client.DeleteBookmarkSuccess += u => h(u), () => client.DeleteBookmark(article.url));
            bookmarks = await Next<HermesArticle[]>(h => client.GetBookmarksSuccess += a => h(a), client.GetBookmarks);
            Assert.Empty(bookmarks);
        }

        [Fact]
        public async Task FeedPagesNeverRepeatAnArticle()
        {
            var client = await SignedUpGuest();
            foreach (var topic in new[] { "finance", "travel", "science" })
                await Next<HermesTrainResponse>(h => client.TrainByInterestSuccess += (i, t, s, r) => h(r), () => client.TrainByInterest(string.Empty, topic, true));

            var feed = new HermesWSClient(HConstants.HermesWSServerAddress);
            feed.SetHermesClient(client);
            var seen = new List<string>();
            HermesArticle[] page;
            do
            {
                page = await Next<HermesArticle[]>(h => feed.GetArticlesSuccess += a => h(a), () => { feed.GetArticles(2); return Task.CompletedTask; });
                seen.AddRange(page.Select(a => a.url));
            }
            while (page.Length > 0);
            feed.Disconnect();

            Assert.True(seen.Count >= 3);
            Assert.Equal(seen.Distinct().Count(), seen.Count);
        }

        [Fact]
        public async Task FacebookGivesTheGrantedPermissionsAndTheFriendsWhoUseTheApp()
        {
            var facebook = new FacebookClient { AccessToken = Xamarin.Facebook.AccessToken.TestUserToken };
            var permissions = await Next<FacebookPermission[]>(h => facebook.GetPermissionsSuccess += p => h(p), facebook.GetPermissions);
            Assert.Contains(permissions, p => p.permission == "user_posts" && p.status == "granted");
            Assert.Empty(await Next<FacebookProfile[]>(h => facebook.GetFriendsSuccess += f => h(f), facebook.GetFriends));
        }

        [Fact]
        public async Task FacebookPostedLinksCoverEveryPage()
        {
            var facebook = new FacebookClient { AccessToken = Xamarin.Facebook.AccessToken.TestUserToken };
            var links = await Next<string[]>(h => facebook.GetPostedLinksSuccess += l => h(l),
                () => facebook.GetPostedLinks(100, 100, link => !link.Contains("facebook.com")));
            Assert.Equal(new[] { "/pages/en-03", "/pages/en-05", "/pages/en-09" }, links.Select(l => new Uri(l).AbsolutePath));
        }

        [Fact]
        public async Task TwitterSignInReadsTheTimelineWithSignedRequests()
        {
            var twitter = new TwitterClient();
            var requestToken = await Next<string>(h => twitter.GetRequestTokenSuccess += (t, s) => h(t), twitter.RequestToken);

            using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            var redirect = (await browser.GetAsync($"{TwitterClient.ApiRoot}/oauth/authenticate?oauth_token={requestToken}")).Headers.Location;
            Assert.StartsWith(TwitterClient.OAuthCallback, redirect.ToString());
            var verifier = TwitterClient.GetQueryParameters(redirect)["oauth_verifier"];

            await Next<TwitterAccessTokenResponse>(h => twitter.GetAccessTokenSuccess += r => h(r), () => twitter.GetAccessToken(requestToken, verifier));
            var profile = await Next<TwitterProfile>(h => twitter.VerifyCredentialsSuccess += p => h(p), twitter.VerifyCredentials);
            Assert.Equal("localtester", profile.screen_name);

            var links = await Next<string[]>(h => twitter.GetUserTimelineLinksSuccess += l => h(l),
                () => twitter.GetUserTimelineLinks(100, 7, link => !link.Contains("twitter.com")));
            Assert.Equal(new[] { "/pages/en-19", "/pages/en-20", "/pages/en-23", "/pages/en-11" }, links.Select(l => new Uri(l).AbsolutePath));
        }

        [Fact]
        public async Task TwitterRefusesABadSignature()
        {
            var secret = HConstants.TwitterConsumerSecret;
            HConstants.TwitterConsumerSecret = "not-the-secret";
            try
            {
                var twitter = new TwitterClient();
                var status = await Next<int>(h => twitter.Failure += s => h(s), twitter.RequestToken);
                Assert.Equal((int)HttpStatusCode.Unauthorized, status);
            }
            finally
            {
                HConstants.TwitterConsumerSecret = secret;
            }
        }
    }
}
