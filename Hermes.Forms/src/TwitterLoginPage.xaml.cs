/*
 * Runs the browser step of an OAuth sign-in. The web view loads the authenticate page for the
 * given request token and watches each navigation for the callback address. When the callback
 * carries the same token and a verifier, Redirected is raised with both and the modal closes. On
 * iOS, a Cancel toolbar item closes the modal without raising the event.
 */
using System;
using ValtaNor.Core;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Hermes.Forms
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public sealed partial class TwitterLoginPage : ModalPage
    {
        private static readonly string Tag = Log.CreateLogTag(typeof(TwitterLoginPage));
        private const string OAuthTokenKey = "oauth_token";
        private const string OAuthVerifierKey = "oauth_verifier";

        public event RedirectedHandler Redirected;
        /// <summary>
        /// Subscribers receive the request token the page was built with and the verifier taken
        /// from the callback query.
        /// </summary>
        public delegate void RedirectedHandler(string oauthToken, string oauthVerifier);

        public TwitterLoginPage(string oauthToken)
        {
            InitializeComponent();
            OnLanguageChange();

            // Only iOS gets the Cancel button; other platforms add none here.
            if (Device.RuntimePlatform == Device.iOS)
            {
                LeftToolbarItems.Add(new ToolbarItem
                {
                    Text = AppResources.Cancel,
                    Command = new Command(() => { Navigation.PopModalAsync(); })
                });
            }

            WebView.Navigating += (sender, e) =>
            {
                var url = e?.Url;
                // The prefix match ignores case, and any other navigation proceeds untouched.
                // Because of e?.Url, a null event argument yields a null url and is skipped.
                if (url != null && url.StartsWith(TwitterClient.OAuthCallback, StringComparison.OrdinalIgnoreCase))
                {
                    Log.Debug(Tag, $"OnNavigating to url={url}");
                    var queryParams = TwitterClient.GetQueryParameters(new Uri(url));
                    // A callback whose oauth_token differs from the one passed in, or that lacks
                    // oauth_verifier, is ignored and the page stays open.
                    if (queryParams.ContainsKey(OAuthTokenKey) && queryParams[OAuthTokenKey] == oauthToken && queryParams.ContainsKey(OAuthVerifierKey))
                    {
                        var verifier = queryParams[OAuthVerifierKey];
                        Redirected?.Invoke(oauthToken, verifier);
                        Navigation.PopModalAsync();
                    }
                }
            };
            // Source is set after the Navigating handler is attached, so redirects from the first
            // load are caught. The token goes into the query exactly as given.
            WebView.Source = $"{TwitterClient.ApiRoot}/oauth/authenticate?oauth_token={oauthToken}";
        }

        protected override void OnLanguageChange(string oldValue = null, string newValue = null)
        {
            Log.Debug(Tag, $"OnLanguageChange with oldValue={oldValue}, newValue={newValue}");
            Title = AppResources.TwitterSignInPageTitle;
        }
    }
}
