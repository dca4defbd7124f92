/*
 * A panel of topic suggestion buttons that passes each button's selection on through a single
 * event. The constructor sizes the button container to a whole number of columns and then builds
 * the buttons for the current language. OnLanguageChange rebuilds the label and buttons, and Clean
 * unsubscribes from and cleans the current buttons.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ValtaNor.Xamarin.Forms;
using System.Linq;

namespace Hermes.Forms {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TopicSuggestionPanel : StackLayout {
        public delegate void SuggestionSelectedHandler(string topic, string query);
        public event SuggestionSelectedHandler SuggestionSelected;

        public TopicSuggestionPanel() {
            InitializeComponent();
            SizeSuggestionContainer();
            OnLanguageChange();
        }

        void SizeSuggestionContainer() {
            var buttonSize = FormsUtils.GetResource<double>(HermesResourceKeys.TopicSuggestionDimension) + 2;
            var buttonHorizontalSpacing = FormsUtils.GetResource<double>(HermesResourceKeys.TopicSuggestionHorizontalSpacing);
            // N buttons fit when N times the size plus N minus 1 times the spacing is at most the
            // screen width. For example, a size of 60, spacing of 10 and width of 400 give 410 /
            // 70, which truncates to 5.
            var numColumns = (int) ((ScreenArea.DisplayScreenWidth + buttonHorizontalSpacing) / (buttonSize + buttonHorizontalSpacing));
            numColumns = numColumns > 6 ? 6 : numColumns; // max
            // Continuing the example, 5 becomes 4, so the requested width is 4 × 60 + 3 × 10 =
            // 270.
            numColumns = numColumns == 5 ? 4 : numColumns; // ugly for 5
            SuggestionContainer.WidthRequest = numColumns * buttonSize + (numColumns - 1) * buttonHorizontalSpacing;
        }

        public void Clean() {
            // Only TopicSuggestionButton children are handled, and each is detached from this
            // panel before its own Clean runs.
            foreach (var child in SuggestionContainer.Children.OfType<TopicSuggestionButton>()) {
                child.SuggestionSelected -= OnSuggestionSelected;
                child.Clean();
            }
        }

        public void OnLanguageChange() {
            // new text
            SuggestionLabel.Text = AppResources.TopicSuggestionInstructions;
            // new buttons
            SuggestionContainer.Children.Clear();
            foreach (var suggestion in SuggestionUtils.GetSuggestionsForCurrentLanguage()) {
                var button = new TopicSuggestionButton {
                    IconKey = FormsUtils.GetResource<string>(suggestion.IconKey),
                    Topic = suggestion.Topic,
                    Query = suggestion.Query,
                };
                button.SuggestionSelected += OnSuggestionSelected;
                SuggestionContainer.Children.Add(button);
            }
        }

        void OnSuggestionSelected(string topic, string query) {
            // Any button's selection is forwarded unchanged, and nothing happens if no one has
            // subscribed.
            SuggestionSelected?.Invoke(topic, query);
        }
    }
}
