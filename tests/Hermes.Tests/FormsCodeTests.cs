/*
 * Checks app-side rules of Hermes.Forms that need no running app: article clean-up, app-name
 * families for shares, the OAuth 1 base string, a request's ToString and the JSON converter. Each
 * test builds its values in place and compares exact results.
 */
using System;
using System.Collections.Generic;
using Hermes.Forms;
using Xunit;

namespace Hermes.Tests
{
    /// <summary>The rules of the app's own code that need no running app.</summary>
    public class FormsCodeTests
    {
        [Fact]
        public void CleanUpStripsHtmlEndsTheDescriptionAndFallsBackToTheSitesFavicon()
        {
            // The title loses its tags and has its entity decoded, and the description, lacking a
            // final mark, gets an ellipsis. The unusable favicon is replaced by favicon.ico at the
            // article's host, and the data URI image is dropped. A length of 100 gives one minute.
            var article = new HermesArticle { url = "https://news.example/a/1", title = "<b>Rates &amp; bonds</b>", description = "Markets <i>wait</i>", length = 100, favIconUrl = "not a url", imageUrl = "data:image/png;base64,AA" }.CleanUp();
            Assert.Equal("Rates & bonds", article.title);
            Assert.Equal("Markets wait…", article.description);
            Assert.Equal("https://news.example/favicon.ico", article.favIconUrl);
            Assert.Equal(string.Empty, article.imageUrl);
            Assert.Equal(1, article.GetReadingTimeMinutes());

            // An article at the site root whose description already ends with a full stop keeps
            // its text, is classed as canned and gets zero minutes.
            var canned = new HermesArticle { url = "https://news.example/", description = "Done." }.CleanUp();
            Assert.Equal("Done.", canned.description);
            Assert.True(canned.IsCannedResponse());
            Assert.Equal(0, canned.readingTimeMinutes);
        }

        [Fact]
        public void SharedAppsAreNamedByTheirFamily()
        {
            Assert.Equal("facebook", OtherAppUtils.NormalizeAppName("com.facebook.katana"));
            Assert.Equal("twitter", OtherAppUtils.NormalizeAppName("com.twitter.android"));
            // Matching ignores case, as the upper-case Chrome package shows, and the docs app
            // falls into the copy family.
            Assert.Equal("copy", OtherAppUtils.NormalizeAppName("com.google.android.apps.docs"));
            Assert.Equal("chrome", OtherAppUtils.NormalizeAppName("COM.ANDROID.CHROME"));
            Assert.Equal("kakaotalk", OtherAppUtils.NormalizeAppName("com.kakao.talk"));
        }

        [Fact]
        public void TheOAuthBaseStringSortsTheParametersByByteOrder()
        {
            var parameters = new Dictionary<string, string> { ["screen_name"] = "a", ["Zone"] = "b", ["oauth_token"] = "t" };
            // The query in the URI appears only once in the result. The keys sort by ordinal byte
            // order, so the upper-case Zone precedes oauth_token. The joined pairs are encoded a
            // second time, which turns = and & into %3D and %26.
            Assert.Equal("GET&https%3A%2F%2Fapi.example%2F1.1%2Fx.json&Zone%3Db%26oauth_token%3Dt%26screen_name%3Da",
                OAuth1Utils.GetBaseString("GET", new Uri("https://api.example/1.1/x.json?screen_name=a"), parameters));
        }

        [Fact]
        public void AnImportCompletionNamesEveryTopic()
        {
            Assert.Equal("[HermesImportCompleteRequest: topics=[cinema,food]]", new HermesImportCompleteRequest { topics = new[] { "cinema", "food" } }.ToString());
        }

        [Fact]
        public void TheJsonConverterKeepsLowercaseFieldsArraysAndNull()
        {
            var converter = new NewtonsoftJsonConverter();
            Assert.Contains("\"url\":\"u\"", converter.SerializeObject(new HermesArticle { url = "u" }));
            // Null serializes to the JSON literal null, and both "null" and an empty string
            // deserialize back to null.
            Assert.Equal("null", converter.SerializeObject(null));
            var articles = converter.DeserializeObject<HermesArticle[]>("[{\"url\":\"u\",\"topic\":\"finance\"}]");
            Assert.Equal("finance", Assert.Single(articles).topic);
            Assert.Null(converter.DeserializeObject<HermesImportState>("null"));
            Assert.Null(converter.DeserializeObject<HermesImportState>(""));
        }
    }
}
