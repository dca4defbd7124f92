/*
 * A Label subclass whose look comes entirely from its compiled XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Hermes.Forms {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DescenderLabel : Label {
        public DescenderLabel() {
            InitializeComponent();
        }
    }
}
