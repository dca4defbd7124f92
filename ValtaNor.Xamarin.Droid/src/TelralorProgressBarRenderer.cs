/*
 * Colors and thickens a TelralorProgressBar on Android. The bar color is applied as a color filter
 * to both the indeterminate and the progress drawables. The height is reached by scaling the
 * native bar vertically rather than resizing it.
 */
using System.ComponentModel;
using Android.Content;
using Android.Graphics;
using ValtaNor.Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace ValtaNor.Xamarin.Droid
{
	public class TelralorProgressBarRenderer : ProgressBarRenderer
	{
		/// <summary>
		/// The height in dp that the native progress drawable is taken to have at scale 1;
		/// BarHeight is divided by it.
		/// </summary>
		private const int ProgressDrawableOriginalBarHeightDp = 2;

		public TelralorProgressBarRenderer(Context context) : base(context)
		{
		}

		protected override void OnElementChanged(ElementChangedEventArgs<global::Xamarin.Forms.ProgressBar> e)
		{
			base.OnElementChanged(e);
			if (Element == null) return;

			UpdateBarColor();
			UpdateBarHeight();
		}

		protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			base.OnElementPropertyChanged(sender, e);
			if (e.PropertyName == TelralorProgressBar.BarColorProperty.PropertyName)
			{
				UpdateBarColor();
			}
			else if (e.PropertyName == TelralorProgressBar.BarHeightProperty.PropertyName)
			{
				UpdateBarHeight();
			}
		}

		private void UpdateBarColor()
		{
			var element = Element as TelralorProgressBar;

            // SrcIn keeps each drawable's shape and replaces its color with BarColor.
            Control.IndeterminateDrawable.SetColorFilter(element.BarColor.ToAndroid(), PorterDuff.Mode.SrcIn);
            Control.ProgressDrawable.SetColorFilter(element.BarColor.ToAndroid(), PorterDuff.Mode.SrcIn);
        }

		private void UpdateBarHeight()
		{
			var element = Element as TelralorProgressBar;
			// For example, a BarHeight of 6 gives ScaleY = 6 / 2 = 3, so the bar is drawn three
			// times its native height.
			Control.ScaleY = (float) element.BarHeight / ProgressDrawableOriginalBarHeightDp;
		}
    }
}
