/*
 * A slide-up view that hosts exactly one swappable content view inside a container declared in its
 * XAML.
 */
using ModalSlideupView;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Hermes.Forms {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ExposedContentPage : PullUpSlideableView {
        public View PageContent {
            // Reads the first child, so this throws if no content has been assigned yet.
            get => PageContentContainer.Children[0];
            set {
                // Clearing first keeps the container at a single child, which is what the getter
                // reads.
                PageContentContainer.Children.Clear();
                PageContentContainer.Children.Add(value);
            }
        }

        public ExposedContentPage() {
            InitializeComponent();
        }
    }
}
