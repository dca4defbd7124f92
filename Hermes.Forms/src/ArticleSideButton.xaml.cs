using System;
using ValtaNor.Xamarin.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Hermes.Forms
{
    /// <summary>
    ///     Ein round Button, welcher entweder eine outline oder eine filled Abbildung anzeigt und dann
    ///     innerhalb einer ShapeView zentriert wird.
    ///     Der Button und die ShapeView liegen hierbei immer(!) im selben width UND nehmen standardmaessig die selbe Anzahl
    ///     vertikalen Platz innerhalb des layouts ein.
    ///     Die Side length kann gesetzt werden, wodurch der Button und der Hintergrund denselben Wert erhalten, da der umgeben
    ///     Spacer in height und width gleich ist.
    /// </summary>
    public partial class ArticleSideButton : Grid
    {
        #region BeindableProperties

        public static readonly BindableProperty OutlineIconKeyProperty = BindableProperty.Create(nameof(OutlineIconKey),
            typeof(string), typeof(ArticleSideButton), string.Empty, BindingMode.TwoWay);

        public static readonly BindableProperty FilledIconKeyProperty = BindableProperty.Create(nameof(FilledIconKey),
            typeof(string), typeof(ArticleSideButton), string.Empty, BindingMode.TwoWay);

        public static readonly BindableProperty IconColorProperty = BindableProperty.Create(nameof(IconColor),
            typeof(Color), typeof(ArticleSideButton), Color.Black, BindingMode.TwoWay);

        public static readonly BindableProperty IconMarginProperty = BindableProperty.Create(nameof(IconMargin),
            typeof(Thickness), typeof(ArticleSideButton), new Thickness(), BindingMode.TwoWay);

        public static readonly BindableProperty DiscFillColorProperty = BindableProperty.Create(nameof(DiscFillColor),
            typeof(Color), typeof(ArticleSideButton), Color.White, BindingMode.TwoWay);

        public static readonly BindableProperty DiscStrokeColorProperty = BindableProperty.Create(nameof(DiscStrokeColor),
            typeof(Color), typeof(ArticleSideButton), Color.White, BindingMode.TwoWay);

        public static readonly BindableProperty IsToggledProperty = BindableProperty.Create(nameof(IsToggled),
            typeof(bool), typeof(ArticleSideButton), false, BindingMode.TwoWay);

        /// <summary>
        /// This default is read once, when the type is first used, so the resource must already be
        /// loaded by then. Later changes to that resource do not reach the default.
        /// </summary>
        public static readonly BindableProperty SideLengthProperty = BindableProperty.Create(nameof(SideLength),
            typeof(GridLength), typeof(ArticleSideButton),
            FormsUtils.GetResource<GridLength>(HermesResourceKeys.SideActionIconButtonDimension), BindingMode.TwoWay);

        public static readonly BindableProperty FontSizeProperty = BindableProperty.Create(nameof(FontSize),
            typeof(double), typeof(ArticleSideButton), 20d, BindingMode.TwoWay);

        #endregion

        #region Events

        /// <summary>
        /// Raised for taps on the inner icon button.
        /// </summary>
        public event EventHandler ClickedCustom;

        #endregion

        #region Constructor

        public ArticleSideButton()
        {
            // This must run before the subscription below, because it assigns the Button field
            // that the subscription uses.
            InitializeComponent();
            // The XAML bindings name no Source, so the parts they sit on resolve them against this
            // control's own properties. The control keeps the context it inherits, so bindings a
            // page puts on its properties resolve against the page's view model.
            RowDefinitions[0].BindingContext = this;
            ColumnDefinitions[0].BindingContext = this;
            BackgroundDisc.BindingContext = this;
            Button.BindingContext = this;

            // Handlers receive the inner button's sender, not this ArticleSideButton. The event
            // only fires when the inner button raises its ClickedCustom. A trigger in the XAML
            // disables that button whenever this grid is disabled.
            Button.ClickedCustom += (s, e) =>
            {
                ClickedCustom?.Invoke(s, e);
            };
        }

        #endregion

        #region Properties

        /// <summary>
        ///     Die bind-able property fuer den key der <see cref="TelralorIconButton.IconKey" />-Property.
        ///     Abh. davon, ob <see cref="IsToggled" /> wahr oder falsch ist, wird outline oder filled key durchgegeben.
        /// </summary>
        public string OutlineIconKey
        {
            get => this.GetValue<string>(OutlineIconKeyProperty);
            set => SetValue(OutlineIconKeyProperty, value);
        }

        /// <summary>
        ///     Die bind-able property fuer den key der <see cref="TelralorIconButton.IconKey" />-Property, falls
        ///     <see cref="IsToggled" /> wahr ist.
        ///     Ansonsten wird der <see cref="OutlineIconKey" /> durchgegeben.
        /// </summary>
        public string FilledIconKey
        {
            get => this.GetValue<string>(FilledIconKeyProperty);
            set => SetValue(FilledIconKeyProperty, value);
        }

        /// <summary>
        ///     Die bind-able property fuer den die <see cref="Xamarin.Forms.Button.TextColor" />-Property des <see cref="TelralorIconButton" />.
        /// </summary>
        public Color IconColor
        {
            get => this.GetValue<Color>(IconColorProperty);
            set => SetValue(IconColorProperty, value);
        }

        /// <summary>
        ///     Die bind-able property fuer die <see cref="View.Margin" />-Property des Buttons.
        /// </summary>
        public Thickness IconMargin
        {
            // Insets only the icon button, while the disc keeps the full cell.
            get => this.GetValue<Thickness>(IconMarginProperty);
            set => SetValue(IconMarginProperty, value);
        }

        /// <summary>
        ///     Die bind-able property fuer den die <see cref="BoxView.Color" />-Property der <see cref="ShapeView" />.
        /// </summary>
        public Color DiscFillColor
        {
            get => this.GetValue<Color>(DiscFillColorProperty);
            set => SetValue(DiscFillColorProperty, value);
        }

        /// <summary>
        ///     Die bind-able property fuer den die <see cref="ShapeView.StrokeColor" />-Property der <see cref="ShapeView" />.
        /// </summary>
        public Color DiscStrokeColor
        {
            get => this.GetValue<Color>(DiscStrokeColorProperty);
            set => SetValue(DiscStrokeColorProperty, value);
        }

        /// <summary>
        ///     Die bind-able property, ueber die der <see cref="TelralorIconButton" /> zwischen <see cref="OutlineIconKey" />
        ///     und <see cref="FilledIconKey" /> umschaltet.
        /// </summary>
        public bool IsToggled
        {
            // When true, a trigger in the XAML swaps the icon to FilledIconKey. When false, the
            // button shows OutlineIconKey.
            get => this.GetValue<bool>(IsToggledProperty);
            set => SetValue(IsToggledProperty, value);
        }

        /// <summary>
        ///     Die bind-able property fuer die <see cref="RowDefinition.Height" />-Property der <see cref="RowDefinition" />.
        /// </summary>
        public GridLength SideLength
        {
            // The XAML binds this to both the single row height and the single column width, so
            // the cell stays square and the circular disc fills it.
            get => this.GetValue<GridLength>(SideLengthProperty);
            set => SetValue(SideLengthProperty, value);
        }

        /// <summary>
        ///     Die bind-able property fuer die <see cref="Xamarin.Forms.Button.FontSize" />-Property des <see cref="TelralorIconButton" />.
        /// </summary>
        public double FontSize
        {
            get => this.GetValue<double>(FontSizeProperty);
            set => SetValue(FontSizeProperty, value);
        }

        #endregion
    }
}
