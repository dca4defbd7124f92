/*
 * Runs the settings screen. It fills the XAML-defined table sections, adds platform-specific
 * cells, and keeps every localized text in sync through OnLanguageChange. Handlers for the client,
 * the switches and the account connector are attached in OnAppearing and removed in
 * OnDisappearing. The SignInCanceled handler and the cached child pages are bound to the
 * Setup/Clean pair instead. The authentication section is rebuilt only when the signed-out state
 * changes. Child pages are created lazily and passed to the Navigating event together with a
 * factory, and whatever the handler returns becomes the new cached page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using ValtaNor.Core;
using ValtaNor.Xamarin.Forms;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Hermes.Forms
{
    public sealed partial class SettingsPage: HermesPage
    {
        HermesClient HermesClient;
        AccountConnector AccountConnector;
        /// <summary>
        /// Null until the first UpdateAuthenticationSection call, and replaced whenever the
        /// signed-in state flips.
        /// </summary>
        AccountSettingCell AccountSettingCell;
        /// <summary>
        /// Only created on Android, so every other use must check for null.
        /// </summary>
        HourPickerCell NotificationTimePickerCell;
        TextCell SignOutCell;
        /// <summary>
        /// Backing fields for the lazy page properties below; Clean resets them to null so the next
        /// access builds a fresh page.
        /// </summary>
        ReaderModeSettingsPage readerModeSettingsPage;
        ImportInterestsPage importInterestsPage;
        ManageInterestsPage manageInterestsPage;

        static readonly string Tag = Log.CreateLogTag(typeof(SettingsPage));

        public delegate void ManuallyConnectedHandler();
        /// <summary>
        /// The handler receives the current cached page and a factory for a new one, and its return
        /// value replaces the cache.
        /// </summary>
        public delegate HermesPage NavigatingHandler(HermesPage page, Func<HermesPage> lazyInit);

        public event NavigatingHandler Navigating;
        public event ManuallyConnectedHandler ManuallyConnected;

        public SettingsPage(HermesClient hermesClient, AccountConnector accountConnector)
        {
            // Must run first because the XAML-defined sections and cells are used throughout the
            // rest of the constructor.
            InitializeComponent();

            if (Device.RuntimePlatform == Device.Android)
            {
                NotificationTimePickerCell = new HourPickerCell()
                {
                    TextColor = FormsUtils.GetResource<Color>(HermesResourceKeys.TextCellMainColor),
                    MainFontSize = FormsUtils.GetResource<double>(HermesResourceKeys.SettingsCellMainFontSize)
                };

                PreferenceSection.Add(NotificationTimePickerCell);
            }

            // Created once here but only added to the authentication section while the user is
            // signed in.
            SignOutCell = new TextCell
            {
                TextColor = FormsUtils.GetResource<Color>(HermesResourceKeys.WarningRed)
            };

            OnLanguageChange();

            HermesClient = hermesClient;

            // The reader mode cell is dropped when the platform web view cannot run template
            // literals.
            if (!DependencyService.Get<IWebViewSupport>().SupportTemplateLiterals())
            {
                PreferenceSection.Remove(ReaderModeCell);
            }

            AccountConnector = accountConnector;

            LanguageCell.Tapped += OnLanguageCellTapped;
            ReaderModeCell.Tapped += GoToReaderModeSettingsPage;
            // OnSignOutCellTapped returns a Task, so it is wrapped in a lambda and its task is
            // passed to Forget.
            SignOutCell.Tapped += (s, e) => OnSignOutCellTapped().Forget();
            ImportInterestsCell.Tapped += GoToImportInterestsPage;
            ManageInterestsCell.Tapped += GoToManageInterestsPage;

            UpdateLanguageDetail();
            RefreshUserPicture();
            // Setup attaches the SignInCanceled handler that Clean detaches.
            Setup();
        }

        public override void Setup()
        {
            Log.Debug(Tag, "Setup");

            base.Setup();
            
            // Each Setup adds one subscription and each Clean removes one, so the two calls must
            // stay paired or cancel events are handled twice.
            AccountConnector.SignInCanceled += OnSignInCanceled;
        }

        public override void Clean()
        {
            Log.Debug(Tag, "Clean");

            AccountConnector.SignInCanceled -= OnSignInCanceled;

            // Each child page is cleaned and released so the lazy getter builds a new one next
            // time.
            if (readerModeSettingsPage != null)
            {
                readerModeSettingsPage.Clean();
                readerModeSettingsPage = null;
            }
            
            if (importInterestsPage != null)
            {
                importInterestsPage.Clean();
                importInterestsPage = null;
            }

            if (manageInterestsPage != null)
            {
                manageInterestsPage.Clean();
                manageInterestsPage = null;
            }

            base.Clean();
        }

        /// <summary>
        /// Refreshes every localized text. The old and new values are only written to the log.
        /// </summary>
        protected override void OnLanguageChange(string oldValue = null, string newValue = null)
        {
            Log.Debug(Tag, $"OnLanguageChange with oldValue={oldValue}, newValue={newValue}");

            Title = AppResources.SettingsPageTitle;

            // COMMON PREFERENCE

            PreferenceSection.Title = AppResources.PreferenceSection;

            // LANGUAGE

            LanguageCell.Text = AppResources.LanguageCellTitle;
            UpdateLanguageDetail();

            // READER MODE

            ReaderModeCell.Text = AppResources.ReaderModeSettingsCellTitle;


            // COMMON PREFERENCE
            UseExternalBrowserSwitch.Text = AppResources.UseExternalBrowser;
            SendDailyNotificationsSwitch.Text = AppResources.SendDailyNotifications;

            if (NotificationTimePickerCell != null)
            {
                NotificationTimePickerCell.Text = AppResources.DailyNotificationTime;
                // The picker is initialized again every time its text is refreshed.
                NotificationTimePickerCell.InitPicker();
            }

            // AUTHENTICATION

            AuthenticationSection.Title = AppResources.AuthenticationSection;
            SignOutCell.Text = AppResources.SignOut;

            // The cell may still be null when this runs from the constructor.
            AccountSettingCell?.OnLanguageChange();

            // INTEREST

            InterestsSection.Title = AppResources.InterestSection;
            ImportInterestsCell.Text = AppResources.ImportInterestsCellTitle;
            ManageInterestsCell.Text = AppResources.ManageInterestsCellTitle;
        }

        void OnLanguageCellTapped(object sender, EventArgs e)
        {
            // Android shows an action sheet and iOS pushes a selector page. Any other platform
            // does nothing.
            switch (Device.RuntimePlatform)
            {
                case Device.Android:

                    // Entries are sorted by display name (the dictionary value). Tapping one
                    // stores the matching key through SetLanguage.
                    var entries = HConstants
                        .LanguageOptions
                        .OrderBy(kv => kv.Value)
                        .Select(kv =>
                            new MoreMenuEntry(kv.Value, () =>
                            {
                                SetLanguage(kv.Key);
                            })
                        )
                        .ToList();
                    
                    FormsUtils.DisplayActionSheet(AppResources.LanguageDialogTitle, AppResources.Cancel, entries, null, Application.Current.MainPage);
                    break;

                case Device.iOS:
                    // The push is not awaited.
                    Navigation.PushAsync(new LanguageSelectorPage());
                    break;
            }
        }

        void SetLanguage(string languageCode)
        {
            // Only stores the code; this method changes no UI text.
            Settings.Language = languageCode;
        }

        void RefreshUserPicture()
        {
            // Only a Facebook sign-in refreshes the picture. The request runs unawaited and its
            // success handler stores the profile picture URL.
            if (string.Equals(Settings.ExternalTokenProvider, HConstants.FacebookProvider))
            {
                var client = new FacebookClient();

                client.AccessToken = Settings.ExternalToken;
                client.GetProfileSuccess += (FacebookProfile profile) =>
                {
                    Settings.UserPictureUrl = profile.picture.data.url;
                };
                client.GetProfile().Forget();
            }
        }

        public override void ShowFakeNavBar(bool isVisible)
        {
            NavigationPage.SetHasNavigationBar(this, !isVisible);
            // Showing the fake bar hides the native one and gives row 0 the nav bar height. Hiding
            // it collapses the row to 0, so only one bar is visible at a time.
            Container.RowDefinitions[0].Height = isVisible ? FormsUtils.GetResource<GridLength>(HermesResourceKeys.NavBarHeight) : 0;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Subscriptions made here are removed in OnDisappearing, so each handler is attached
            // at most once while the page is visible.
            HermesClient.Authenticated += OnAuthenticated;
            HermesClient.ConnectGuestUserSuccess += NotifyManuallyConnected;

            // The switch values are loaded before the OnChanged handlers are attached, so loading
            // them does not write back to Settings.
            UseExternalBrowserSwitch.On = Settings.UseExternalBrowser;
            SendDailyNotificationsSwitch.On = Settings.SendDailyNotifications;

            UseExternalBrowserSwitch.OnChanged += OnUseExternalBrowserSwitchToggled;
            SendDailyNotificationsSwitch.OnChanged += OnNotificationSwitchToggled;

            // Points the connector's login view at this page's placeholder each time the page
            // appears.
            AccountConnector.LoginViewPlaceHolder = LoginViewPlaceHolder;

            // While a connection is in progress the section is left alone; OnManuallyConnected
            // refreshes it once authentication finishes.
            if (!AccountConnector.Connecting)
            {
                UpdateAuthenticationSection();
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            HermesClient.Authenticated -= OnAuthenticated;
            HermesClient.ConnectGuestUserSuccess -= NotifyManuallyConnected;

            UseExternalBrowserSwitch.OnChanged -= OnUseExternalBrowserSwitchToggled;
            SendDailyNotificationsSwitch.OnChanged -= OnNotificationSwitchToggled;
        }

        void OnUseExternalBrowserSwitchToggled(object sender, ToggledEventArgs e)
        {
            // Turning the external browser on also turns AutoReaderMode off. Turning it off leaves
            // AutoReaderMode unchanged.
            Settings.UseExternalBrowser = UseExternalBrowserSwitch.On;

            if (Settings.UseExternalBrowser)
            {
                Settings.AutoReaderMode = false;
            }
        }

        void OnNotificationSwitchToggled(object sender, ToggledEventArgs e)
        {
            Settings.SendDailyNotifications = SendDailyNotificationsSwitch.On;
        }

        void UpdateLanguageDetail()
        {
            // Looks up the display name using the two-letter code of the current resource culture.
            var language = AppResources.Culture.TwoLetterISOLanguageName;
            LanguageCell.Detail = HConstants.LanguageOptions[language];
        }

        void UpdateAuthenticationSection()
        {
            // A guest session counts as signed out, just like having no provider at all.
            bool isSignedOut = string.IsNullOrEmpty(Settings.ExternalTokenProvider) || (Settings.ExternalTokenProvider == HConstants.GuestProvider);

            // The first call always builds the cell, because it is still null. Later calls rebuild
            // only when the signed-out state differs from the one the cell was built with.
            if (AccountSettingCell != null &&
                isSignedOut == AccountSettingCell.SignedOut)
            {
                // dont refresh with the same data
                return;
            }

            // The old cell's handlers are removed and the cell is cleaned before it is replaced.
            if (AccountSettingCell != null)
            {
                AccountSettingCell.ConnectWithFacebookIntent -= OnConnectWithFacebookIntent;
                AccountSettingCell.ConnectWithGoogleIntent -= OnConnectWithGoogleIntent;
                AccountSettingCell.Clean();
            }

                AccountSettingCell = new AccountSettingCell(isSignedOut);
                AccountSettingCell.ConnectWithFacebookIntent += OnConnectWithFacebookIntent;
                AccountSettingCell.ConnectWithGoogleIntent += OnConnectWithGoogleIntent;

                // Clear also removes SignOutCell, so it is added back only when the user is signed
                // in.
                AuthenticationSection.Clear();
                AuthenticationSection.Add(AccountSettingCell);
            

            // Add sign out Preference
            if (!isSignedOut)
            {
                AuthenticationSection.Add(SignOutCell);
            }
        }

        void OnConnectWithFacebookIntent()
        {
            AccountConnector.LoginViewPlaceHolder = LoginViewPlaceHolder;

            // Connecting is set before the sign-in starts, so OnAppearing skips refreshing the
            // section meanwhile.
            AccountConnector.Connecting = true;
            AccountConnector.ConnectingWithFacebook();
        }

        void OnConnectWithGoogleIntent()
        {
            AccountConnector.LoginViewPlaceHolder = LoginViewPlaceHolder;

            AccountConnector.Connecting = true;

            AccountConnector.ConnectingWithGoogle(false);
        }

        void OnSignInCanceled()
        {
            // The cell is still null before the page first shows it.
            AccountSettingCell?.CancelSignIn();
        }

        async Task OnSignOutCellTapped()
        {
            // The user is signed out only if they confirm with OK.
            var res = await Application.Current.MainPage.DisplayAlert(
                AppResources.SignOutDialogTitle,
                AppResources.SignOutDialogMessage,
                AppResources.OK, AppResources.Cancel);

            if (res == true)
            {
                AccountConnector.SignOut();
            }
        }

        /// <summary>
        /// The provider and token arguments are ignored; any authentication just triggers the same
        /// refresh as a guest connection.
        /// </summary>
        void OnAuthenticated(string provider,string externalToken,string authToken)
        {
            Log.Debug (Tag, "OnAuthenticated");

            NotifyManuallyConnected();
        }

        void NotifyManuallyConnected()
        {
            // Posted to the main thread because OnManuallyConnected rebuilds table cells.
            Device.BeginInvokeOnMainThread (OnManuallyConnected);
        }

        void OnManuallyConnected()
        {
            Log.Debug (Tag, "OnManuallyConnected");

            UpdateAuthenticationSection ();
            // Raised only after the authentication section reflects the new state.
            ManuallyConnected?.Invoke ();
        }

        /// <summary>
        /// The getter creates the page on first access. The setter stores whatever the Navigating
        /// handler returned.
        /// </summary>
        ReaderModeSettingsPage ReaderModeSettingsPage
        {
            get
            {
                if (readerModeSettingsPage == null)
                {
                    readerModeSettingsPage = InitReaderModeSettingsPage();
                }

                return readerModeSettingsPage;
            }
            set => readerModeSettingsPage = value;
        }

        /// <summary>
        /// Cleans the currently cached page but does not replace the field. The caller stores the
        /// returned page, either the getter or GoToReaderModeSettingsPage through the handler's
        /// result.
        /// </summary>
        ReaderModeSettingsPage InitReaderModeSettingsPage()
        {
            var lazy = new ReaderModeSettingsPage();

            if (readerModeSettingsPage != null)
            {
                readerModeSettingsPage.Clean();
            }

            return lazy;
        }

        void GoToReaderModeSettingsPage(object sender, EventArgs e)
        {
            // The getter runs before the event, so a page always exists to pass in. With no
            // subscriber, or a result of another type, the cache becomes null and the next tap
            // builds a new page.
            ReaderModeSettingsPage = Navigating?.Invoke(ReaderModeSettingsPage, InitReaderModeSettingsPage) as ReaderModeSettingsPage;
        }

        ImportInterestsPage ImportInterestsPage
        {
            get
            {
                if (importInterestsPage == null)
                {
                    importInterestsPage = InitImportInterestsPage();
                }

                return importInterestsPage;
            }
            set => importInterestsPage = value;
        }

        /// <summary>
        /// Same pattern as the reader mode factory: the old cached page is cleaned and a new one is
        /// built with the shared client.
        /// </summary>
        ImportInterestsPage InitImportInterestsPage()
        {
            var lazy = new ImportInterestsPage(HermesClient);

            if (importInterestsPage != null)
            {
                importInterestsPage.Clean();
            }

            return lazy;
        }

        void GoToImportInterestsPage(object sender, EventArgs e)
        {
            // Same flow as the reader mode navigation: the handler's result, or null, replaces the
            // cached page.
            ImportInterestsPage = Navigating?.Invoke(ImportInterestsPage, InitImportInterestsPage) as ImportInterestsPage;
        }

        ManageInterestsPage ManageInterestsPage
        {
            get
            {
                if (manageInterestsPage == null)
                {
                    manageInterestsPage = InitManageInterestsPage();
                }

                return manageInterestsPage;
            }
            set => manageInterestsPage = value;
        }

        /// <summary>
        /// Cleans the existing page and returns a new one; the caller decides whether to cache it.
        /// </summary>
        ManageInterestsPage InitManageInterestsPage()
        {
            var lazy = new ManageInterestsPage(HermesClient);

            if (manageInterestsPage != null)
            {
                manageInterestsPage.Clean();
            }

            return lazy;
        }

        void GoToManageInterestsPage(object sender, EventArgs e)
        {
            // The cached page is replaced by whatever the Navigating handler returns.
            ManageInterestsPage = Navigating?.Invoke(ManageInterestsPage, InitManageInterestsPage) as ManageInterestsPage;
        }
    }
}
