/*
 * Defines the library's Forms controls: subclasses that add bindable properties for their platform
 * renderers to read, plus a few behaviours kept in shared code. TelralorButton throttles clicks
 * into ClickedCustom, and ChatOptionButton derives its text and border colour from Tint.
 * TelralorLabel maps a line count onto MaxLines and LineBreakMode and rewrites emoji, and
 * PlaceholderEffect attaches itself when its attached property is set.
 */
using System;
using System.Linq;
using ValtaNor.Core;
using Xamarin.Forms;

namespace ValtaNor.Xamarin.Forms
{
    /// <summary>
    /// A button that raises ClickedCustom at most once per MinimumDelayBetweenClickMillis, whether
    /// the click comes from the platform's touch listener or from Clicked.
    /// </summary>
    public class TelralorButton : Button
    {
        /// <summary>
        /// AllCaps defaults to true; ChatOptionButton turns it off.
        /// </summary>
        public static readonly BindableProperty AllCapsProperty = BindableProperty.Create(nameof(AllCaps), typeof(bool), typeof(TelralorButton), true);

        public bool AllCaps { get => (bool)GetValue(AllCapsProperty); set => SetValue(AllCapsProperty, value); }

        public event EventHandler ClickedCustom;

        /// <summary>
        /// MinValue lets the first click always pass the throttle.
        /// </summary>
        DateTime LastClick = DateTime.MinValue;

        public TelralorButton()
        {
            // Taps through Forms' own Clicked take the same throttled path as direct calls to
            // OnClicked.
            Clicked += (s, e) => OnClicked();
        }

        /// <summary>
        /// These are empty by default; subclasses override them to react to press and release.
        /// </summary>
        public virtual void OnPressed() { }

        public virtual void OnReleased() { }

        public void OnClicked()
        {
            // UTC keeps the interval unaffected by local clock shifts such as daylight saving.
            var now = DateTime.UtcNow;
            // LastClick moves only on a click that passes, so a burst can't extend the wait. With
            // a 500 ms minimum, clicks at 0, 300 and 600 ms raise ClickedCustom at 0 and 600.
            if ((now - LastClick).TotalMilliseconds < Constants.MinimumDelayBetweenClickMillis)
                return;
            LastClick = now;
            ClickedCustom?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>A button whose text is the glyph of an icon key.</summary>
    public class TelralorIconButton : TelralorButton
    {
        public static readonly BindableProperty IconKeyProperty = BindableProperty.Create(nameof(IconKey), typeof(string), typeof(TelralorIconButton), null);
        public static readonly BindableProperty DisabledTextColorProperty = BindableProperty.Create(nameof(DisabledTextColor), typeof(Color), typeof(TelralorIconButton), Color.Default);

        public string IconKey { get => (string)GetValue(IconKeyProperty); set => SetValue(IconKeyProperty, value); }
        public Color DisabledTextColor { get => (Color)GetValue(DisabledTextColorProperty); set => SetValue(DisabledTextColorProperty, value); }

        /// <summary>
        /// The EventArgs are ignored; the click goes through the same throttle.
        /// </summary>
        public void SendCustomClicked(EventArgs e) => OnClicked();
    }

    /// <summary>An option of the chat: outlined and written in its tint.</summary>
    public class ChatOptionButton : TelralorButton
    {
        /// <summary>
        /// Setting Tint repaints both TextColor and BorderColor with the new value, so the outline
        /// and text match it.
        /// </summary>
        public static readonly BindableProperty TintProperty = BindableProperty.Create(nameof(Tint), typeof(Color), typeof(ChatOptionButton), Color.Default,
            propertyChanged: (b, o, n) => ((ChatOptionButton)b).TextColor = ((ChatOptionButton)b).BorderColor = (Color)n);

        public Color Tint { get => (Color)GetValue(TintProperty); set => SetValue(TintProperty, value); }

        /// <summary>
        /// Sets the defaults: the background stays white unless changed, while a later or bound
        /// Tint sets the text and border colours.
        /// </summary>
        public ChatOptionButton()
        {
            AllCaps = false;
            BorderWidth = 1;
            CornerRadius = 15;
            BackgroundColor = Color.White;
        }
    }

    /// <summary>
    /// The line limit comes from TailTruncationLines, and RenderableText is the way to set text
    /// that may contain emoji.
    /// </summary>
    public class TelralorLabel : Label
    {
        public static readonly BindableProperty TailTruncationLinesProperty = BindableProperty.Create(nameof(TailTruncationLines), typeof(int), typeof(TelralorLabel), 0,
            propertyChanged: (b, o, n) =>
            {
                var label = (TelralorLabel)b;
                // A positive count limits the lines and truncates the tail: 2 gives MaxLines 2
                // with TailTruncation, while 0 or less gives MaxLines -1 and WordWrap.
                label.MaxLines = (int)n > 0 ? (int)n : -1;
                label.LineBreakMode = (int)n > 0 ? LineBreakMode.TailTruncation : LineBreakMode.WordWrap;
            });

        public int TailTruncationLines { get => (int)GetValue(TailTruncationLinesProperty); set => SetValue(TailTruncationLinesProperty, value); }

        /// <summary>
        /// Sets Text from text that may hold emoji: an emoji that the platform can't draw in its
        /// emoji presentation loses its variation selector, so it is drawn as text.
        /// </summary>
        public string RenderableText
        {
            set
            {
                var emojiRendering = DependencyService.Get<IEmojiRendering>();
                // A null value clears Text. Otherwise the text is split into spans. An emoji span
                // loses its variation selector only when an IEmojiRendering was found and says the
                // span need not render as text; every other span is kept as is.
                Text = value == null ? null : string.Concat(EmojiUtils.GetSpans(value).Select(span =>
                    EmojiUtils.IsEmoji(span) && emojiRendering != null && !emojiRendering.ShouldRenderAsText(span)
                        ? EmojiUtils.StripVariationSelectorCode(span) : span));
            }
        }
    }

    /// <summary>A label whose Text is an icon key.</summary>
    public class TelralorIconLabel : Plugin.Iconize.IconLabel
    {
    }

    public class HtmlLabel : Label
    {
        public static readonly BindableProperty LinkTextColorProperty = BindableProperty.Create(nameof(LinkTextColor), typeof(Color), typeof(HtmlLabel), Color.Default);

        public Color LinkTextColor { get => (Color)GetValue(LinkTextColorProperty); set => SetValue(LinkTextColorProperty, value); }
    }

    public class TelralorEntry : Entry
    {
        public static readonly BindableProperty IOSBorderColorProperty = BindableProperty.Create(nameof(IOSBorderColor), typeof(Color), typeof(TelralorEntry), Color.Default);

        public Color IOSBorderColor { get => (Color)GetValue(IOSBorderColorProperty); set => SetValue(IOSBorderColorProperty, value); }

        /// <summary>Whether the Enter key takes the focus away before Completed.</summary>
        public bool EnterUnfocus { get; set; } = true;
    }

    public class TelralorScrollView : ScrollView
    {
        public static readonly BindableProperty IsScrollBarEnabledProperty = BindableProperty.Create(nameof(IsScrollBarEnabled), typeof(bool), typeof(TelralorScrollView), true);
        public static readonly BindableProperty IsScrollingEnabledProperty = BindableProperty.Create(nameof(IsScrollingEnabled), typeof(bool), typeof(TelralorScrollView), true);

        /// <summary>
        /// Both default to true, so a plain TelralorScrollView shows its bar and scrolls.
        /// </summary>
        public bool IsScrollBarEnabled { get => (bool)GetValue(IsScrollBarEnabledProperty); set => SetValue(IsScrollBarEnabledProperty, value); }
        public bool IsScrollingEnabled { get => (bool)GetValue(IsScrollingEnabledProperty); set => SetValue(IsScrollingEnabledProperty, value); }
    }

    public class TelralorProgressBar : ProgressBar
    {
        public static readonly BindableProperty BarColorProperty = BindableProperty.Create(nameof(BarColor), typeof(Color), typeof(TelralorProgressBar), Color.Default);
        public static readonly BindableProperty BarHeightProperty = BindableProperty.Create(nameof(BarHeight), typeof(double), typeof(TelralorProgressBar), 4.0);

        public Color BarColor { get => (Color)GetValue(BarColorProperty); set => SetValue(BarColorProperty, value); }
        public double BarHeight { get => (double)GetValue(BarHeightProperty); set => SetValue(BarHeightProperty, value); }
    }

    public class TelralorCircleImage : FFImageLoading.Forms.CachedImage
    {
        /// <summary>
        /// The defaults give a transparent border of zero thickness and a transparent fill.
        /// </summary>
        public static readonly BindableProperty BorderColorProperty = BindableProperty.Create(nameof(BorderColor), typeof(Color), typeof(TelralorCircleImage), Color.Transparent);
        public static readonly BindableProperty BorderThicknessProperty = BindableProperty.Create(nameof(BorderThickness), typeof(float), typeof(TelralorCircleImage), 0f);
        public static readonly BindableProperty FillColorProperty = BindableProperty.Create(nameof(FillColor), typeof(Color), typeof(TelralorCircleImage), Color.Transparent);

        public Color BorderColor { get => (Color)GetValue(BorderColorProperty); set => SetValue(BorderColorProperty, value); }
        public float BorderThickness { get => (float)GetValue(BorderThicknessProperty); set => SetValue(BorderThicknessProperty, value); }
        public Color FillColor { get => (Color)GetValue(FillColorProperty); set => SetValue(FillColorProperty, value); }
    }

    /// <summary>An image drawn from a named vector resource of the platform, in one tint.</summary>
    public class TelralorVectorImage : Image
    {
        public static readonly BindableProperty ImageResourceProperty = BindableProperty.Create(nameof(ImageResource), typeof(string), typeof(TelralorVectorImage), null);
        public static readonly BindableProperty TintProperty = BindableProperty.Create(nameof(Tint), typeof(Color), typeof(TelralorVectorImage), Color.Default);

        public string ImageResource { get => (string)GetValue(ImageResourceProperty); set => SetValue(ImageResourceProperty, value); }
        public Color Tint { get => (Color)GetValue(TintProperty); set => SetValue(TintProperty, value); }
    }

    public class TelralorPicker : Picker
    {
    }

    public class TelralorCheckBox : View
    {
        /// <summary>
        /// The binding is TwoWay by default, so a bound source follows the checkbox whenever
        /// IsToggled changes on the control.
        /// </summary>
        public static readonly BindableProperty IsToggledProperty = BindableProperty.Create(nameof(IsToggled), typeof(bool), typeof(TelralorCheckBox), false, BindingMode.TwoWay);
        public static readonly BindableProperty CheckedTintProperty = BindableProperty.Create(nameof(CheckedTint), typeof(Color), typeof(TelralorCheckBox), Color.Default);
        public static readonly BindableProperty UncheckedTintProperty = BindableProperty.Create(nameof(UncheckedTint), typeof(Color), typeof(TelralorCheckBox), Color.Default);

        public bool IsToggled { get => (bool)GetValue(IsToggledProperty); set => SetValue(IsToggledProperty, value); }
        public Color CheckedTint { get => (Color)GetValue(CheckedTintProperty); set => SetValue(CheckedTintProperty, value); }
        public Color UncheckedTint { get => (Color)GetValue(UncheckedTintProperty); set => SetValue(UncheckedTintProperty, value); }
    }

    public class TelralorIconNavigationPage : NavigationPage
    {
        public TelralorIconNavigationPage(Page root) : base(root)
        {
        }

        /// <summary>The page on top of the navigation stack.</summary>
        public Page DisplayedPage => CurrentPage;
    }

    /// <summary>
    /// Shows a named platform image in an image that has no source yet, tinted in
    /// PlaceholderColor. Setting PlaceholderSource attaches the effect.
    /// </summary>
    public class PlaceholderEffect : RoutingEffect
    {
        /// <summary>
        /// Any change of the source, null included, runs this. The OfType check keeps a single
        /// PlaceholderEffect on the view however often the source changes. The cast means the
        /// property can only be set on a View.
        /// </summary>
        public static readonly BindableProperty PlaceholderSourceProperty = BindableProperty.CreateAttached("PlaceholderSource", typeof(string), typeof(PlaceholderEffect), null,
            propertyChanged: (b, o, n) =>
            {
                var view = (View)b;
                if (!view.Effects.OfType<PlaceholderEffect>().Any())
                    view.Effects.Add(new PlaceholderEffect());
            });
        /// <summary>
        /// The colour has no change handler; it is read through GetPlaceholderColor.
        /// </summary>
        public static readonly BindableProperty PlaceholderColorProperty = BindableProperty.CreateAttached("PlaceholderColor", typeof(Color), typeof(PlaceholderEffect), Color.Default);

        /// <summary>
        /// The name resolves to the effect exported under group ValtaNor with name
        /// ImagePlaceholderEffect in the Droid assembly's registrations.
        /// </summary>
        public PlaceholderEffect() : base("ValtaNor.ImagePlaceholderEffect")
        {
        }

        public static string GetPlaceholderSource(BindableObject view) => (string)view.GetValue(PlaceholderSourceProperty);

        public static Color GetPlaceholderColor(BindableObject view) => (Color)view.GetValue(PlaceholderColorProperty);
    }
}
