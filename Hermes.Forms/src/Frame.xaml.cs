/*
 * A Frame that can draw an outlined and selected state using elements from its XAML. The frame is
 * placed inside a StackLayout, which acts as an outline border. Setting IsOutlined paints the
 * frame black, enlarges that StackLayout, loads a per-frame image and sizes the foreground
 * overlay. Setting IsSelected only shows the overlay, and Hide hides it. IncludeInputInSelection
 * moves another frame into this frame's StackLayout and resizes the overlay so both frames share
 * one selection.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Hermes.Forms {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Frame : Xamarin.Forms.Frame {
        public static readonly BindableProperty IsOutlinedProperty = BindableProperty.Create(nameof(IsOutlined), typeof(bool), typeof(Frame), default(bool));
        public bool IsOutlined {
            get => (bool) GetValue(IsOutlinedProperty);
            // All outline work runs only when IsOutlined is set to true. Setting it to false
            // stores the value but leaves the frame's colour, sizes and image unchanged.
            set {
                SetValue(IsOutlinedProperty, value);
                if (value) {
                    // We are using a StackLayout parent to draw a 1.5px outline. 
                    BackgroundColor = Color.Black;
                    // Grows the parent by 3 in each dimension. The 1.5 on each side shows around
                    // the frame as the black border.
                    if (Parent is StackLayout parent) {
                        parent.WidthRequest = WidthRequest + 3;
                        parent.HeightRequest = HeightRequest + 3;
                    }
                    // Height is the laid-out size, so before the first layout this copies an unset
                    // value.
                    OutlineContainer.HeightRequest = Height;
                    OutlineContainer.Orientation = Orientation;

                    // Our StyleId is declared to be the filename
                    OutlineForeground.Source = ImageSource.FromFile($"{StyleId}_outlinedarea.png");

                    // IsSelected is read when IsOutlined is set, so it must be set first for the
                    // overlay to be sized here.
                    if (IsSelected) {
                        // For example, a WidthRequest of 100 gives 96, and a horizontal frame then
                        // gets an overlay 47 wide, which is half the space minus 1.
                        var fgContainerWidth = WidthRequest - 4;
                        var fgContainerHeight = HeightRequest - 4;

                        if (Orientation == StackOrientation.Horizontal) {
                            OutlineForeground.WidthRequest = fgContainerWidth / 2 - 1;
                            OutlineForeground.HeightRequest = fgContainerHeight;
                        } else {
                            OutlineForeground.WidthRequest = fgContainerWidth;
                            OutlineForeground.HeightRequest = fgContainerHeight / 2 - 1;
                        }
                    }
                }
            }
        }

        public static readonly BindableProperty IsSelectedProperty = BindableProperty.Create(nameof(IsSelected), typeof(bool), typeof(Frame), default(bool));
        public bool IsSelected {
            get => (bool) GetValue(IsSelectedProperty);
            set {
                SetValue(IsSelectedProperty, value);
                // Only shows the overlay. Setting false leaves it visible, so Hide must be called
                // to clear it.
                if (value) {
                    OutlineForeground.IsVisible = true;
                }
            }
        }

        public static readonly BindableProperty OrientationProperty = BindableProperty.Create(nameof(Orientation), typeof(StackOrientation), typeof(Frame), StackOrientation.Vertical);
        public StackOrientation Orientation {
            get => (StackOrientation) GetValue(OrientationProperty);
            set => SetValue(OrientationProperty, value);
        }

        public Frame() {
            InitializeComponent();
        }

        public void Hide() {
            OutlineForeground.IsVisible = false;
        }

        /// <summary>
        /// Does nothing unless both frames sit directly in StackLayouts.
        /// </summary>
        public void IncludeInputInSelection(Frame currentFrame) {
            if (currentFrame.Parent is StackLayout currentParent &&
                Parent is StackLayout parent) {
                // The size is read from the parent before the other frame is added to it, so it
                // reflects the outline container set up by IsOutlined.
                var containerWidth = parent.WidthRequest - 4;
                var containerHeight = parent.HeightRequest - 4;

                // cache prop for later reference
                WidthRequest = currentFrame.WidthRequest;
                HeightRequest = currentFrame.HeightRequest;

                // Resize
                var width = currentFrame.Width;
                var height = currentFrame.Height;
                // Pins currentFrame to its current laid-out size so it keeps that size inside the
                // new parent.
                currentFrame.WidthRequest = width;
                currentFrame.HeightRequest = height;

                // Move background
                currentParent.Children.Remove(currentFrame);
                parent.Children.Add(currentFrame);

                // Set Foreground
                OutlineForeground.IsVisible = true;
                if (Orientation == StackOrientation.Horizontal) {
                    OutlineForeground.WidthRequest = containerWidth / 2 - 1;
                    OutlineForeground.HeightRequest = containerHeight;
                } else {
                    OutlineForeground.WidthRequest = containerWidth;
                    OutlineForeground.HeightRequest = containerHeight / 2 - 1;
                }
            }
        }
    }
}
