/*
 * Shows two choices for the reader mode font, sans-serif and serif, and keeps a checkmark on the
 * one matching Settings.ReaderModeSerif. Tapping a cell writes that boolean setting. While the
 * page is visible, it listens to Settings.Changed and refreshes the checkmarks when that key
 * changes. Labels and title come from AppResources and are reset in OnLanguageChange.
 */
using ValtaNor.Core;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Hermes.Forms
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public sealed partial class ReaderModeFontSelectorPage : HermesPage
    {
        private static readonly string Tag = Log.CreateLogTag(typeof(ReaderModeFontSelectorPage));

        public ReaderModeFontSelectorPage()
        {
            InitializeComponent();

            // Sets the title and cell labels first, so the cells show localized text.
            OnLanguageChange();
            
            // Taps only write the setting. The checkmark follows through OnSettingsChanged, which
            // is subscribed only between OnAppearing and OnDisappearing.
            SansSerifCell.Tapped += (sender, e) =>
            {
                Settings.ReaderModeSerif = false;
            };
            
            SerifCell.Tapped += (sender, e) =>
            {
                Settings.ReaderModeSerif = true;
            };
            
            // The first checkmarks come straight from the stored setting, since no change event
            // has fired yet.
            UpdateSelection();
            Setup();
        }

        protected override void OnLanguageChange(string oldValue = null, string newValue = null)
        {
            Log.Debug(Tag, $"OnLanguageChange with oldValue={oldValue}, newValue={newValue}");
            Title = AppResources.ReaderModeFontPageTitle;
            SansSerifCell.Text = AppResources.ReaderModeFontSansSerif;
            SerifCell.Text = AppResources.ReaderModeFontSerif;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            Settings.Changed += OnSettingsChanged;
        }

        protected override void OnDisappearing()
        {
            // Unsubscribing before base.OnDisappearing keeps Settings from holding this page's
            // handler after the page leaves the screen.
            Settings.Changed -= OnSettingsChanged;
            base.OnDisappearing();
        }

        private void OnSettingsChanged(string key, object oldValue, object newValue)
        {
            // Changes to other settings keys are ignored.
            if (key == Settings.ReaderModeSerifKey)
            {
                UpdateSelection();
            }
        }

        private void UpdateSelection()
        {
            // Exactly one of the two cells is checked: false marks sans-serif and true marks
            // serif.
            SansSerifCell.iOSAccessory = Settings.ReaderModeSerif ? iOSAccessory.None : iOSAccessory.Checkmark;
            SerifCell.iOSAccessory = Settings.ReaderModeSerif ? iOSAccessory.Checkmark : iOSAccessory.None;
        }
    }
}
