/*
 * Draws a ShapeView natively in pixels. Padding and stroke width, given in device-independent
 * units, are scaled by Density. The shape is then drawn in the padded rectangle according to
 * ShapeType, with the fill first and the stroke over it.
 */
using Android.Content;
using Android.Graphics;
using ValtaNor.Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace ValtaNor.Xamarin.Droid
{
	/// <summary>
	/// The native view of a ShapeView: draws its shape filled with Color and outlined with
	/// StrokeColor, inside its padding.
	/// </summary>
	public class Shape : Android.Views.View
	{
		private readonly float Density;

		public ShapeView ShapeView { get; set; }

		public Shape(float density, Context context) : base(context)
		{
			Density = density;
		}

		protected override void OnDraw(Canvas canvas)
		{
			base.OnDraw(canvas);
			// Nothing is drawn until ShapeView is set.
			if (ShapeView == null) return;

			var padding = ShapeView.Padding;
			// A StrokeWidth of 2 at Density 3 gives a 6-pixel stroke.
			var strokeWidth = ShapeView.StrokeWidth * Density;
			// The stroke is drawn centred on the outline, so half of it is kept inside the bounds.
			var rect = new RectF(
				(float)padding.Left * Density + strokeWidth / 2,
				(float)padding.Top * Density + strokeWidth / 2,
				Width - (float)padding.Right * Density - strokeWidth / 2,
				Height - (float)padding.Bottom * Density - strokeWidth / 2);

			using (var fill = new Paint { AntiAlias = true, Color = ShapeView.Color.ToAndroid() })
			using (var stroke = new Paint { AntiAlias = true, StrokeWidth = strokeWidth, Color = ShapeView.StrokeColor.ToAndroid() })
			{
				fill.SetStyle(Paint.Style.Fill);
				stroke.SetStyle(Paint.Style.Stroke);
				switch (ShapeView.ShapeType)
				{
					case ShapeType.Circle:
						// The smaller side sets the radius so the circle fits: a 100 by 60
						// rectangle gives radius 30, centred in it.
						var radius = System.Math.Min(rect.Right - rect.Left, rect.Bottom - rect.Top) / 2;
						var cx = (rect.Left + rect.Right) / 2;
						var cy = (rect.Top + rect.Bottom) / 2;
						canvas.DrawCircle(cx, cy, radius, fill);
						// A stroke width of zero skips the outline.
						if (strokeWidth > 0) canvas.DrawCircle(cx, cy, radius, stroke);
						break;
					case ShapeType.Oval:
						canvas.DrawOval(rect, fill);
						if (strokeWidth > 0) canvas.DrawOval(rect, stroke);
						break;
					case ShapeType.Triangle:
						// TrianglePosition is the apex's fraction of the width: 0.25 over a
						// rectangle from 0 to 100 puts the apex at 25.
						var apex = rect.Left + (rect.Right - rect.Left) * ShapeView.TrianglePosition;
						using (var path = new Path())
						{
							path.MoveTo(rect.Left, rect.Bottom);
							path.LineTo(apex, rect.Top);
							path.LineTo(rect.Right, rect.Bottom);
							path.Close();
							canvas.DrawPath(path, fill);
							if (strokeWidth > 0) canvas.DrawPath(path, stroke);
						}
						break;
					case ShapeType.CircleIndicator:
						// A ring in StrokeBackground, with IndicatorPercentage of it in StrokeColor.
						using (var background = new Paint { AntiAlias = true, StrokeWidth = strokeWidth, Color = ShapeView.StrokeBackground.ToAndroid() })
						{
							background.SetStyle(Paint.Style.Stroke);
							canvas.DrawArc(rect, 0, 360, false, background);
							// The indicator starts at -90 degrees, the top, and sweeps clockwise,
							// so 25 percent draws 90 degrees and ends at the right. This case
							// draws no fill.
							canvas.DrawArc(rect, -90, 360 * ShapeView.IndicatorPercentage / 100, false, stroke);
						}
						break;
					default:
						// Only the top-left corner radius is read, and it is used for all four
						// corners.
						var corner = (float)ShapeView.CornerRadius.TopLeft * Density;
						canvas.DrawRoundRect(rect, corner, corner, fill);
						if (strokeWidth > 0) canvas.DrawRoundRect(rect, corner, corner, stroke);
						break;
				}
			}
		}
	}
}
