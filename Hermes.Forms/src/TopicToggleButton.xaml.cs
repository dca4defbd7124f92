/*
 * A button that flips its IsToggled flag each time the base class raises ClickedCustom. Tint and
 * IsToggled are bindable properties whose default binding mode is two-way, and the control is its
 * own binding context.
 */
using ValtaNor.Xamarin.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Hermes.Forms
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TopicToggleButton : TelralorButton
    {
        public static BindableProperty TintProperty = BindableProperty.Create("Tint", typeof(Color), typeof(TopicToggleButton), Color.Default, BindingMode.TwoWay);

        public static BindableProperty IsToggledProperty = BindableProperty.Create("IsToggled", typeof(bool), typeof(TopicToggleButton), false, BindingMode.TwoWay);

        /// <summary>
        /// Topic is a plain property, not backed by a BindableProperty, so it cannot be the target
        /// of a binding.
        /// </summary>
        public string Topic { get; set; }

        public TopicToggleButton()
        {
            InitializeComponent();
            // XAML bindings in this control resolve against its own Tint and IsToggled rather than
            // an inherited page context.
            BindingContext = this;
            ClickedCustom += (sender, e) =>
            {
                IsToggled = !IsToggled;
            };
        }

        public Color Tint
        {
            get { return (Color)GetValue(TintProperty); }
            set { SetValue(TintProperty, value); }
        }

        public bool IsToggled
        {
            get { return (bool)GetValue(IsToggledProperty); }
            set { SetValue(IsToggledProperty, value); }
        }

    }
}
