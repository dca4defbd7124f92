/*
 * Builds one language cell per entry in HConstants.LanguageOptions, sorted by display name, and
 * puts a checkmark on the cell matching the current resource culture. Tapping a cell writes its
 * code to Settings.Language. The title and checkmark are refreshed whenever OnLanguageChange runs.
 */
using System.Collections.Generic;
using System.Linq;
using ValtaNor.Core;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Hermes.Forms
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public sealed partial class LanguageSelectorPage : HermesPage
    {
        private static readonly string Tag = Log.CreateLogTag(typeof(LanguageSelectorPage));

        private Dictionary<string, HermesTextCell> LanguageCells;

        public LanguageSelectorPage()
        {
            InitializeComponent();

            LanguageCells = new Dictionary<string, HermesTextCell>();
            // Ordering by Value sorts cells by their shown names rather than by code. The code
            // stays the key for both the dictionary and the tap handler.
            foreach (var languageOption in HConstants.LanguageOptions.OrderBy(kv => kv.Value))
            {
                var languageCode = languageOption.Key;
                var cell = new HermesTextCell { Text = languageOption.Value };
                // The handler only stores the choice. The checkmark is moved only by
                // UpdateSelection, which runs from OnLanguageChange.
                cell.Tapped += (sender, e) => { SetLanguage(languageCode); };
                LanguageCells.Add(languageCode, cell);
                LanguageSection.Add(cell);
            }

            // Called with no arguments to set the title and the first checkmark before Setup.
            OnLanguageChange();
            Setup();
        }

        protected override void OnLanguageChange(string oldValue = null, string newValue = null)
        {
            Log.Debug(Tag, $"OnLanguageChange with oldValue={oldValue}, newValue={newValue}");
            Title = AppResources.LanguageSelectorPageTitle;
            UpdateSelection();
        }

        private void SetLanguage(string languageCode)
        {
            Settings.Language = languageCode;
        }

        private void UpdateSelection()
        {
            var currentLanguage = AppResources.Culture.TwoLetterISOLanguageName;
            foreach (var kv in LanguageCells)
            {
                // A cell is checked only when its key equals the two-letter ISO name of
                // AppResources.Culture. A key in any other form matches nothing, so no cell shows
                // an accessory.
                kv.Value.iOSAccessory = currentLanguage == kv.Key ? iOSAccessory.Checkmark : iOSAccessory.None;
            }
        }
    }
}
