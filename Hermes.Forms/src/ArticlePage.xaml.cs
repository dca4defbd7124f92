/*
 * Shows one article in two stacked web views: one loads the live page, and the other shows a
 * reader-mode copy built from that page's rendered HTML. When the live view finishes loading, its
 * HTML is put into an embedded template and loaded into the reader view. The reader view is then
 * polled until its script reports whether the content was readable. The two views swap roles when
 * the user follows a link from the reader view, or when the live view bounces back to the local
 * reader page. A counter of completed navigations is captured by every async check, so that
 * results from an older page are dropped. Scrolling drives a four-state fullscreen animation that
 * hides or shows the action bar, the reader toggle and the system bars.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using ValtaNor.Core;
using ValtaNor.Xamarin.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Hermes.Forms
{
    public sealed partial class ArticlePage : HermesPage
    {
        private static readonly string Tag = Log.CreateLogTag(typeof(ArticlePage));
        /// <summary>
        /// Shared by every page and used only to jitter the progress-bar steps.
        /// </summary>
        private static Random Rnd = new Random();

        private const string JavascriptGetHtml = "document.documentElement.outerHTML";
        /// <summary>
        /// Delay before the live page's HTML is read again while looking for readable content.
        /// </summary>
        private const int OriginalPageReadabilityCheckIntervalMillis = 1000;
        /// <summary>
        /// Delay between polls of the reader page's readability flag.
        /// </summary>
        private const int ReaderModePageReadabilityCheckIntervalMillis = 200;
        /// <summary>
        /// Window, counted from the first readability check, during which a "not readable" result
        /// still triggers another read of the live page.
        /// </summary>
        private const int OriginalPageReadabilityCheckAttemptDurationMillis = 10000;
        /// <summary>
        /// Cap for retries after unrecognised readability results; see the default case in
        /// CheckReaderModePageReadability.
        /// </summary>
        private const int ReaderModePageReadabilityCheckMaxAttempts = 3;
        /// <summary>
        /// Scroll distance, in one direction, that must build up before the controls are hidden or
        /// shown.
        /// </summary>
        private const double ScrollDeltaThreshold = 20;
        private const string FullscreenAnimationTag = "FullscreenAnimationTag";
        private const int ActionBarHeight = 60;
        private const int FullscreenAnimationDurationMillis = 250;
        /// <summary>
        /// Within this distance of the top or bottom of the content, the controls are always shown.
        /// </summary>
        private const double EdgeMarginForControlVisibility = 10;

        public static readonly BindableProperty IsReaderModeAvailableProperty = BindableProperty.Create("IsReaderModeAvailable", typeof(bool), typeof(ArticlePage), default(bool), BindingMode.OneWay);
        public static readonly BindableProperty IsReaderModeEnabledProperty = BindableProperty.Create("IsReaderModeEnabled", typeof(bool), typeof(ArticlePage), default(bool), BindingMode.OneWay);

        /// <summary>
        /// Both readability paths are gated on this flag, which is read once per page from the
        /// platform web view.
        /// </summary>
        private bool IsReaderModeSupported = DependencyService.Get<IWebViewSupport>().SupportTemplateLiterals();

        public ArticleItem Item { get; private set; }

        private bool IsNavigating;
        private bool IsAnimatingProgress;

        /// <summary>
        /// True while the reader page's readability poll should go on.
        /// </summary>
        private bool NeedReadabilityResult;
        /// <summary>
        /// Copied from the auto-reader setting for each article, and cleared once the user turns
        /// reader mode off, so the next readable page does not switch on its own.
        /// </summary>
        private bool IsSessionAutoReaderMode;
        /// <summary>
        /// Set when SetArticle finds the same article already loaded on Android; OnAppearing then
        /// restores the saved scroll offsets.
        /// </summary>
        private bool ShouldRestoreScroll;
        /// <summary>
        /// These two fields trade instances in SwapWebViews, so either XAML web view can hold
        /// either role.
        /// </summary>
        private HermesWebView OriginalWebView;
        private HermesWebView ReaderWebView;
        /// <summary>
        /// Last http(s) URL each view started to navigate to; equal values, combined with a file
        /// URL in OnOriginalNavigated, mark a bounce back to the reader page.
        /// </summary>
        private string LastOriginalNavigatingUrl;
        private string LastReaderNavigatingUrl;
        /// <summary>
        /// URL that the current readability attempt belongs to; a delayed live-page read for any
        /// other URL is ignored.
        /// </summary>
        private string TriggerUrl;
        private string ReaderModeBaseUrl;
        private double OriginalWebViewLastScrollY;
        private double ReaderWebViewLastScrollY;
        /// <summary>
        /// Scroll distance built up in the current direction for each view; it restarts when the
        /// direction changes.
        /// </summary>
        private double OriginalWebViewScrollDelta;
        private double ReaderWebViewScrollDelta;
        /// <summary>
        /// Time of the first HTML read for the current page, which starts the retry window for "not
        /// readable" results.
        /// </summary>
        private DateTime? FirstReadabilityCheck;
        private int ReaderModePageReadabilityCheckAttempt;
        /// <summary>
        /// Incremented on every completed live-view navigation; async callbacks compare it with the
        /// value they captured to discard stale work.
        /// </summary>
        private int NavContext;

        /// <summary>
        /// Loaded lazily by ReaderModeTemplateHtml and kept for the life of the process.
        /// </summary>
        private static string readerModeTemplateHtml;

        private Button[] ActionButtons;

        private FullscreenState FullscreenState;

        /// <summary>
        /// Row indexes must match the grid in the XAML: row 2 holds the divider and row 3 the
        /// action bar.
        /// </summary>
        private RowDefinition ActionBarDividerBarRow => MainGrid.RowDefinitions[2];
        private RowDefinition ActionBarRow => MainGrid.RowDefinitions[3];

        public bool IsReaderModeAvailable
        {
            get => this.GetValue<bool>(IsReaderModeAvailableProperty);
            set => SetValue(IsReaderModeAvailableProperty, value);
        }

        public bool IsReaderModeEnabled
        {
            get => this.GetValue<bool>(IsReaderModeEnabledProperty);
            set => SetValue(IsReaderModeEnabledProperty, value);
        }

        private static string ReaderModeTemplateHtml
        {
            get
            {
                // The embedded resource is read on first access only; later pages reuse the cached
                // string.
                if (readerModeTemplateHtml == null)
                {
                    using (var stream = typeof(ArticlePage).GetTypeInfo().Assembly
                        .GetManifestResourceStream("Hermes.Forms.Resources.page.htm"))
                    using (var reader = new StreamReader(stream))
                        readerModeTemplateHtml = reader.ReadToEnd();
                }

                return readerModeTemplateHtml;
            }
        }

        public ArticlePage()
        {
            InitializeComponent();
            // The page is its own binding context, so XAML can bind to IsReaderModeAvailable and
            // IsReaderModeEnabled.
            BindingContext = this;

            OnLanguageChange();

            ActionButtons = new[] { BackButton, ShareButton, BookmarkButton, LikeButton, DislikeButton };

            Padding = new Thickness(0, SafeArea.Instance.Top, 0, 0);

            ShowWindowDecor(true);

            QuickShareView.Init();
            QuickShareView.AppSelected += OnAppShare;
            QuickShareView.RegularShareSelected += OnRegularShare;
            Overlay.AddTapHandler((s, e) => HideQuickShareView());

            ToggleReaderModeButton.ClickedCustom += (s, e) => ToggleReaderMode();
            BackButton.ClickedCustom += (s, e) => GoBack();
            ShareButton.ClickedCustom += (s, e) => Share();
            // The bookmark, like and dislike handlers go through Item, so they need SetArticle to
            // have run first.
            BookmarkButton.ClickedCustom += (s, e) => Item.ToggleBookmark(ActionOrigin.ArticlePage);
            LikeButton.ClickedCustom += (s, e) => Item.ToggleLike();
            DislikeButton.ClickedCustom += (s, e) => Item.ToggleDislike();

            // Starting roles: AWebView shows the live page and BWebView the reader page, until a
            // swap.
            OriginalWebView = AWebView;
            ReaderWebView = BWebView;

            ReaderModeBaseUrl = DependencyService.Get<IFileHelper>().GetBaseUrl();

            NavigationPage.SetHasNavigationBar(this, false);

            Setup();
        }

        public override bool HasNavigationBar()
        {
            return false; // will use custom navigation bar
        }

        protected override void OnLanguageChange(string oldValue = null, string newValue = null)
        {
            Log.Debug(Tag, $"OnLanguageChange with oldValue={oldValue}, newValue={newValue}");

            QuickShareView.Init();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Only set when SetArticle skipped reloading, so the views keep the content these
            // offsets belong to.
            if (ShouldRestoreScroll)
            {
                OriginalWebView.ScrollTo(0, OriginalWebViewLastScrollY);
                ReaderWebView.ScrollTo(0, ReaderWebViewLastScrollY);
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            HideQuickShareView();
            ShowWindowDecor(true);

            // Also stops the progress timer, which ends itself on its next tick once IsNavigating
            // is false.
            IsNavigating = false;
        }

        private void GoBack()
        {
            try {
                Navigation.PopAsync();
            } catch (Exception ex) {
                Log.Warn(Tag, "failed to pop page, ex=" + ex);
            }
        }

        public void SetArticle(ArticleItem item)
        {
            Log.Debug(Tag, $"SetArticle with item={item}");

            // On Android, reopening the same article keeps the loaded views and only flags a
            // scroll restore. The reader side counts as unchanged when reader mode was never
            // available, or when its source is still HTML on the reader base URL. Item and its
            // bindings are left unchanged on this path.
            if (Device.RuntimePlatform == Device.Android)
            {
                var originalWebSource = OriginalWebView.Source as UrlWebViewSource;
                var sameOriginalSource = originalWebSource != null &&
                                         originalWebSource.Url == item.Article.url;
                var sameReaderSource = !IsReaderModeAvailable ||
                                       ReaderWebView.Source is HtmlWebViewSource readerWebSource &&
                                       readerWebSource.BaseUrl == ReaderModeBaseUrl;

                if (sameOriginalSource && sameReaderSource)
                {
                    ShouldRestoreScroll = true;

                    return;
                }
            }

            Item = item;
            BookmarkButton.BindingContext = Item;
            LikeButton.BindingContext = Item;
            DislikeButton.BindingContext = Item;
            ShouldRestoreScroll = false;

            // State for a new article: the auto-reader choice is read again and the stored
            // navigation URLs are cleared, so an earlier article cannot look like a bounce.
            IsSessionAutoReaderMode = Settings.AutoReaderMode;
            LastOriginalNavigatingUrl = null;
            LastReaderNavigatingUrl = null;

            var url = Item?.Article?.url;

            ResetReaderMode(url);

            // Called by hand before Source is set, so the progress bar starts and
            // LastOriginalNavigatingUrl is recorded for the first load.
            OnOriginalNavigating(OriginalWebView,
                new WebNavigatingEventArgs(WebNavigationEvent.NewPage, null, url));
            OriginalWebView.Source = url;
            // Clears the reader view with the bare template until real content is inserted.
            LoadReaderWebViewHtml(ReaderModeTemplateHtml);

            CheckPageExists(Item).Forget();

            ShowControls();

            // The first readability attempt starts from here when auto reader mode is on;
            // otherwise it waits for OnOriginalNavigated. Canned responses never get reader mode.
            if (IsReaderModeSupported && IsSessionAutoReaderMode && !Item.Article.IsCannedResponse())
            {
                CheckOriginalPageReadability(url, NavContext).Forget();
            }
        }

        private static bool IsNotFound(HttpResponseMessage resp)
        {
            // Only 404 and 410 count as a missing page; any other status, errors included, leaves
            // the article alone.
            return resp.StatusCode == HttpStatusCode.NotFound || resp.StatusCode == HttpStatusCode.Gone;
        }

        private async Task CheckPageExists(ArticleItem item)
        {
            using (var client = new HttpClient())
            {
                var url = item.Article.url;

                try
                {
                    // HEAD is tried first because it is cheap; a GET confirms before anything is
                    // deleted, since some servers answer HEAD differently from GET.
                    var headResp = await client.SendAsync(new HttpRequestMessage(HttpMethod.Head, url));
                    if (IsNotFound(headResp))
                    {
                        Log.Debug(Tag, $"HEAD not found with url={url}");

                        var contentResp = await client.SendAsync(new HttpRequestMessage(HttpMethod.Get, url));
                        if (IsNotFound(contentResp))
                        {
                            Log.Warn(Tag, $"GET not found with url={url}");

                            // Once both requests report the page missing, the item is removed on
                            // the server, the user is told, and the page closes.
                            item.DeleteOnServer();

                            await DisplayAlert(AppResources.PageNotFoundDialogTitle,
                                AppResources.PageNotFoundDialogMessage, AppResources.OK);

                            GoBack();
                        }
                    }
                }
                catch (HttpRequestException e)
                {
                    Log.Warn(Tag, $"Failed to check page exists with url={url}, exception={e}");
                }
            }
        }

        private void OnOriginalNavigating(object sender, WebNavigatingEventArgs e)
        {
            var url = e?.Url;

            // Non-web schemes, such as the local reader page's file URL, neither count as
            // navigations nor move the progress bar.
            if (url == null || !url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                return;

            Log.Debug(Tag, "OnOriginalNavigating with url=" + url);

            LastOriginalNavigatingUrl = url;

            // A fake progress animation runs only while reader mode is unavailable; the
            // IsAnimatingProgress guard stops a second timer from starting for a later navigation.
            if (!IsReaderModeAvailable)
            {
                IsNavigating = true;

                ProgressBar.FadeTo(1, Constants.FastAnimationDurationMillis);

                if (!IsAnimatingProgress)
                {
                    IsAnimatingProgress = true;

                    Device.StartTimer(TimeSpan.FromMilliseconds(300), () =>
                    {
                        // Each 300 ms tick adds a random share, up to 6%, of the remaining
                        // distance, and at least 0.01. Example: at 0.5 with a random value of 50,
                        // the step is 0.5 × 0.06 × 0.5 = 0.015, giving 0.515. As progress nears 1
                        // the step shrinks to the 0.01 floor, so 0.99 is reached in bounded time.
                        ProgressBar.Progress += Math.Max(0.01, (1 - ProgressBar.Progress) * 0.06 * Rnd.Next(100) / 100);

                        if (ProgressBar.Progress > 0.99)
                        {
                            IsNavigating = false;
                            ProgressBar.FadeTo(0, Constants.SlowAnimationDurationMillis);
                        }
                        else if (FullscreenState == FullscreenState.Hiding || FullscreenState == FullscreenState.Hidden)
                        {
                            ProgressBar.FadeTo(0, 250);
                        }

                        // Returning true keeps the Device timer running; false ends it and allows
                        // a new one.
                        if (IsNavigating) return true;

                        IsAnimatingProgress = false;

                        return false;
                    });
                }
            }
        }

        private void OnOriginalNavigated(object sender, WebNavigatedEventArgs e)
        {
            // Incremented first, so every callback started for an earlier page now sees a
            // different value and exits.
            NavContext++;

            var url = e?.Url;

            Log.Debug(Tag, $"OnOriginalNavigated with result={e?.Result}, navContext={NavContext}, url={url}");

            IsNavigating = false;

            ProgressBar.FadeTo(0, Constants.SlowAnimationDurationMillis);

            // The current WebView will navigate back to the reader web view in the readerable pages
            if (url != null && url.StartsWith("file", StringComparison.OrdinalIgnoreCase) &&
                LastReaderNavigatingUrl == LastOriginalNavigatingUrl)
            {
                Log.Warn(Tag, $"Swap web views following bouncing with url={url}");

                UnregisterReaderWebView();
                UnregisterOriginalWebView();

                SwapWebViews();

                IsReaderModeAvailable = true;
                SetReaderMode(true);

                return;
            }

            if (string.IsNullOrEmpty(url) || !url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return;

            // Each finished live page resets reader state and reads its HTML to try again. Reader
            // mode must be supported, not already on, and the article must not be canned.
            if (IsReaderModeSupported && !IsReaderModeEnabled && !Item.Article.IsCannedResponse())
            {
                ResetReaderMode(url);
                // The context of this navigation, so a later navigation's check drops this HTML.
                var navContext = NavContext;
                OriginalWebView.EvalWithResult(JavascriptGetHtml, html =>
                {
                    FirstReadabilityCheck = DateTime.Now;

                    InitReaderModePage(url, html, navContext);
                });
            }
        }

        private void OnReaderNavigating(object sender, WebNavigatingEventArgs e)
        {
            var url = e?.Url;

            Log.Debug(Tag, $"OnReaderNavigating with url={url}");

            // Only an http(s) link followed inside the reader page passes here; loading the local
            // template is ignored.
            if (url == null || !url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return;

            LastReaderNavigatingUrl = url;

            // The reader view is the one now leaving to the web. It is unhooked, then promoted to
            // live view by the swap. ResetReaderMode then turns reader mode off, which registers
            // the live handlers on it. Finally, the progress bar starts as for any other live
            // navigation.
            UnregisterReaderWebView();

            SwapWebViews();

            ResetReaderMode(url);

            OnOriginalNavigating(OriginalWebView, e);
        }

        private void SwapWebViews()
        {
            // Only the role fields trade places; handlers and visibility are set afterwards by
            // SetReaderMode or the Register/Unregister methods.
            var tmpWebView = ReaderWebView;
            ReaderWebView = OriginalWebView;
            OriginalWebView = tmpWebView;
        }

        private void ResetReaderMode(string url)
        {
            Log.Debug(Tag, $"ResetReaderMode with url={url}");

            TriggerUrl = url;
            // Also hides the toggle button and shows the live view, because SetReaderMode(false)
            // runs at the end.
            ProgressBar.Progress = 0;
            NeedReadabilityResult = false;
            FirstReadabilityCheck = null;
            IsReaderModeAvailable = false;
            ToggleReaderModeButton.IsVisible = false;
            SetReaderMode(false);
        }

        private void SetReaderMode(bool enabled)
        {
            Log.Debug(Tag, $"SetReaderMode with enabled={enabled}");

            // Whichever view goes hidden is unhooked and made input-transparent, so only the
            // visible view gets taps, navigation events and scroll events.
            var fadeOutWebView = enabled ? OriginalWebView : ReaderWebView;
            var fadeInWebView = enabled ? ReaderWebView : OriginalWebView;

            fadeOutWebView.FadeOut(Constants.MediumAnimationDurationMillis).Forget();
            fadeInWebView.FadeTo(1, Constants.MediumAnimationDurationMillis);

            fadeInWebView.IsVisible = true;

            IsReaderModeEnabled = enabled;

            if (enabled)
            {
                UnregisterOriginalWebView();
                RegisterReaderWebView();
            }
            else
            {
                UnregisterReaderWebView();
                RegisterOriginalWebView();
            }
        }

        private void ToggleReaderMode()
        {
            // Turning reader mode off by hand also ends auto mode for this article, so a later
            // readable result does not switch it back on.
            var newValue = !IsReaderModeEnabled;

            if (!newValue)
            {
                IsSessionAutoReaderMode = false;
            }

            SetReaderMode(newValue);
        }

        private void InitReaderModePage(string url, string renderedHtml, int navContext)
        {
            // Stale or empty HTML is dropped: a newer navigation has changed NavContext, or the
            // script returned nothing.
            if (navContext != NavContext || string.IsNullOrEmpty(renderedHtml)) return;

            Log.Debug(Tag, $"InitReaderModePage with navContext={navContext}, url={url}");

            // so we don't mess the JS string template literal which is formatted by the server
            // manualy unescaped according to https://www.w3schools.com/js/js_string_templates.asp
            // Backslashes go first, so the escapes below stay escapes.
            renderedHtml = renderedHtml.Replace("\\", "\\\\");
            renderedHtml = renderedHtml.Replace("`", "\\u0060");
            renderedHtml = renderedHtml.Replace("$", "\\u0024");

            var readerModeHtml = ReaderModeTemplateHtml;
            readerModeHtml = readerModeHtml.Replace("[CONTENT_PLACEHOLDER]", renderedHtml);
            // The URL goes in as it is; only the page content is escaped.
            readerModeHtml = readerModeHtml.Replace("[URL_PLACEHOLDER]", url);

            LoadReaderWebViewHtml(readerModeHtml);

            // Reader poll state restarts, so this template load gets its own set of attempts.
            NeedReadabilityResult = true;
            ReaderModePageReadabilityCheckAttempt = 0;

            CheckReaderModePageReadability(url, navContext).Forget();
        }

        private void LoadReaderWebViewHtml(string htmlString)
        {
            // Combines the theme and font settings into the body classes. Example: dark with serif
            // gives "dark serif", and light without serif gives "light sans-serif".
            var bodyClassPlaceholder = Settings.ReaderModeDark ? "dark" : "light";
            bodyClassPlaceholder += " " + (Settings.ReaderModeSerif ? "serif" : "sans-serif");

            htmlString = htmlString.Replace("[BODY_CLASS_PLACEHOLDER]", bodyClassPlaceholder);

            // The fixed base URL also lets SetArticle recognise the reader view's source on
            // Android.
            ReaderWebView.Source = new HtmlWebViewSource { Html = htmlString, BaseUrl = ReaderModeBaseUrl };
        }

        private async Task CheckOriginalPageReadability(string url, int navContext)
        {
            if (navContext != NavContext) return;

            Log.Debug(Tag, $"CheckOriginalPageReadability with navContext={navContext}, url={url}");

            // Gives the live page a second to finish rendering, since scripts may still be adding
            // content.
            await Task.Delay(OriginalPageReadabilityCheckIntervalMillis);

            // If the user has meanwhile switched to reader mode, there is nothing to detect.
            if (IsReaderModeEnabled) return;

            OriginalWebView.EvalWithResult(JavascriptGetHtml, html =>
            {
                if (navContext != NavContext || string.IsNullOrEmpty(html)) return;

                Log.Debug(Tag,
                    $"CheckOriginalPageReadability/EvalWithResult with navContext={navContext}, url={url}");

                // FirstReadabilityCheck is set only if it is empty, so repeated reads still
                // measure the 10-second window from the first one.
                if (url == TriggerUrl)
                {
                    if (!FirstReadabilityCheck.HasValue) FirstReadabilityCheck = DateTime.Now;

                    InitReaderModePage(url, html, navContext);
                }
            });
        }

        private async Task CheckReaderModePageReadability(string url, int navContext)
        {
            if (navContext != NavContext) return;

            Log.Debug(Tag, $"CheckReaderModePageReadability with navContext={navContext}, url={url}");

            await Task.Delay(ReaderModePageReadabilityCheckIntervalMillis);

            // Reads a global from the reader page's script. "true"/"1" means readable, "false"/"0"
            // means not readable, and any other result means not ready yet.
            ReaderWebView.EvalWithResult("readability_success", result =>
            {
                if (navContext != NavContext) return;

                Log.Debug(Tag,
                    $"OnReaderModePageReadabilityResult with navContext={navContext}, url={url}, result={result}");

                // Counts every result of this poll, so the cap in the default case applies.
                ReaderModePageReadabilityCheckAttempt++;

                switch (result)
                {
                    case "true":
                    case "1":
                        NeedReadabilityResult = false;

                        ProgressBar.FadeTo(0, Constants.SlowAnimationDurationMillis).Forget();

                        // In auto mode reader view turns on at once. Otherwise the toggle fades in
                        // only while the controls are shown; when they are hidden,
                        // AnimateFullscreen reveals it once the controls come back.
                        if (IsSessionAutoReaderMode)
                        {
                            SetReaderMode(true);
                            DelayReaderModeButtonVisibility().Forget();
                        }
                        else if (FullscreenState == FullscreenState.Showing ||
                                 FullscreenState == FullscreenState.Visible)
                        {
                            ToggleReaderModeButton.FadeIn(250);
                        }

                        IsReaderModeAvailable = true;

                        break;

                    case "false":
                    case "0":
                        NeedReadabilityResult = false;

                        // JS may still be running
                        if (FirstReadabilityCheck.HasValue &&
                            (DateTime.Now - FirstReadabilityCheck.Value).TotalMilliseconds <
                            OriginalPageReadabilityCheckAttemptDurationMillis)
                            CheckOriginalPageReadability(url, navContext).Forget();

                        break;

                    default:
                        Log.Warn(Tag, $"Failed to check readability with url={url}, result={result}");

                        // Attempt is incremented before this test, so unrecognised results are
                        // re-polled after attempts 1 to 3, and polling stops after the fourth.
                        NeedReadabilityResult =
                            ReaderModePageReadabilityCheckAttempt <= ReaderModePageReadabilityCheckMaxAttempts;

                        break;
                }

                if (NeedReadabilityResult) CheckReaderModePageReadability(url, navContext).Forget();
            });
        }

        private async Task DelayReaderModeButtonVisibility()
        {
            // Made visible at zero opacity, so the button fades in 300 ms after the reader view
            // starts to fade in, and the controls show with it.
            ToggleReaderModeButton.IsVisible = true;
            ToggleReaderModeButton.Opacity = 0;

            await Task.Delay(300);

            ToggleReaderModeButton.FadeTo(1, 250).Forget();

            ShowControls();
        }

        private void UnregisterOriginalWebView()
        {
            OriginalWebView.Navigating -= OnOriginalNavigating;
            OriginalWebView.Navigated -= OnOriginalNavigated;
            OriginalWebView.Scrolled -= OnWebViewScrolled;
            // Input transparency lets taps fall through to the other view stacked in the same
            // place.
            OriginalWebView.InputTransparent = true;
        }

        private void RegisterOriginalWebView()
        {
            // Unhooking first stops the handlers from being attached twice when this runs more
            // than once.
            UnregisterOriginalWebView();

            OriginalWebView.Navigating += OnOriginalNavigating;
            OriginalWebView.Navigated += OnOriginalNavigated;
            OriginalWebView.Scrolled += OnWebViewScrolled;
            OriginalWebView.InputTransparent = false;
        }

        private void UnregisterReaderWebView()
        {
            // The reader view has no Navigated handler; completed navigations are handled only on
            // the live view.
            ReaderWebView.Navigating -= OnReaderNavigating;
            ReaderWebView.Scrolled -= OnWebViewScrolled;
            ReaderWebView.InputTransparent = true;
        }

        private void RegisterReaderWebView()
        {
            UnregisterReaderWebView();

            ReaderWebView.Navigating += OnReaderNavigating;
            ReaderWebView.Scrolled += OnWebViewScrolled;
            ReaderWebView.InputTransparent = false;
        }

        private void OnWebViewScrolled(object sender, double contentOffsetTop, double contentOffsetBottom,
            double contentHeight)
        {
            double scrollDelta = 0, lastScrollY = 0;

            // Each view keeps its own last offset and built-up delta. The last offset is saved
            // before the edge check, so offsets stay current even near the edges. OnAppearing also
            // uses these offsets to restore scroll.
            if (sender == OriginalWebView)
            {
                scrollDelta = OriginalWebViewScrollDelta;
                lastScrollY = OriginalWebViewLastScrollY;
                OriginalWebViewLastScrollY = contentOffsetTop;
            }
            else if (sender == ReaderWebView)
            {
                scrollDelta = ReaderWebViewScrollDelta;
                lastScrollY = ReaderWebViewLastScrollY;
                ReaderWebViewLastScrollY = contentOffsetTop;
            }

            if (contentOffsetTop < EdgeMarginForControlVisibility ||
                contentOffsetBottom > contentHeight - EdgeMarginForControlVisibility)
            {
                ShowControls();

                return;
            }

            // Example: a built-up delta of 15 and a new step of +10 share a sign, so they add to
            // 25. That is over 20, so the controls hide, unless the top offset is 0. A step of −5
            // changes the sign, so the delta restarts at −5. A zero step always restarts, because
            // Math.Sign(0) is 0.
            var newScrollDelta = contentOffsetTop - lastScrollY;

            scrollDelta = Math.Sign(scrollDelta) != Math.Sign(newScrollDelta)
                ? newScrollDelta
                : scrollDelta + newScrollDelta;

            if (sender == OriginalWebView)
            {
                OriginalWebViewScrollDelta = scrollDelta;
            }
            else if (sender == ReaderWebView)
            {
                ReaderWebViewScrollDelta = scrollDelta;
            }

            // Nothing changes until the built-up distance passes the threshold, and nothing
            // changes at the bottom of the content. Since the absolute delta is over 20, the
            // second branch fires only for deltas under −20.
            if (Math.Abs(scrollDelta) > ScrollDeltaThreshold && contentOffsetBottom < contentHeight)
            {
                if (scrollDelta > ScrollDeltaThreshold && contentOffsetTop > 0)
                {
                    HideControls();
                }
                else if (scrollDelta < ScrollDeltaThreshold)
                {
                    ShowControls();
                }
            }
        }

        private void ShowControls()
        {
            // A running hide animation is cancelled so the show animation can take over mid-way.
            if (FullscreenState == FullscreenState.Hiding)
            {
                this.CancelAnimations();
            }

            // Already Showing or Visible means nothing to do, so repeated scroll events start no
            // new animations.
            if (FullscreenState != FullscreenState.Showing && FullscreenState != FullscreenState.Visible)
            {
                FullscreenState = FullscreenState.Showing;
                AnimateFullscreen(true);
            }
        }

        private void HideControls()
        {
            if (FullscreenState == FullscreenState.Showing)
            {
                this.CancelAnimations();
            }

            if (FullscreenState != FullscreenState.Hiding && FullscreenState != FullscreenState.Hidden)
            {
                FullscreenState = FullscreenState.Hiding;
                AnimateFullscreen(false);
            }
        }

        private void ShowWindowDecor(bool isVisible)
        {
            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    // iOS toggles the native bars; Android asks for low-profile mode when the
                    // decor should be hidden.
                    DependencyService.Get<INativeViewHelper>()?.ShowNativeBars(isVisible);
                    break;
                case Device.Android:
                    DependencyService.Get<INativeViewHelper>()?.SetLowProfile(!isVisible);
                    break;
            }
        }

        private void AnimateFullscreen(bool isShowingControls)
        {
            // On iOS, when the safe-area top differs from the default status bar height, the
            // system bars stay shown and the top padding is not animated.
            var hasFunkyStatusBar = Device.RuntimePlatform == Device.iOS &&
                                    !SafeArea.Instance.Top.AboutEquals(Constants.iOSDefaultStatusBarHeight);

            ShowWindowDecor(isShowingControls || hasFunkyStatusBar);

            // Start values come from the current layout, so an animation that takes over from a
            // cancelled one continues from where it stopped.
            var actionBarBefore = ActionBarRow.Height.Value;
            var statusBarBefore = Padding.Top;

            var actionBarTarget = isShowingControls ? ActionBarHeight : 0D;
            var statusBarTarget = isShowingControls ? SafeArea.Instance.Top : 0;

            if (isShowingControls)
            {
                // Elements that hide are made visible before the animation starts; the finish
                // callback hides them only after a hide animation completes.
                ToggleReaderModeButton.IsVisible |= IsReaderModeAvailable;

                switch (Device.RuntimePlatform)
                {
                    case Device.iOS:
                        ActionBarDividerBarRow.Height = 1;
                        break;
                    case Device.Android:
                        ActionBarDivider.Opacity = 1;
                        ActionBarBackground.IsVisible = true;
                        foreach (var b in ActionButtons) b.IsVisible = true;
                        break;
                }
            }
            else
            {
                ProgressBar.FadeTo(0, FullscreenAnimationDurationMillis);
            }

            this.Animate(FullscreenAnimationTag, d =>
            {
                // d goes from 0 to 1 over 250 ms, one step every 16 ms, and opacity follows d when
                // showing and 1 − d when hiding.
                var newOpacity = isShowingControls ? d : 1 - d;

                switch (Device.RuntimePlatform)
                {
                    case Device.iOS:
                        // Example hiding from 60 to 0: at d = 0.25 the row height is 45, so
                        // buttons get a top margin of 15 and appear to slide down with the bar.
                        var newActionBarHeight = actionBarBefore + (actionBarTarget - actionBarBefore) * d;

                        if (!newActionBarHeight.AboutEquals(ActionBarRow.Height.Value))
                        {
                            ActionBarRow.Height = newActionBarHeight;
                        }

                        var newMargin = new Thickness(0, ActionBarHeight - newActionBarHeight, 0, 0);

                        ToggleReaderModeButton.Opacity = newOpacity;

                        // Squaring makes the buttons fade faster than the toggle: an opacity of
                        // 0.5 becomes 0.25.
                        newOpacity = newOpacity * newOpacity;

                        foreach (var b in ActionButtons)
                        {
                            b.Margin = newMargin;
                            b.Opacity = newOpacity;
                        }

                        if (!statusBarBefore.AboutEquals(statusBarTarget) && !hasFunkyStatusBar)
                        {
                            Padding = new Thickness(0, statusBarBefore + (statusBarTarget - statusBarBefore) * d, 0, 0);
                        }

                        break;
                    case Device.Android:
                        ToggleReaderModeButton.Opacity = newOpacity;
                        ActionBarDivider.Opacity = newOpacity;
                        ActionBarBackground.Opacity = newOpacity;

                        foreach (var b in ActionButtons) b.Opacity = newOpacity;
                        break;
                }
            }, 16, FullscreenAnimationDurationMillis, Easing.Linear, (d, canceled) =>
            {
                // A cancelled animation keeps its Showing or Hiding state, because the method that
                // cancelled it has already set the next state.
                if (!canceled)
                {
                    switch (FullscreenState)
                    {
                        case FullscreenState.Hiding:
                            ToggleReaderModeButton.IsVisible = false;

                            switch (Device.RuntimePlatform)
                            {
                                case Device.iOS:
                                    ActionBarDividerBarRow.Height = 0;
                                    break;
                                case Device.Android:
                                    ActionBarBackground.IsVisible = false;
                                    foreach (var b in ActionButtons) b.IsVisible = false;
                                    break;
                            }

                            FullscreenState = FullscreenState.Hidden;

                            break;
                        case FullscreenState.Showing:
                            FullscreenState = FullscreenState.Visible;

                            break;
                    }
                }
            }, () => false);
        }

        private void Share()
        {
            if (Device.RuntimePlatform == Device.iOS)
            {
                // On iOS the quick-share panel is centred under the share button and kept from
                // going past the left edge. Example: a button at X 200 with width 40 gives an
                // anchor of 220, and a 300-wide panel moves to 70. Other platforms go straight to
                // the system share.
                var shareAnchorX = ShareButton.X + ShareButton.Width / 2;
                QuickShareView.TranslationX = Math.Max(0, shareAnchorX - QuickShareView.WidthRequest / 2);
                QuickShareView.FadeIn(Constants.FastAnimationDurationMillis);
                Overlay.FadeIn(Constants.FastAnimationDurationMillis);
            }
            else
            {
                OnRegularShare();
            }
        }

        private void OnAppShare(string appScheme)
        {
            Log.Debug(Tag, $"OnAppShare with appScheme={appScheme}");

            HideQuickShareView();
            // The app scheme picks the app chosen in the quick-share panel; the regular share
            // passes null instead.
            Item.Share(ShareButton, appScheme);
        }

        private void OnRegularShare()
        {
            HideQuickShareView();
            Item.Share(ShareButton, null);
        }

        private void HideQuickShareView()
        {
            // Both fades return tasks that are not awaited, so hiding does not block the caller;
            // OnDisappearing depends on this.
            Overlay.FadeOut(Constants.FastAnimationDurationMillis).Forget();
            QuickShareView.FadeOut(Constants.FastAnimationDurationMillis).Forget();
        }
    }
}
