/*
 * An icon label that behaves as a button: a tap runs the bound Command with CommandParameter. The
 * constructor registers the Ionicons icon module with Iconize, attaches a tap recognizer and sets
 * FontSize with a default of IconFont.SizeNormal.
 */
using Plugin.Iconize;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Hermes.Forms {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class IconicButton : IconLabel {
        public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(Command), typeof(IconicButton), defaultValue: null);
        public Command Command {
            set { SetValue(CommandProperty, value); }
            get { return (Command)GetValue(CommandProperty); }
        }

        public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(IconicButton), defaultValue: null);
        public object CommandParameter {
            // The setter is private, so outside code can set this only through
            // CommandParameterProperty, for example by binding; otherwise it stays null.
            private set { SetValue(CommandParameterProperty, value); }
            get { return GetValue(CommandParameterProperty); }
        }

        public static readonly BindableProperty FontSizeProperty = BindableProperty.Create(nameof(FontSize), typeof(float), typeof(IconicButton), IconFont.SizeNormal);
        public float FontSize {
            get => (float)GetValue(FontSizeProperty);
            set => SetValue(FontSizeProperty, value);
        }

        public IconicButton() {
            InitializeComponent();
            // This runs for every new button, so the module is registered again each time one is
            // constructed.
            Iconize.SetModule(new Ionicons());
            TapGestureRecognizer tap = new TapGestureRecognizer();
            tap.Tapped += (sender,e) => OnTapped();
            GestureRecognizers.Add(tap);
        }

        void OnTapped() {
            // With no Command the tap is ignored, and CanExecute is not checked before Execute.
            Command?.Execute(CommandParameter);
        }
    }
}
