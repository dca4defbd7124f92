/*
 * Draws a RoundedContentView on Android as a rounded rectangle background with an optional border,
 * and can clip children to that shape. OnElementChanged and the relevant property changes rebuild
 * the background drawables and the view padding through UpdateBackground. When
 * EnableAndroidTouchListening is set, touches go through a GestureDetectorCompat that uses this
 * renderer as its listener. Long presses and debounced single taps are reported back to the
 * element.
 */
using System;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Graphics.Drawables.Shapes;
using Android.Support.V4.View;
using Android.Views;
using ValtaNor.Xamarin.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Math = System.Math;

namespace ValtaNor.Xamarin.Droid
{
	/// <summary>   A rounded content view renderer. </summary>
	public class RoundedContentViewRenderer : VisualElementRenderer<RoundedContentView>, GestureDetector.IOnGestureListener
	{
		/// <summary>
		/// Time of the last accepted tap. It starts at DateTime.MinValue, so the first tap always
		/// passes the debounce in OnSingleTapUp.
		/// </summary>
		DateTime LastButtonClickTime;
        /// <summary>
        /// Created lazily the first time touch listening is enabled, then reused.
        /// </summary>
        GestureDetectorCompat GestureDetector;
        static readonly string LogTag = Core.Log.CreateLogTag(typeof(RoundedContentViewRenderer));
        /// <inheritdoc/>
        public RoundedContentViewRenderer(Context context) : base(context)
		{
		}

		/// <inheritdoc/>
		protected override void OnElementChanged(ElementChangedEventArgs<RoundedContentView> e)
		{
			base.OnElementChanged(e);

			if (this.Element == null) { return; }

            // Forces the view to be long-clickable; the handler attached here only writes a debug
            // log.
            if(LongClickable == false)
            {
                LongClickable = true;
                LongClick += (sender, ev) =>
                {
                    Core.Log.Debug(LogTag, "LongClick is fired! Xamarin fixed their bug");
                };
            }

			UpdateBackground();
			UpdateTouchListening();
		}

		/// <inheritdoc/>
		protected override void OnElementPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			base.OnElementPropertyChanged(sender, e);
			switch (e.PropertyName)
			{
				case nameof(global::Xamarin.Forms.Layout.Width):
				case nameof(global::Xamarin.Forms.Layout.Height):
				case nameof(global::Xamarin.Forms.Layout.Padding):
				case nameof(Layout.BackgroundColor):
				case nameof(RoundedContentView.CornerRadius):
				case nameof(RoundedContentView.RoundedCorners):
				case nameof(RoundedContentView.Stroke):
				case nameof(RoundedContentView.StrokeThickness):
					UpdateBackground(); break;
				case nameof(RoundedContentView.EnableAndroidTouchListening):
					UpdateTouchListening(); break;
			}
		}

		/// <inheritdoc/>
		protected override void Dispose(bool disposing)
		{
			Touch -= OnTouch;
			base.Dispose(disposing);
		}

		/// <inheritdoc/>
		protected override void DispatchDraw(Canvas canvas)
		{
			// The clip rectangle excludes the padding. Its corner radius is reduced by the
			// thickest padding side, so the inner curve follows the outer one. For example,
			// CornerRadius 10 with a thickest padding of 4 clips with a 6 dp radius, converted to
			// pixels.
			if (Element.IsClippedToBorder)
			{
				canvas.Save();
				var path = new Path();
				var bounds = new RectF(
					ViewGroup.PaddingLeft,
					ViewGroup.PaddingTop,
					Width - ViewGroup.PaddingRight,
					Height - ViewGroup.PaddingBottom);
				var cornerRadius = Context.ToPixels(Element.CornerRadius - Element.Padding.ThickestSide());
				path.AddRoundRect(bounds, cornerRadius, cornerRadius, Path.Direction.Cw);
				canvas.ClipPath(path);
				base.DispatchDraw(canvas);
				canvas.Restore();
			}
			else
			{
				base.DispatchDraw(canvas);
			}
		}

		/// <summary>   Updates the background shapes. </summary>
		void UpdateBackground()
		{
			var context = ViewGroup.Context;
			var backgroundColor = Element.BackgroundColor.ToAndroid();
			var cornerRadius = context.ToPixels(Element.CornerRadius);
			// RoundRectShape takes eight radii as x/y pairs in the order upper-left, upper-right,
			// lower-right, lower-left. Each corner flag fills both values of its pair, or leaves
			// them 0 for a square corner.
			var cornerRadii = new[] {
				Element.RoundedCorners.HasFlag(RoundedCorners.UpperLeft) ? cornerRadius : 0,
				Element.RoundedCorners.HasFlag(RoundedCorners.UpperLeft) ? cornerRadius : 0,
				Element.RoundedCorners.HasFlag(RoundedCorners.UpperRight) ? cornerRadius : 0,
				Element.RoundedCorners.HasFlag(RoundedCorners.UpperRight) ? cornerRadius : 0,
				Element.RoundedCorners.HasFlag(RoundedCorners.LowerRight) ? cornerRadius : 0,
				Element.RoundedCorners.HasFlag(RoundedCorners.LowerRight) ? cornerRadius : 0,
				Element.RoundedCorners.HasFlag(RoundedCorners.LowerLeft) ? cornerRadius : 0,
				Element.RoundedCorners.HasFlag(RoundedCorners.LowerLeft) ? cornerRadius : 0,
			};
			var strokeThickness = Element.StrokeThickness;
			ShapeDrawable border = null;
			var strokeThickest = strokeThickness.ThickestSide();
			// A border is built only if some side has a positive thickness, and its stroke width
			// uses the thickest side for all four sides.
			if (strokeThickest > 0)
			{
				border = new ShapeDrawable(new RoundRectShape(cornerRadii, null, null));
				border.Paint.Color = Element.Stroke.ToAndroid();
				border.Paint.SetStyle(Paint.Style.Stroke);
				border.Paint.StrokeWidth = context.ToPixels(strokeThickest);
			}
			var background = new ShapeDrawable(new RoundRectShape(cornerRadii, null, null));
			background.Paint.Color = backgroundColor;
			// The intrinsic size takes the element's Width and Height truncated to int, with no
			// ToPixels conversion.
			background.SetIntrinsicWidth((int)Element.Width);
			background.SetIntrinsicHeight((int)Element.Height);

			if (border != null)
			{
				// Android strokes are centered on the shape outline, so both layers are inset by
				// half of each side's thickness. For example, a 2 dp stroke at density 3 is 6 px,
				// which gives a 3 px inset.
				var layer = new LayerDrawable(new Drawable[] { background, border });
				layer.SetLayerInset(0,
					(int)Math.Round(context.ToPixels(strokeThickness.Left) / 2), (int)Math.Round(context.ToPixels(strokeThickness.Top) / 2),
					(int)Math.Round(context.ToPixels(strokeThickness.Right) / 2), (int)Math.Round(context.ToPixels(strokeThickness.Bottom) / 2));
				layer.SetLayerInset(1,
					(int)Math.Round(context.ToPixels(strokeThickness.Left) / 2), (int)Math.Round(context.ToPixels(strokeThickness.Top) / 2),
					(int)Math.Round(context.ToPixels(strokeThickness.Right) / 2), (int)Math.Round(context.ToPixels(strokeThickness.Bottom) / 2));
				ViewGroup.SetBackground(layer);
			}
			else
			{
				ViewGroup.SetBackground(background);
			}
			// The padding adds the stroke to the element padding so content sits inside the
			// border. For example, a left stroke of 1 and a padding of 8 at density 2 gives 18 px.
			ViewGroup.SetPadding(
				(int)Math.Round(context.ToPixels(strokeThickness.Left + Element.Padding.Left)),
				(int)Math.Round(context.ToPixels(strokeThickness.Top + Element.Padding.Top)),
				(int)Math.Round(context.ToPixels(strokeThickness.Right + Element.Padding.Right)),
				(int)Math.Round(context.ToPixels(strokeThickness.Bottom + Element.Padding.Bottom)));
		}

		/// <summary>   Updates the custom touch listener capabilities. </summary>
		void UpdateTouchListening()
		{
			// The handler is always detached first, so repeated calls never subscribe twice, and
			// disabling the feature leaves it detached.
			Touch -= OnTouch;
			if (Element.EnableAndroidTouchListening)
			{
				if (GestureDetector == null)
				{
					GestureDetector = new GestureDetectorCompat(Context, this);
				}
				Touch += OnTouch;
			}
		}

		void OnTouch(object sender, TouchEventArgs e)
		{
			GestureDetector.OnTouchEvent(e.Event);
		}

		public bool OnDown(MotionEvent e) => false;

		public bool OnFling(MotionEvent e1, MotionEvent e2, float velocityX, float velocityY) => false;

		public void OnLongPress(MotionEvent e)
		{
			Element.NotifyLongPress();
		}

		public bool OnScroll(MotionEvent e1, MotionEvent e2, float distanceX, float distanceY) => false;

		public void OnShowPress(MotionEvent e) {}

		public bool OnSingleTapUp(MotionEvent e)
		{
			// Taps that come within MinimumDelayBetweenClickMillis of the last accepted tap are
			// dropped. Only accepted taps update LastButtonClickTime, so the window counts from
			// the last tap that got through.
			if((DateTime.Now - LastButtonClickTime).TotalMilliseconds < Core.Constants.MinimumDelayBetweenClickMillis)
			{
				return false;
			}
			LastButtonClickTime = DateTime.Now;
			Element.NotifyAndroidTap();
			return true;
		}
	}
}
