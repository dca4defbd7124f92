/*
 * Hosts a ShapeView on Android through a native Shape view, which is built with the display
 * density and linked back to its element so it can read the shape's properties. A change to any
 * drawing property only invalidates the native view, which then redraws from the element's current
 * values.
 */
using System.ComponentModel;
using Android.Content;
using Android.Graphics;
using Android.Views;
using ValtaNor.Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace ValtaNor.Xamarin.Droid
{
	public class ShapeViewRenderer : global::Xamarin.Forms.Platform.Android.ViewRenderer<ShapeView, Shape>
	{
		public ShapeViewRenderer(Context context) : base(context)
		{
		}

		protected override void OnElementChanged(ElementChangedEventArgs<ShapeView> e)
		{
			base.OnElementChanged(e);

			if (Element == null) return;

			if (Control == null) SetNativeControl(new Shape(Resources.DisplayMetrics.Density, Context) {ShapeView = Element});
		}

		protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			base.OnElementPropertyChanged(sender, e);
			switch (e.PropertyName)
			{
				case nameof(ShapeView.ShapeType):
				case nameof(ShapeView.Color):
				case nameof(ShapeView.StrokeColor):
				case nameof(ShapeView.StrokeWidth):
				case nameof(ShapeView.CornerRadius):
				case nameof(ShapeView.TrianglePosition):
				case nameof(ShapeView.StrokeBackground):
				case nameof(ShapeView.IndicatorPercentage):
				case nameof(ShapeView.Padding):
					// Control can still be null here, and in that case nothing is redrawn.
					Control?.Invalidate();
					break;
			}
		}
	}
}
