/*
 * A grid that shows the home title (newsfeed or chat, depending on a setting) and two buttons
 * opening the bookmarks and settings pages. Pages are built lazily, and which page instance is
 * shown and kept is left to the Navigating event, which receives the current page plus a factory
 * and returns the page to store. Setup and Clean forward to the pages that already exist and
 * subscribe or unsubscribe the settings-change handler, so they should be called in pairs. The
 * settings page's ManuallyConnected and Navigating events are relayed outward.
 */
using ValtaNor.Core;
using ValtaNor.Xamarin.Forms;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Hermes.Forms
{
    public partial class ChatNavigationBar : Grid
    {
        private BookmarksPage bookmarksPage;

        private SettingsPage settingsPage;

        private BookmarksPage BookmarksPage
        {
            // Creates the page on first read; a null stored page, such as after a navigation with
            // no Navigating handler, is rebuilt here.
            get => bookmarksPage ?? (bookmarksPage = InitBookmarksPage());
            set => bookmarksPage = value;
        }

        private SettingsPage SettingsPage
        {
            get => settingsPage ?? (settingsPage = InitSettingsPage());
            set => settingsPage = value;
        }

        public delegate void ManuallyConnectedHandler();

        public delegate HermesPage NavigatingHandler(HermesPage page, Func<HermesPage> lazyInit);

        public event NavigatingHandler Navigating;
        public event ManuallyConnectedHandler ManuallyConnected;

        public static readonly BindableProperty IsAuthenticatedProperty = BindableProperty.Create("IsAuthenticated",
            typeof(bool), typeof(ChatPage), default(bool), BindingMode.OneWay);

        public bool IsAuthenticated
        {
            get => (bool)GetValue(IsAuthenticatedProperty);
            set => SetValue(IsAuthenticatedProperty, value);
        }

        public HermesClient HermesClient { get; set; }

        public AccountConnector AccountConnector { get; set; }

        public ChatNavigationBar()
        {
            InitializeComponent();
            OnLanguageChange();

            // On iOS the bookmarks button is placed in the left action panel.
            if (Device.RuntimePlatform == Device.iOS)
            {
                LeftNavBarActionPanel.Children.Add(BookmarksButton);
            }

            BookmarksButton.ClickedCustom += (s, e) => GoToBookmarksPage();
            SettingsButton.ClickedCustom += (s, e) => GoToSettingsPage();

            BookmarksButton.BindingContext = this;
            SettingsButton.BindingContext = this;
        }

        public void Setup()
        {
            // Null-conditional on the fields rather than the properties, so pages not yet created
            // are not built just to be set up.
            bookmarksPage?.Setup();
            settingsPage?.Setup();
            Settings.Changed += OnSettingsChanged;
        }

        public void Clean()
        {
            bookmarksPage?.Clean();
            settingsPage?.Clean();
            Settings.Changed -= OnSettingsChanged;
        }

        public void OnLanguageChange(string oldValue = null, string newValue = null)
        {
            UpdateTitle().Forget();
        }

        private void OnSettingsChanged(string key, object oldValue, object newValue)
        {
            if (key == Settings.IsHomeViewNewsfeedKey)
            {
                UpdateTitle().Forget();
            }
        }

        private async Task UpdateTitle()
        {
            // The fade-out is skipped when the title is still empty, as on the first call from the
            // constructor.
            if (Device.RuntimePlatform == Device.iOS && !string.IsNullOrEmpty(NavBarTitle.Text))
            {
                await NavBarTitle.FadeOut(Constants.FastAnimationDurationMillis);
            }

            NavBarTitle.Text = Settings.IsHomeViewNewsfeed ? AppResources.NewsfeedPageTitle : AppResources.ChatPageTitle;

            if (Device.RuntimePlatform == Device.iOS)
            {
                // Not awaited, so the method completes before the fade-in finishes.
                NavBarTitle.FadeIn(Constants.FastAnimationDurationMillis);
            }
        }

        private void GoToBookmarksPage()
        {
            // The handler may return the given page or call InitBookmarksPage; if no handler is
            // attached, the stored page becomes null.
            BookmarksPage = Navigating?.Invoke(BookmarksPage, InitBookmarksPage) as BookmarksPage;
        }

        private void GoToSettingsPage()
        {
            SettingsPage = Navigating?.Invoke(SettingsPage, InitSettingsPage) as SettingsPage;
        }

        private BookmarksPage InitBookmarksPage()
        {
            var page = new BookmarksPage(HermesClient);
            // When replacing an existing page, its loaded article items are carried to the new one
            // before the old one is cleaned.
            if (bookmarksPage != null)
            {
                page.LoadedArticleItems = bookmarksPage.LoadedArticleItems;
                bookmarksPage.Clean();
            }
            return page;
        }

        private SettingsPage InitSettingsPage()
        {
            var page = new SettingsPage(HermesClient, AccountConnector);
            if (settingsPage != null)
            {
                // Detaches the old page first so it stops relaying connection and navigation
                // events through this bar.
                settingsPage.ManuallyConnected -= OnManuallyConnectedThroughSettings;
                settingsPage.Navigating -= OnSettingsNavigation;
                settingsPage.Clean();
            }
            page.ManuallyConnected += OnManuallyConnectedThroughSettings;
            page.Navigating += OnSettingsNavigation;
            return page;
        }

        public void RegisterLoadedArticleItem(ArticleItem article)
        {
            // Reads through the property, so registering an article creates the bookmarks page if
            // it does not exist yet.
            BookmarksPage.RegisterLoadedArticleItem(article);
        }

        private void OnManuallyConnectedThroughSettings()
        {
            ManuallyConnected?.Invoke();
        }

        private HermesPage OnSettingsNavigation(HermesPage page, Func<HermesPage> lazyInit)
        {
            // Settings navigation is passed to this bar's own Navigating subscribers; with none,
            // null is returned.
            return Navigating?.Invoke(page, lazyInit);
        }
    }
}
