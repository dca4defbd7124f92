/*
 * Settings page for reader mode, with a switch for automatic reader mode and two cells for theme
 * and font family. The constructor sets localized texts, loads current setting values into the
 * controls and only then calls Setup to attach handlers; Clean detaches the same handlers before
 * base.Clean. Setting changes are written from control handlers, action-sheet entries or iOS
 * selector pages, and the cell detail text is refreshed through OnSettingsChanged. On Android a
 * tap opens an action sheet, on iOS it pushes a selector page, and on other platforms it does
 * nothing.
 */
using System;
using System.Collections.Generic;
using ValtaNor.Core;
using ValtaNor.Xamarin.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Hermes.Forms
{
    public sealed partial class ReaderModeSettingsPage : HermesPage
    {
        private static readonly string Tag = Log.CreateLogTag(typeof(ReaderModeSettingsPage));

        public ReaderModeSettingsPage()
        {
            InitializeComponent();

            // Called with no arguments, so both logged values are null; it fills the title and
            // cell labels before any values are shown.
            OnLanguageChange();

            // Assigned before Setup subscribes the toggled handler, so loading the stored value
            // cannot run that handler, which writes settings and may clear UseExternalBrowser.
            EnableAutoReaderModeSwitch.On = Settings.AutoReaderMode;
            UpdateThemeDetail();
            UpdateFontFamilyDetail();

            Setup();
        }

        public override void Setup()
        {
            base.Setup();

            Settings.Changed += OnSettingsChanged;

            EnableAutoReaderModeSwitch.OnChanged += OnEnableAutoReaderModeSwitchToggled;
            ThemeCell.Tapped += OnThemeCellTapped;
            FontFamilyCell.Tapped += OnFontFamilyCellTapped;
        }

        public override void Clean()
        {
            Log.Debug(Tag, "Clean");

            // Mirrors Setup; without it the Settings.Changed subscription would keep calling this
            // page's handler after the page is cleaned.
            Settings.Changed -= OnSettingsChanged;

            EnableAutoReaderModeSwitch.OnChanged -= OnEnableAutoReaderModeSwitchToggled;
            ThemeCell.Tapped -= OnThemeCellTapped;
            FontFamilyCell.Tapped -= OnFontFamilyCellTapped;

            base.Clean();
        }

        protected override void OnLanguageChange(string oldValue = null, string newValue = null)
        {
            Log.Debug(Tag, $"OnLanguageChange with oldValue={oldValue}, newValue={newValue}");

            Title = AppResources.ReaderModeSettingsPageTitle;
            EnableAutoReaderModeSwitch.Text = AppResources.EnableAutoReaderMode;
            ThemeCell.Text = AppResources.ReaderModeTheme;
            FontFamilyCell.Text = AppResources.ReaderModeFontFamily;
        }

        /// <summary>
        /// Only the two reader-mode keys refresh a cell detail, so a change made on any page shows
        /// here while the subscription is active.
        /// </summary>
        private void OnSettingsChanged(string key, object oldValue, object newValue)
        {
            // Any other key is ignored.
            switch (key)
            {
                case Settings.ReaderModeDarkKey:
                    UpdateThemeDetail();
                    break;
                case Settings.ReaderModeSerifKey:
                    UpdateFontFamilyDetail();
                    break;
            }
        }

        private void OnEnableAutoReaderModeSwitchToggled(object sender, ToggledEventArgs e)
        {
            // Turning the switch on also sets UseExternalBrowser to false; turning it off leaves
            // UseExternalBrowser as it was.
            Settings.AutoReaderMode = EnableAutoReaderModeSwitch.On;

            if (Settings.AutoReaderMode)
            {
                // If auto Reader Mode == true then force use external browser to false
                Settings.UseExternalBrowser = false;
            }
        }

        private void OnThemeCellTapped(object sender, EventArgs e)
        {
            switch (Device.RuntimePlatform)
            {
                case Device.Android:

                    // Each entry only writes Settings.ReaderModeDark; the cell detail then updates
                    // through OnSettingsChanged instead of here.
                    var entries = new List<MoreMenuEntry>
                    {
                        new MoreMenuEntry(AppResources.ReaderModeThemeLight, () => { Settings.ReaderModeDark = false; }),
                        new MoreMenuEntry(AppResources.ReaderModeThemeDark, () => { Settings.ReaderModeDark = true; })
                    };
                    FormsUtils.DisplayActionSheet(AppResources.ReaderModeThemeDialogTitle, AppResources.Cancel, entries, null, Application.Current.MainPage);

                    break;
                case Device.iOS:
                    // Any change that page makes to Settings.ReaderModeDark reaches this page
                    // through OnSettingsChanged.
                    Navigation.PushAsync(new ReaderModeThemeSelectorPage());
                    break;
            }
        }

        private void OnFontFamilyCellTapped(object sender, EventArgs e)
        {
            switch (Device.RuntimePlatform)
            {
                case Device.Android:

                    // Same pattern as the theme sheet: the entries write Settings.ReaderModeSerif,
                    // and OnSettingsChanged refreshes the detail text.
                    var entries = new List<MoreMenuEntry>
                    {
                        new MoreMenuEntry(AppResources.ReaderModeFontSansSerif, () => { Settings.ReaderModeSerif = false; }),
                        new MoreMenuEntry(AppResources.ReaderModeFontSerif, () => { Settings.ReaderModeSerif = true; })
                    };
                    FormsUtils.DisplayActionSheet(AppResources.ReaderModeFontDialogTitle, AppResources.Cancel, entries, null, Application.Current.MainPage);

                    break;
                case Device.iOS:
                    Navigation.PushAsync(new ReaderModeFontSelectorPage());
                    break;
            }
        }

        private void UpdateThemeDetail()
        {
            // True shows the dark label and false shows the light label.
            ThemeCell.Detail = Settings.ReaderModeDark ? AppResources.ReaderModeThemeDark : AppResources.ReaderModeThemeLight;
        }

        private void UpdateFontFamilyDetail()
        {
            // True shows the serif label and false shows the sans-serif label.
            FontFamilyCell.Detail = Settings.ReaderModeSerif ? AppResources.ReaderModeFontSerif : AppResources.ReaderModeFontSansSerif;
        }
    }
}
