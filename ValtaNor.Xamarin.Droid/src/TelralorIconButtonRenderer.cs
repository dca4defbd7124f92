/*
 * Draws a TelralorIconButton on Android as a single icon glyph. The element's IconKey is looked up
 * through Iconize, and the control shows that icon's character in its module's typeface. The
 * background is a rounded GradientDrawable built from the element's color and corner radius. Text
 * color comes from a state list with separate enabled and disabled colors. Native clicks are
 * forwarded to the element's SendCustomClicked. While the view is attached, any change to the
 * control's text re-applies the icon so the glyph is kept.
 */
using System;
using System.ComponentModel;
using Android.Content;
using Android.Graphics.Drawables;
using ValtaNor.Xamarin.Forms;
using Plugin.Iconize;
using Plugin.Iconize.Droid;
using Xamarin.Forms.Platform.Android;
using Color = Xamarin.Forms.Color;

namespace ValtaNor.Xamarin.Droid
{
	public class TelralorIconButtonRenderer : global::Xamarin.Forms.Platform.Android.AppCompat.ButtonRenderer
	{
		/// <summary>
		/// Index 0 matches enabled and index 1 matches disabled. UpdateTextColor supplies its
		/// colors in the same order.
		/// </summary>
		private static readonly int[][] ColorStates = {
			new[] {Android.Resource.Attribute.StateEnabled}, // enabled
            new[] {-Android.Resource.Attribute.StateEnabled} // disabled
        };

		/// <summary>
		/// Holds the native button's own disabled text color, which is used when DisabledTextColor
		/// is left at Color.Default. A value of zero means it has not been read yet.
		/// </summary>
		private int DefaultDisabledTextColor;

		public TelralorIconButtonRenderer(Context context) : base(context)
		{
		}

		protected override void OnElementChanged(ElementChangedEventArgs<global::Xamarin.Forms.Button> e)
		{
			base.OnElementChanged(e);

            if (Element == null) return;

			// This is read once, before UpdateTextColor replaces the control's text colors, so the
			// platform's disabled color is captured first.
			if (DefaultDisabledTextColor == 0) DefaultDisabledTextColor = Control.TextColors.GetColorForState(new[] {-Android.Resource.Attribute.StateEnabled}, Color.Default.ToAndroid());

			Control.Click += OnControlClick;
			// All-caps is turned off so the glyph character is shown exactly as set.
			Control.SetAllCaps(false);

			UpdateText();
			UpdateBackground();
			UpdateTextColor();
		}

		protected override void Dispose(bool disposing)
		{
			if (Control != null) Control.Click -= OnControlClick;
			base.Dispose(disposing);
		}

		protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			base.OnElementPropertyChanged(sender, e);
			if (e.PropertyName == TelralorIconButton.FontSizeProperty.PropertyName || e.PropertyName == TelralorIconButton.IconKeyProperty.PropertyName)
			{
				UpdateText();
			}
			else if (e.PropertyName == TelralorIconButton.BackgroundColorProperty.PropertyName || e.PropertyName == TelralorIconButton.CornerRadiusProperty.PropertyName)
			{
				UpdateBackground();
			}
			else if (e.PropertyName == TelralorIconButton.TextColorProperty.PropertyName || e.PropertyName == TelralorIconButton.DisabledTextColorProperty.PropertyName)
			{
				UpdateText();
				UpdateTextColor();
			}
		}

		protected override void OnAttachedToWindow()
		{
			base.OnAttachedToWindow();
			// The handler is subscribed only while the view is attached. UpdateText briefly
			// removes it and adds it back.
			Control.TextChanged += OnControlTextChanged;
		}

		protected override void OnDetachedFromWindow()
		{
			Control.TextChanged -= OnControlTextChanged;
			base.OnDetachedFromWindow();
		}

		private void OnControlClick(object sender, EventArgs e)
		{
			((TelralorIconButton) Element).SendCustomClicked(e);
		}

        void OnControlTextChanged(object sender, Android.Text.TextChangedEventArgs e)
		{
			// Any text written to the control from elsewhere is replaced by the icon character
			// again.
			UpdateText();
		}

		private void UpdateText()
		{
			// The handler is unsubscribed while Text is written. Otherwise setting Text would
			// raise TextChanged and call UpdateText recursively.
			Control.TextChanged -= OnControlTextChanged;
			var element = (TelralorIconButton) Element;
			var icon = Iconize.FindIconForKey(element.IconKey);
			// An unknown key leaves the current text and typeface as they are.
			if (icon != null)
			{
				Control.Text = string.Format("{0}", icon.Character);
				Control.Typeface = icon.FindModuleOf().ToTypeface(Context);
			}

			Control.TextChanged += OnControlTextChanged;
		}

		private void UpdateBackground()
		{
			var shape = new GradientDrawable();
            shape.SetColor((int)Element.BackgroundColor.ToAndroid());
			// CornerRadius is in device-independent units, and ToPixels scales it by the display
			// density.
			shape.SetCornerRadius(Context.ToPixels(Element.CornerRadius));
			Control.Background = shape;
			((Android.Views.ViewGroup) Control.Parent).SetBackgroundColor(Color.Transparent.ToAndroid());
		}

		private void UpdateTextColor()
		{
			var element = (TelralorIconButton) Element;
			Control.SetTextColor(new Android.Content.Res.ColorStateList(ColorStates, new[]
			{
				Element.TextColor.ToAndroid().ToArgb(),
				element.DisabledTextColor == Color.Default ? DefaultDisabledTextColor : element.DisabledTextColor.ToAndroid().ToArgb()
			}));
		}
	}
}
