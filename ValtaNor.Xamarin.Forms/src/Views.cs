/*
 * Defines the app's custom Xamarin.Forms views: a rounded, stroked content view that raises tap
 * and long-press events, a shape box, a branded button built on the rounded view, a wrapping
 * layout, and the bot's speech bubble and panel. The rounded view and the shape view mostly hold
 * bindable properties and leave drawing to the platform. The button and the bubble are built from
 * standard labels and images, and their own properties write through to those children. WrapLayout
 * works out every frame in one pass, which both measuring and layout reuse. The speech panel
 * places a bubble according to whether it is replayed history or new speech.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plugin.Iconize;
using ValtaNor.Core;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ValtaNor.Xamarin.Forms
{
    /// <summary>
    /// Bit flags combined with |, so all four corners give 15. TopLeft and TopRight are aliases
    /// with the same values as UpperLeft and UpperRight, so either name sets the same bit.
    /// </summary>
    [Flags]
    public enum RoundedCorners
    {
        UpperLeft = 1,
        UpperRight = 2,
        LowerLeft = 4,
        LowerRight = 8,
        TopLeft = UpperLeft,
        TopRight = UpperRight,
    }

    /// <summary>The corners under the names that the app's code uses.</summary>
    public static class Corners
    {
        /// <summary>
        /// These constants equal flags 1 and 2, so they combine directly with RoundedCorners
        /// values.
        /// </summary>
        public const RoundedCorners TopLeft = RoundedCorners.TopLeft;
        public const RoundedCorners TopRight = RoundedCorners.TopRight;
    }

    /// <summary>
    /// A content view with rounded corners and a stroke, which can report taps and long presses
    /// that the platform detects.
    /// </summary>
    public class RoundedContentView : ContentView
    {
        public static readonly BindableProperty CornerRadiusProperty = BindableProperty.Create(nameof(CornerRadius), typeof(double), typeof(RoundedContentView), 0.0);
        /// <summary>
        /// By default all four corners are rounded: 1 | 2 | 4 | 8 = 15.
        /// </summary>
        public static readonly BindableProperty RoundedCornersProperty = BindableProperty.Create(nameof(RoundedCorners), typeof(RoundedCorners), typeof(RoundedContentView),
            Forms.RoundedCorners.UpperLeft | Forms.RoundedCorners.UpperRight | Forms.RoundedCorners.LowerLeft | Forms.RoundedCorners.LowerRight);
        /// <summary>
        /// The stroke defaults to Transparent and its thickness to zero on every side, so a border
        /// shows only once both are set.
        /// </summary>
        public static readonly BindableProperty StrokeProperty = BindableProperty.Create(nameof(Stroke), typeof(Color), typeof(RoundedContentView), Color.Transparent);
        public static readonly BindableProperty StrokeThicknessProperty = BindableProperty.Create(nameof(StrokeThickness), typeof(Thickness), typeof(RoundedContentView), default(Thickness));
        public static readonly BindableProperty EnableAndroidTouchListeningProperty = BindableProperty.Create(nameof(EnableAndroidTouchListening), typeof(bool), typeof(RoundedContentView), false);
        /// <summary>
        /// Clipping to the rounded border is on unless turned off.
        /// </summary>
        public static readonly BindableProperty IsClippedToBorderProperty = BindableProperty.Create(nameof(IsClippedToBorder), typeof(bool), typeof(RoundedContentView), true);

        public double CornerRadius { get => (double)GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }
        public RoundedCorners RoundedCorners { get => (RoundedCorners)GetValue(RoundedCornersProperty); set => SetValue(RoundedCornersProperty, value); }
        public Color Stroke { get => (Color)GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }
        public Thickness StrokeThickness { get => (Thickness)GetValue(StrokeThicknessProperty); set => SetValue(StrokeThicknessProperty, value); }
        public bool EnableAndroidTouchListening { get => (bool)GetValue(EnableAndroidTouchListeningProperty); set => SetValue(EnableAndroidTouchListeningProperty, value); }
        public bool IsClippedToBorder { get => (bool)GetValue(IsClippedToBorderProperty); set => SetValue(IsClippedToBorderProperty, value); }

        /// <summary>
        /// These events are raised only by NotifyAndroidTap and NotifyLongPress below. With no
        /// subscriber, the ?. invoke does nothing instead of throwing.
        /// </summary>
        public event Action AndroidTapped;
        public event Action LongPress;

        public void NotifyAndroidTap() => AndroidTapped?.Invoke();

        public void NotifyLongPress() => LongPress?.Invoke();
    }

    public enum ShapeType
    {
        Box,
        Circle,
        Oval,
        Triangle,
        CircleIndicator,
    }

    /// <summary>
    /// A shape that the platform draws: filled with Color, outlined with StrokeColor.
    /// </summary>
    public class ShapeView : BoxView
    {
        public static readonly BindableProperty ShapeTypeProperty = BindableProperty.Create(nameof(ShapeType), typeof(ShapeType), typeof(ShapeView), ShapeType.Box);
        public static readonly BindableProperty StrokeColorProperty = BindableProperty.Create(nameof(StrokeColor), typeof(Color), typeof(ShapeView), Color.Default);
        public static readonly BindableProperty StrokeWidthProperty = BindableProperty.Create(nameof(StrokeWidth), typeof(float), typeof(ShapeView), 1f);
        /// <summary>Where the triangle's apex lies along its base, from 0 to 1.</summary>
        public static readonly BindableProperty TrianglePositionProperty = BindableProperty.Create(nameof(TrianglePosition), typeof(float), typeof(ShapeView), 0.5f);
        public static readonly BindableProperty StrokeBackgroundProperty = BindableProperty.Create(nameof(StrokeBackground), typeof(Color), typeof(ShapeView), Color.Default);
        /// <summary>The share of a circle indicator's ring drawn in StrokeColor, from 0 to 100.</summary>
        public static readonly BindableProperty IndicatorPercentageProperty = BindableProperty.Create(nameof(IndicatorPercentage), typeof(float), typeof(ShapeView), 0f);
        public static readonly BindableProperty PaddingProperty = BindableProperty.Create(nameof(Padding), typeof(Thickness), typeof(ShapeView), default(Thickness));

        public ShapeType ShapeType { get => (ShapeType)GetValue(ShapeTypeProperty); set => SetValue(ShapeTypeProperty, value); }
        public Color StrokeColor { get => (Color)GetValue(StrokeColorProperty); set => SetValue(StrokeColorProperty, value); }
        public float StrokeWidth { get => (float)GetValue(StrokeWidthProperty); set => SetValue(StrokeWidthProperty, value); }
        public float TrianglePosition { get => (float)GetValue(TrianglePositionProperty); set => SetValue(TrianglePositionProperty, value); }
        public Color StrokeBackground { get => (Color)GetValue(StrokeBackgroundProperty); set => SetValue(StrokeBackgroundProperty, value); }
        public float IndicatorPercentage { get => (float)GetValue(IndicatorPercentageProperty); set => SetValue(IndicatorPercentageProperty, value); }
        public Thickness Padding { get => (Thickness)GetValue(PaddingProperty); set => SetValue(PaddingProperty, value); }
    }

    /// <summary>
    /// A button in a brand's colour: a logo (an icon key or an image) beside a text.
    /// </summary>
    public class BrandedButton : RoundedContentView
    {
        /// <summary>
        /// The icon label and the image start hidden. Each becomes visible only when LogoIcon or
        /// LogoImageSource is set to a non-null value, and both show at once if both are set.
        /// </summary>
        readonly TelralorIconLabel LogoIconLabel = new TelralorIconLabel { VerticalOptions = LayoutOptions.Center, IsVisible = false, TextColor = Color.White };
        readonly Image LogoImage = new Image { VerticalOptions = LayoutOptions.Center, IsVisible = false, WidthRequest = 24, HeightRequest = 24 };
        readonly Label TextLabel = new Label { VerticalOptions = LayoutOptions.Center, TextColor = Color.White };
        readonly StackLayout ContentLayout;

        public BrandedButton()
        {
            // These defaults are ordinary property values, so any later assignment by the caller
            // overrides them.
            CornerRadius = 5;
            Padding = new Thickness(10);
            // The children go icon first, then image, then text, with 10 units between each
            // visible pair.
            ContentLayout = new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.Center, Spacing = 10, Children = { LogoIconLabel, LogoImage, TextLabel } };
            Content = ContentLayout;
        }

        public string Text { get => TextLabel.Text; set => TextLabel.Text = value; }
        public Color TextColor { get => TextLabel.TextColor; set => TextLabel.TextColor = value; }
        /// <summary>
        /// The brand colour is the view's own background, so setting either one changes both.
        /// </summary>
        public Color BrandColor { get => BackgroundColor; set => BackgroundColor = value; }
        public Color LogoColor { get => LogoIconLabel.TextColor; set => LogoIconLabel.TextColor = value; }
        public double LogoFontSize { get => LogoIconLabel.FontSize; set => LogoIconLabel.FontSize = value; }
        public LayoutOptions ContentHorizontalAlignment { get => ContentLayout.HorizontalOptions; set => ContentLayout.HorizontalOptions = value; }

        public Thickness LogoMargin
        {
            get => LogoIconLabel.Margin;
            // The margin is written to both logo views, but the getter reads only the icon
            // label's. The two stay equal only while they are set through this property.
            set => LogoIconLabel.Margin = LogoImage.Margin = value;
        }

        public string LogoIcon
        {
            get => LogoIconLabel.Text;
            set
            {
                LogoIconLabel.Text = value;
                // Only null hides the icon, so an empty string keeps the label visible.
                LogoIconLabel.IsVisible = value != null;
            }
        }

        public ImageSource LogoImageSource
        {
            get => LogoImage.Source;
            set
            {
                LogoImage.Source = value;
                // A null source hides the image, so it takes no space in the row.
                LogoImage.IsVisible = value != null;
            }
        }
    }

    /// <summary>
    /// Lays its children out left to right in rows that wrap, each row aligned as
    /// ChildrenAlignment says.
    /// </summary>
    public class WrapLayout : Layout<View>
    {
        /// <summary>
        /// Each spacing or alignment property invalidates the layout when it changes, so the rows
        /// are recomputed with the new value.
        /// </summary>
        public static readonly BindableProperty ChildrenAlignmentProperty = BindableProperty.Create(nameof(ChildrenAlignment), typeof(LayoutAlignment), typeof(WrapLayout), LayoutAlignment.Start,
            propertyChanged: (b, o, n) => ((WrapLayout)b).InvalidateLayout());
        public static readonly BindableProperty HorizontalSpacingProperty = BindableProperty.Create(nameof(HorizontalSpacing), typeof(double), typeof(WrapLayout), 0.0,
            propertyChanged: (b, o, n) => ((WrapLayout)b).InvalidateLayout());
        public static readonly BindableProperty VerticalSpacingProperty = BindableProperty.Create(nameof(VerticalSpacing), typeof(double), typeof(WrapLayout), 0.0,
            propertyChanged: (b, o, n) => ((WrapLayout)b).InvalidateLayout());

        public LayoutAlignment ChildrenAlignment { get => (LayoutAlignment)GetValue(ChildrenAlignmentProperty); set => SetValue(ChildrenAlignmentProperty, value); }
        public double HorizontalSpacing { get => (double)GetValue(HorizontalSpacingProperty); set => SetValue(HorizontalSpacingProperty, value); }
        public double VerticalSpacing { get => (double)GetValue(VerticalSpacingProperty); set => SetValue(VerticalSpacingProperty, value); }

        /// <summary>
        /// The children's frames for the given width, row by row; the total size is in size.
        /// </summary>
        IEnumerable<Rectangle> Arrange(double width, out Size size)
        {
            var frames = new List<Rectangle>();
            var row = new List<(View View, Size Size)>();
            double y = 0, usedWidth = 0;

            // This local function closes over row, y and usedWidth. It places the pending row's
            // frames at height y, then moves y past the row and one VerticalSpacing.
            void FlushRow()
            {
                // An empty row is skipped. This also keeps Max from throwing on an empty sequence
                // at the final flush when no child is visible.
                if (row.Count == 0)
                    return;
                var rowWidth = row.Sum(c => c.Size.Width) + HorizontalSpacing * (row.Count - 1);
                var rowHeight = row.Max(c => c.Size.Height);
                // With an unbounded width there is nothing to align against, so every row starts
                // at 0. Otherwise Center splits the leftover space and End takes all of it: a
                // width of 100 and a row width of 90 give x = 5 for Center and 10 for End.
                var x = double.IsInfinity(width) ? 0 :
                    ChildrenAlignment == LayoutAlignment.Center ? (width - rowWidth) / 2 :
                    ChildrenAlignment == LayoutAlignment.End ? width - rowWidth : 0;
                foreach (var child in row)
                {
                    // Every child gets the full row height, so a shorter child's vertical
                    // placement inside the row is left to its own layout options.
                    frames.Add(new Rectangle(x, y, child.Size.Width, rowHeight));
                    x += child.Size.Width + HorizontalSpacing;
                }
                // The reported width is the widest row, not the width constraint.
                usedWidth = Math.Max(usedWidth, rowWidth);
                y += rowHeight + VerticalSpacing;
                row.Clear();
            }

            // Rows fill greedily, and rowSoFar holds the current row's width including spacing.
            // With width 100, spacing 10 and children 40, 40 and 30 wide, the second child needs
            // 40 + 10 + 40 = 90 and joins the row. The third needs 90 + 10 + 30 = 130, so it
            // starts a new row.
            double rowSoFar = 0;
            foreach (var child in Children.Where(c => c.IsVisible))
            {
                // Each child is measured against the full width and an unbounded height, margins
                // included, so its margin counts toward the space it takes.
                var request = child.Measure(width, double.PositiveInfinity, MeasureFlags.IncludeMargins).Request;
                var needed = row.Count == 0 ? request.Width : rowSoFar + HorizontalSpacing + request.Width;
                // A row is never flushed while empty, so a child wider than width still gets a row
                // of its own and overflows it.
                if (row.Count > 0 && needed > width)
                {
                    FlushRow();
                    needed = request.Width;
                }
                row.Add((child, request));
                rowSoFar = needed;
            }
            FlushRow();
            // The last flush added one VerticalSpacing too many, so it is taken off here. With no
            // visible child, y is 0 and Max keeps the height at 0 instead of a negative value.
            size = new Size(usedWidth, Math.Max(0, y - VerticalSpacing));
            return frames;
        }

        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
        {
            // Only the width constraint shapes the result. heightConstraint is not consulted, so
            // the request can be taller than it.
            Arrange(widthConstraint, out var size);
            return new SizeRequest(size);
        }

        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            // Arrange runs again with the final width, which can differ from the constraint used
            // when measuring. Its frames come in the same order as the visible children below,
            // because both filter Children on IsVisible, so index i pairs each frame with its
            // child.
            var frames = Arrange(width, out _).ToList();
            var visible = Children.Where(c => c.IsVisible).ToList();
            for (var i = 0; i < visible.Count; i++)
            {
                var frame = frames[i];
                // Frames are relative to the layout, so each one is shifted by the x and y origin
                // passed in.
                LayoutChildIntoBoundingRegion(visible[i], new Rectangle(x + frame.X, y + frame.Y, frame.Width, frame.Height));
            }
        }
    }

    /// <summary>
    /// A speech bubble of the bot. Without content of its own it shows its text in a label;
    /// a subclass with other content names its label in GetLabel.
    /// </summary>
    public class SimpleBotSpeechBubble : RoundedContentView, IBotSpeechBubble
    {
        readonly TelralorLabel TextLabel = new TelralorLabel { Margin = new Thickness(10, 8) };

        public SimpleBotSpeechBubble()
        {
            BackgroundColor = TelralorColors.BotSpeechBubbleBackground;
            CornerRadius = 15;
            HorizontalOptions = LayoutOptions.Start;
            TextLabel.TextColor = TelralorColors.StrongDarkTextColor;
            Content = TextLabel;
        }

        /// <summary>
        /// Subclasses with their own content override this, so SetText, SetTextOpacity and
        /// TextFadeTo reach their label instead of TextLabel.
        /// </summary>
        protected virtual TelralorLabel GetLabel() => TextLabel;

        public View GetView() => this;

        public void SetText(string s) => GetLabel().RenderableText = s;

        public void SetTextOpacity(double opacity) => GetLabel().Opacity = opacity;

        /// <summary>
        /// FadeTo's task is not awaited, so this method returns at once while the fade runs for the
        /// fast animation duration.
        /// </summary>
        public void TextFadeTo(double opacity) => GetLabel().FadeTo(opacity, Constants.FastAnimationDurationMillis);

        /// <summary>
        /// Listens for size changes of the content, or of the bubble itself when Content is null.
        /// </summary>
        public void RegisterContentChangedListener(EventHandler handler)
        {
            (Content ?? this).SizeChanged += handler;
        }
    }

    /// <summary>
    /// One turn of the bot: its bubbles one under the other.
    /// </summary>
    public class SimpleBotSpeechPanel : StackLayout
    {
        protected double AvailableWidth { get; }

        public SimpleBotSpeechPanel(double availableWidth)
        {
            AvailableWidth = availableWidth;
            Spacing = 4;
            HorizontalOptions = LayoutOptions.Start;
        }

        /// <summary>
        /// The base version returns an already completed task. The Task return type lets overrides
        /// do asynchronous work before they add the bubble.
        /// </summary>
        public virtual Task AddSpeech(string text, bool replay)
        {
            var bubble = new SimpleBotSpeechBubble();
            bubble.SetText(text);
            AddBubble(bubble, replay);
            return Task.CompletedTask;
        }

        /// <summary>
        /// A replayed bubble goes above the others, since history replays from the newest;
        /// a new one goes below, and its text fades in.
        /// </summary>
        protected void AddBubble(IBotSpeechBubble bubble, bool replay)
        {
            var view = bubble.GetView();
            if (replay)
            {
                Children.Insert(0, view);
            }
            else
            {
                // Opacity is set to 0 before the view is added, so the text never shows at full
                // opacity before the fade begins. The bubble's background appears at once.
                bubble.SetTextOpacity(0);
                Children.Add(view);
                bubble.TextFadeTo(1);
            }
        }
    }
}
