/*
 * Drives a page that imports a user's interests from a Facebook or Twitter account. The user
 * connects, the client gathers the links they posted and sends them to HermesClient to start a
 * server-side import, and the page then polls the import state once a second while showing
 * animated progress. When the import finishes, the detected topics become toggle buttons, and the
 * selected ones are sent back to complete the import. The HermesClient events are subscribed in
 * OnAppearing and removed in OnDisappearing, so server replies reach the page only while it is
 * shown.
 */
using ValtaNor.Core;
using ValtaNor.Xamarin.Forms;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Xamarin.Forms;

namespace Hermes.Forms
{
    public sealed partial class ImportInterestsPage : HermesPage
    {
        private static readonly string Tag = Log.CreateLogTag(typeof(ImportInterestsPage));

        /// <summary>
        /// Bindable page state. The page is its own BindingContext, so the XAML can bind to
        /// Progress, ProgressText and the flags below.
        /// </summary>
        public static readonly BindableProperty ProgressProperty =
            BindableProperty.Create(nameof(Progress), typeof(double), typeof(ImportInterestsPage), 0.0,
                BindingMode.OneWayToSource);

        public double Progress
        {
            get { return GetValue<double>(ProgressProperty); }
            set { SetValue(ProgressProperty, value); }
        }

        public static readonly BindableProperty ProgressTextProperty =
            BindableProperty.Create(nameof(ProgressText), typeof(string), typeof(ImportInterestsPage), string.Empty,
                BindingMode.OneWayToSource);

        public string ProgressText
        {
            get { return GetValue<string>(ProgressTextProperty); }
            set { SetValue(ProgressTextProperty, value); }
        }

        public static readonly BindableProperty IsImportingProperty =
            BindableProperty.Create(nameof(IsImporting), typeof(bool), typeof(ImportInterestsPage), false,
                BindingMode.OneWayToSource);

        public bool IsImporting
        {
            get { return GetValue<bool>(IsImportingProperty); }
            set { SetValue(IsImportingProperty, value); }
        }

        public static readonly BindableProperty IsSelectingTopicsProperty =
            BindableProperty.Create(nameof(IsSelectingTopics), typeof(bool), typeof(ImportInterestsPage), false,
                BindingMode.OneWayToSource);

        public bool IsSelectingTopics
        {
            get { return GetValue<bool>(IsSelectingTopicsProperty); }
            set { SetValue(IsSelectingTopicsProperty, value); }
        }

        public static readonly BindableProperty IsConnectedProperty =
            BindableProperty.Create(nameof(IsConnected), typeof(bool), typeof(ImportInterestsPage), false,
                BindingMode.OneWayToSource);

        public bool IsConnected
        {
            get { return GetValue<bool>(IsConnectedProperty); }
            set { SetValue(IsConnectedProperty, value); }
        }

        private Regex InvalidFileExtensionRegex = new Regex($@"\.({string.Join("|", InvalidFileExtensions)})$",
            RegexOptions.IgnoreCase);

        /// <summary>
        /// Matched only against the URI host, so any host ending in a listed domain is rejected;
        /// for example "m.facebook.com" fails.
        /// </summary>
        private Regex InvalidHostDomainRegex = new Regex($@"({string.Join("|", InvalidHostDomains)})$",
            RegexOptions.IgnoreCase);

        private static string[] InvalidFileExtensions = new string[]
        {
            "jpg",
            "jpeg",
            "png",
            "gif"
        };

        private static string[] InvalidHostDomains = new string[]
        {
            "facebook.com",
            "twitter.com",
            "youtube.com",
            "youtu.be",
            "instagram.com"
        };

        private HermesClient HermesClient;
        private FacebookClient FacebookClient;
        private TwitterClient TwitterClient;
        private ValtaNor.Xamarin.Forms.FacebookLoginSettings FacebookLoginSettings;
        /// <summary>
        /// Counts Facebook login attempts since the last success. OnFacebookProfile resets it to 0
        /// on success. While it is 0, a tap may reuse the stored token, and a missing permission
        /// triggers one real login.
        /// </summary>
        private int FacebookConnectAttempt;
        /// <summary>
        /// Account name sent with StartTopicImport: the Twitter screen_name or the Facebook profile
        /// name.
        /// </summary>
        private string DebugId;
        /// <summary>
        /// Ensures GetTopicImportState runs once per appearance cycle instead of on every
        /// OnAppearing.
        /// </summary>
        private bool IsInitialStateChecked;

        /// <summary>
        /// Progress value reached by the last animation; it is the start point for the next one.
        /// </summary>
        private double LatestProgress;
        private const string ProgressAnimationTag = "ProgressAnimationTag";

        /// <summary>
        /// Wires the event chains of both social clients. Each one ends in
        /// OnTwitterUserTimelineLinks or OnFacebookPostedLinks.
        /// </summary>
        public ImportInterestsPage(HermesClient hermesClient)
        {
            InitializeComponent();
            this.BindingContext = this;

            OnLanguageChange();

            HermesClient = hermesClient;

            FacebookClient = new FacebookClient();
            FacebookClient.GetPostedLinksSuccess += OnFacebookPostedLinks;
            FacebookClient.GetProfileSuccess += OnFacebookProfile;

            TwitterClient = new TwitterClient();
            TwitterClient.GetRequestTokenSuccess += OnTwitterRequestToken;
            TwitterClient.GetAccessTokenSuccess += OnTwitterAccessToken;
            TwitterClient.VerifyCredentialsSuccess += OnTwitterProfile;
            TwitterClient.GetUserTimelineLinksSuccess += OnTwitterUserTimelineLinks;

            // Skips the login view only when the app's stored external token came from Facebook
            // and no connect attempt has been made yet. Otherwise it runs a fresh login.
            FacebookImportButton.AddTapHandler((s, e) =>
            {
                if (Settings.ExternalTokenProvider == HConstants.FacebookProvider && FacebookConnectAttempt == 0)
                {
                    FacebookClient.AccessToken = Settings.ExternalToken;
                    OnConnectedToFacebook();
                }
                else
                {
                    ConnectWithFacebook();
                }
            });
            TwitterImportButton.AddTapHandler((s, e) => ConnectWithTwitter());
            // Toggles every topic button on, then re-checks the selection so the Submit button
            // becomes enabled.
            SelectAllButton.ClickedCustom += (sender, e) =>
            {
                foreach (var child in TopicsPanel.Children.OfType<TopicToggleButton>())
                {
                    child.IsToggled = true;
                }

                UpdateSubmitButton();
            };
            // Sends the raw topic values of the toggled buttons; OnTopicImportCompleted handles
            // the reply.
            SubmitButton.ClickedCustom += (sender, e) =>
            {
                var topics = GetSelectedTopics();
                HermesClient.CompleteTopicImport(topics).Forget();
            };

            Setup();
        }

        protected override void OnLanguageChange(string oldValue = null, string newValue = null)
        {
            Log.Debug(Tag, $"OnLanguageChange with oldValue={oldValue}, newValue={newValue}");

            Title = AppResources.ImportInterestsPageTitle;
            TitleLabel.Text = AppResources.ImportInterestsPageTitle;
            ImportExplanation.Text = AppResources.TopicImportExplanation;
            FacebookImportButton.Text = AppResources.FacebookImport;
            TwitterImportButton.Text = AppResources.TwitterImport;
            SelectAllButton.Text = AppResources.SelectAll;
            SubmitButton.Text = AppResources.Save;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Each subscription here has a matching removal in OnDisappearing, so handlers are not
            // added twice when the page appears again.
            HermesClient.TopicImportStartSuccess += OnTopicImportStarted;
            HermesClient.TopicImportStateSuccess += OnTopicImportState;
            HermesClient.TopicImportCompleteSuccess += OnTopicImportCompleted;

            Reset();

            // The server is asked once per page instance, and again after the page left a running
            // import. Its answer may resume a running import or show a finished one.
            if (!IsInitialStateChecked)
            {
                IsInitialStateChecked = true;
                HermesClient.GetTopicImportState().Forget();
            }
        }

        protected override void OnDisappearing()
        {
            // Stops the polling timer, whose callback keeps running only while IsImporting is
            // true. A running import is asked for again when the page appears, which resumes it.
            if (IsImporting)
            {
                IsInitialStateChecked = false;
            }
            SetImporting(isImporting: false);

            HermesClient.TopicImportStartSuccess -= OnTopicImportStarted;
            HermesClient.TopicImportStateSuccess -= OnTopicImportState;
            HermesClient.TopicImportCompleteSuccess -= OnTopicImportCompleted;

            base.OnDisappearing();
        }

        /// <summary>
        /// Hides feedback and warnings and clears the connected and selecting flags. It runs on
        /// appearing and before each new connect.
        /// </summary>
        private void Reset()
        {
            FeedbackPanel.IsVisible = false;
            PermissionWarning.IsVisible = false;
            IsConnected = false;
            IsSelectingTopics = false;
        }

        /// <summary>
        /// A link passes only if it is non-empty, does not end in an image extension, and its host
        /// is not a listed domain. Both the Twitter and Facebook link collectors use it as a
        /// filter.
        /// </summary>
        private bool IsValidLink(string link)
        {
            return !string.IsNullOrEmpty(link) &&
                !InvalidFileExtensionRegex.IsMatch(link) &&
                !InvalidHostDomainRegex.IsMatch(new Uri(link).Host);
        }

        /// <summary>
        /// Starts the Twitter flow: request token, then login page, then access token, then
        /// credentials, then timeline links.
        /// </summary>
        private void ConnectWithTwitter()
        {
            Reset();
            TwitterClient.RequestToken().Forget();
        }

        /// <summary>
        /// Shows the login page modally. Its Redirected callback exchanges the token and verifier
        /// for an access token, which leads to OnTwitterAccessToken.
        /// </summary>
        private void OnTwitterRequestToken(string oauthToken, string oauthTokenSecret)
        {
            Log.Debug(Tag, $"OnTwitterRequestToken with oauthToken={oauthToken}");

            var page = new TwitterLoginPage(oauthToken);
            page.Redirected += (token, verifier) => TwitterClient.GetAccessToken(token, verifier).Forget();
            Navigation.PushModalAsync(new TelralorIconNavigationPage(page));
        }

        /// <summary>
        /// Once the access token arrives, verifies the credentials; the resulting profile lands in
        /// OnTwitterProfile.
        /// </summary>
        private void OnTwitterAccessToken(TwitterAccessTokenResponse response)
        {
            Log.Debug(Tag, "OnTwitterAccessToken");

            TwitterClient.VerifyCredentials().Forget();
        }

        /// <summary>
        /// Shows the profile with a fade-in, then starts collecting links.
        /// </summary>
        private void OnTwitterProfile(TwitterProfile profile)
        {
            Log.Debug(Tag, $"OnTwitterProfile with profile={profile}");

            DebugId = profile.screen_name;
            ProfileView.SetProfile(HConstants.TwitterProvider, profile.name, profile.profile_image_url_https);
            ProfileView.Opacity = 0;
            ProfileView.FadeTo(1, Constants.FastAnimationDurationMillis);
            IsConnected = true;

            FeedbackPanel.IsVisible = true;
            Feedback.Text = AppResources.TopicImportStepLinkSearch;

            // Up to 100 links over at most 7 timeline calls, keeping only links that pass IsValidLink.
            TwitterClient.GetUserTimelineLinks(collectMax: 100, callMax: 7, isValidLink: IsValidLink).Forget();
        }

        /// <summary>
        /// Starts the server import only when at least one valid link was found; otherwise it shows
        /// the no-result text.
        /// </summary>
        private void OnTwitterUserTimelineLinks(string[] links)
        {
            if (links != null && links.Any())
            {
                HermesClient.StartTopicImport(HConstants.TwitterProvider, DebugId, links.ToArray()).Forget();
            }
            else
            {
                Feedback.Text = AppResources.TopicImportAnalysisNoResult;
            }
        }

        /// <summary>
        /// Each call adds one attempt. OnFacebookProfile uses this count to avoid calling this
        /// method again after a failure.
        /// </summary>
        private void ConnectWithFacebook()
        {
            Log.Debug(Tag, $"ConnectWithFacebook");

            // Raising the count before the login means a profile that still lacks the permission
            // shows the warning instead of looping.
            FacebookConnectAttempt++;

            Reset();

            // Make sure there is only one registration.
            if (FacebookLoginSettings != null)
            {
                FacebookLoginSettings.Completed -= OnFacebookLoginCompleted;
                FacebookLoginSettings.Canceled -= OnLoginCanceled;
            }

            FacebookLoginSettings = new ValtaNor.Xamarin.Forms.FacebookLoginSettings();
            FacebookLoginSettings.ReadPermissions = HConstants.FacebookReadImportPermissions;
            FacebookLoginSettings.Completed += OnFacebookLoginCompleted;
            FacebookLoginSettings.Canceled += OnLoginCanceled;

            DependencyService.Get<IFacebookLogin>().ShowLoginView(FacebookLoginSettings);
        }

        /// <summary>
        /// Stores the new token on the client and then fetches the profile through
        /// OnConnectedToFacebook.
        /// </summary>
        private void OnFacebookLoginCompleted(object sender, string token)
        {
            Log.Debug(Tag, $"OnFacebookLoginCompleted");

            FacebookClient.AccessToken = token;

            // Only a guest user gets the token saved in Settings.
            if (Settings.ExternalTokenProvider == HConstants.GuestProvider)
            {
                Settings.FacebookAccessToken = token;
            }

            OnConnectedToFacebook();
        }

        private void OnLoginCanceled(object sender, EventArgs e)
        {
            Log.Debug(Tag, $"OnLoginCanceled");
        }

        /// <summary>
        /// The requested profile arrives in OnFacebookProfile through the GetProfileSuccess event.
        /// </summary>
        private void OnConnectedToFacebook()
        {
            FacebookClient.GetProfile().Forget();
        }

        /// <summary>
        /// Checks the profile's permissions to decide whether posted links can be read.
        /// </summary>
        private void OnFacebookProfile(FacebookProfile profile)
        {
            Log.Debug(Tag, $"OnFacebookProfile with profile={profile}");

            DebugId = profile.name;

            Device.BeginInvokeOnMainThread(() =>
            {
                var permissions = profile.permissions?.data;
                // Links are read only when "user_posts" is listed with status "granted". A null
                // permissions list counts as not granted.
                if (permissions != null && permissions.Any(p => p.permission == "user_posts" && p.status == "granted"))
                {
                    FacebookConnectAttempt = 0;
                    ProfileView.SetProfile(HConstants.FacebookProvider, profile.name, profile.picture?.data?.url);
                    IsConnected = true;

                    FeedbackPanel.IsVisible = true;
                    Feedback.Text = AppResources.TopicImportStepLinkSearch;

                    FacebookClient.GetPostedLinks(
                        collectMax: 100,
                        callMax: 100,
                        isValidLink: IsValidLink).Forget();
                }
                else
                {
                    // Attempt 0 means the stored token was reused, so this runs one real login.
                    // After that login the count is 1, and a second failure shows the warning.
                    if (FacebookConnectAttempt == 0)
                    {
                        ConnectWithFacebook();
                    }
                    else
                    {
                        PermissionWarning.Text = AppResources.TopicImportFacebookPermissionWarning;
                        PermissionWarning.FadeIn();
                    }
                }
            });
        }

        /// <summary>
        /// Same handling as the Twitter links, but it sends the Facebook provider constant.
        /// </summary>
        private void OnFacebookPostedLinks(string[] links)
        {
            if (links != null && links.Any())
            {
                HermesClient.StartTopicImport(HConstants.FacebookProvider, DebugId, links.ToArray()).Forget();
            }
            else
            {
                Feedback.Text = AppResources.TopicImportAnalysisNoResult;
            }
        }

        /// <summary>
        /// The Facebook and Twitter buttons stay disabled while an import runs, so a second import
        /// cannot start.
        /// </summary>
        private void SetImporting(bool isImporting)
        {
            IsImporting = isImporting;
            FacebookImportButton.IsEnabled = !isImporting;
            TwitterImportButton.IsEnabled = !isImporting;
        }

        /// <summary>
        /// The feedback text shows how many URLs the server accepted, then polling starts.
        /// </summary>
        private void OnTopicImportStarted(string[] urls)
        {
            Feedback.Text = string.Format(AppResources.TopicImportStepLinkAnalysis, urls.Length);
            StartImportProgressTimer();
        }

        /// <summary>
        /// Resets the progress to zero so the first animation starts from 0.
        /// </summary>
        private void StartImportProgressTimer()
        {
            LatestProgress = 0;
            Progress = 0;
            ProgressText = string.Format("{0:P0}", 0);

            SetImporting(isImporting: true);
            // Polls every 1000 ms. Returning IsImporting keeps the timer alive until
            // SetImporting(false) is called from a finished import, a null state or
            // OnDisappearing.
            Device.StartTimer(TimeSpan.FromMilliseconds(1000), () =>
            {
                if (IsImporting)
                {
                    HermesClient.GetTopicImportState().Forget();
                }
                return IsImporting;
            });
        }

        /// <summary>
        /// Handles every state reply: the polls, the first check on appearing, and a re-entry after
        /// the page was left.
        /// </summary>
        private void OnTopicImportState(HermesImportState state)
        {
            if (state == null)
            {
                SetImporting(isImporting: false);
                return;
            }

            // Progress near 1 means the import finished. If the page was importing, it stops and
            // lists the topics. If not, it shows the topics only when there are any.
            if (state.progress.AboutEquals(1))
            {
                // Import has finished
                if (IsImporting)
                {
                    SetImporting(isImporting: false);
                    SetTopics(state.topics);
                }
                else
                {
                    // Import is complete and we're already showing the result,
                    // but we're received this state from a re-entry.
                    if (state.topics.Any())
                    {
                        FeedbackPanel.IsVisible = true;
                        SetTopics(state.topics);
                    }
                }
            }
            else
            {
                // Import is ongoing
                if (!IsImporting)
                {
                    // We're received this state from a re-entry, and there is a
                    // running import job.
                    FeedbackPanel.IsVisible = true;
                    Feedback.Text = AppResources.TopicImportStepLinkAnalysisUnknown;
                    StartImportProgressTimer();
                }
                UpdateOngoingImportProgress(state);
            }
        }

        /// <summary>
        /// Animates from the previous value to the new one. For example, going from 0.2 to 0.5
        /// gives Progress 0.35 halfway through, and the text shows about 35 percent.
        /// </summary>
        private void UpdateOngoingImportProgress(HermesImportState state)
        {
            var start = LatestProgress;
            LatestProgress = state.progress;
            var stop = LatestProgress;

            // The animation runs once for SlowAnimationDurationMillis with cubic easing, and
            // repeat returns false.
            this.Animate(ProgressAnimationTag,
                d =>
                {
                    // Only values of d up to 1 are applied, which keeps Progress between start and
                    // stop.
                    if (d <= 1)
                    {
                        Progress = start + (stop - start) * d;
                        ProgressText = string.Format("{0:P0}", Progress);
                    }
                },
                length: Constants.SlowAnimationDurationMillis,
                easing: Easing.CubicInOut,
                repeat: (() => false));
        }

        /// <summary>
        /// With no topics, only the no-result text is set; the panel and the selecting flag stay as
        /// they were.
        /// </summary>
        private void SetTopics(string[] topics)
        {
            Log.Debug(Tag, $"SetTopics with topics={topics?.Array2String()}");

            var hasTopics = topics != null && topics.Any();

            Feedback.Text = hasTopics ? AppResources.TopicImportAnalysisResultSelection
                : AppResources.TopicImportAnalysisNoResult;
            if (hasTopics)
            {
                // Clearing first prevents duplicate buttons when a re-entry calls this again.
                TopicsPanel.Children.Clear();

                var tint = FormsUtils.GetResource<Color>("ControlTint");
                var padding = FormsUtils.GetResource<Thickness>("SpeechOptionButtonPadding");
                var fontSize = FormsUtils.GetResource<double>("ChatFontSize");

                // Each raw topic is paired with its display text, and the buttons are sorted by
                // that text. The button keeps the raw value for GetSelectedTopics.
                foreach (var tuple in topics.Select(t => new Tuple<string, string>(t, ChatPage.GetTopicForDisplay(t)))
                    .OrderBy(tt => tt.Item2))
                {
                    var button = new TopicToggleButton()
                    {
                        Topic = tuple.Item1,
                        Text = tuple.Item2,
                        Tint = tint,
                        Padding = padding,
                        FontSize = fontSize
                    };
                    // Every toggle re-checks whether any topic is selected.
                    button.ClickedCustom += (sender, e) =>
                    {
                        UpdateSubmitButton();
                    };
                    TopicsPanel.Children.Add(button);
                }

                // The user needs to select at least one topic to enable the Submit button.
                SubmitButton.IsEnabled = false;

                IsSelectingTopics = true;
            }
        }

        /// <summary>
        /// Submit is enabled exactly when at least one topic button is toggled.
        /// </summary>
        private void UpdateSubmitButton()
        {
            SubmitButton.IsEnabled = GetSelectedTopics().Any();
        }

        /// <summary>
        /// Returns the raw Topic values, not the display text. The result is empty when nothing is
        /// toggled.
        /// </summary>
        private string[] GetSelectedTopics()
        {
            return TopicsPanel.Children.OfType<TopicToggleButton>()
                .Where(ttb => ttb.IsToggled)
                .Select(ttb => ttb.Topic)
                .ToArray();
        }

        /// <summary>
        /// Shows the completion text and hides topic selection after CompleteTopicImport succeeds.
        /// </summary>
        private void OnTopicImportCompleted()
        {
            Feedback.Text = AppResources.TopicImportComplete;
            IsSelectingTopics = false;
        }
    }
}
