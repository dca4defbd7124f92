using ValtaNor.Core;
using ValtaNor.Xamarin.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Log = ValtaNor.Core.Log;

namespace Hermes.Forms {
    /// <summary>
    /// A page containing a selection of options for the reader mode theme.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public sealed partial class ReaderModeThemeSelectorPage : HermesPage {
        /// <summary>
        /// The logger tag for this page.
        /// </summary>
        private static readonly string Tag = Log.CreateLogTag(typeof(ReaderModeThemeSelectorPage));

        /// <summary>
        /// Creates a new ReaderModeThemeSelectorPage.
        /// </summary>
        public ReaderModeThemeSelectorPage() {
            InitializeComponent();

            // Needs the cells created by InitializeComponent.
            OnLanguageChange();

            // Click on a cell, and the reader mode theme setting changes.
            LightCell.Tapped += (_, __) => Settings.ReaderModeDark = false;
            // Neither tap moves the checkmark itself; that happens through OnSettingsChanged while
            // the page is shown.
            DarkCell .Tapped += (_, __) => Settings.ReaderModeDark = true;

            // Sets the first checkmark here, since changes are only observed once the page
            // appears.
            UpdateSelection();

            Setup();
        }

        /// <summary>
        /// Fires when the language has been changed.
        /// </summary>
        protected override void OnLanguageChange(string oldValue = null, string newValue = null) {
            Log.Debug(Tag, $"OnLanguageChange with oldValue={oldValue}, newValue={newValue}");

            Title = AppResources.ReaderModeThemePageTitle;

            LightCell.Text = AppResources.ReaderModeThemeLight;
            DarkCell .Text = AppResources.ReaderModeThemeDark;
        }

        /// <summary>
        /// Fires when the page appears.
        /// </summary>
        protected override void OnAppearing() {
            base.OnAppearing();

            // Paired with the removal in OnDisappearing, so repeat visits never stack handlers.
            Settings.Changed += OnSettingsChanged;
        }

        /// <summary>
        /// Fires when this page disappears.
        /// </summary>
        protected override void OnDisappearing() {
            Settings.Changed -= OnSettingsChanged;

            base.OnDisappearing();
        }

        /// <summary>
        /// Only the reader mode key refreshes the checkmarks.
        /// </summary>
        private void OnSettingsChanged(string key, object oldValue, object newValue) {
            if (key == Settings.ReaderModeDarkKey)
                UpdateSelection();
        }

        private void UpdateSelection() {
            LightCell.iOSAccessory = Settings.ReaderModeDark ? iOSAccessory.None : iOSAccessory.Checkmark;
            DarkCell .iOSAccessory = Settings.ReaderModeDark ? iOSAccessory.Checkmark : iOSAccessory.None;
        }
    }
}
