/*
 * Draws a cached image cropped to a circle centred in the view, with a fill colour behind it and
 * an optional border ring on its edge. DrawChild rebuilds the circle on every draw, using the
 * element's border thickness, fill colour and border colour. A change to any of these three
 * properties invalidates the view so that the new values are drawn. If any drawing step throws,
 * the child is drawn again by the base renderer without the circle.
 */
using Android.Content;
using AColor = Android.Graphics.Color;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using System;
using FFImageLoading.Forms;
using Android.Runtime;
using FFImageLoading.Forms.Platform;
using global::Android.Graphics;
using ValtaNor.Xamarin.Forms;
using Android.OS;

namespace ValtaNor.Xamarin.Droid
{
    /// <summary>
    /// Preserve with AllMembers keeps the Xamarin linker from removing members of this renderer.
    /// </summary>
    [Android.Runtime.Preserve(AllMembers = true)]
    public class TelralorCircleImageRenderer : CachedImageRenderer
    {
        public TelralorCircleImageRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<CachedImage> e)
        {
            base.OnElementChanged(e);

            // This runs only when the renderer is first attached, not when it moves to another
            // element.
            if (e.OldElement == null)
            {
				if ((int)Build.VERSION.SdkInt < 21)
				{
                    // Do not crash on Android Lollipop
                    // 'ArgumentException: Canvas: trying to use a recording canvas for an unsupported API level'
                    // http://stackoverflow.com/questions/27445232/canvascliprect-illegalargumentexception-on-lollipop
                    this.SetLayerType(global::Android.Views.LayerType.Software, null);
				}
                
            }
        }

        protected override void OnElementPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            // DrawChild reads these values only while drawing, so a change takes effect only after
            // the view is invalidated.
            if (e.PropertyName == TelralorCircleImage.BorderColorProperty.PropertyName ||
                e.PropertyName == TelralorCircleImage.BorderThicknessProperty.PropertyName ||
                e.PropertyName == TelralorCircleImage.FillColorProperty.PropertyName)
            {
                this.Invalidate();
            }
        }

        protected override bool DrawChild(Canvas canvas, global::Android.Views.View child, long drawingTime)
        {
            try
            {
                // The radius comes from the shorter side, so the circle fits the view. For
                // example, a 100 by 80 view gives 40.
                float radius = Math.Min(this.Width, this.Height) / 2f;

                // http://stackoverflow.com/questions/4891985/android-canvas-how-to-crop-a-circular-portion
                float strokeWidth = 0f;
                float borderThickness = ((TelralorCircleImage)this.Element).BorderThickness;
                if (borderThickness > 0f)
                {
                    float density = this.Context.Resources.DisplayMetrics.Density;
                    // The thickness is converted to pixels and rounded up. For example, thickness
                    // 2 at density 3 gives ceiling(6.5) = 7, and the radius then drops by 3.5,
                    // from 40 to 36.5. The stroke is centred on the circle, so this keeps its
                    // outer half inside the view.
                    strokeWidth = (float)Math.Ceiling(borderThickness * density + 0.5f);
                    radius -= strokeWidth / 2f;
                }

                Path path = new Path();
                path.AddCircle(this.Width / 2f, this.Height / 2f, radius, Path.Direction.Ccw);

                canvas.Save();
                // The clip limits both the fill and the child image to the circle.
                canvas.ClipPath(path);

                var circlePaint = new Paint { AntiAlias = true };
                circlePaint.SetStyle(Paint.Style.Fill);
                // The fill is drawn before the child, so it shows through transparent parts of the
                // image.
                circlePaint.Color = ((TelralorCircleImage)this.Element).FillColor.ToAndroid();
                canvas.DrawPath(path, circlePaint);
                circlePaint.Dispose();

                // Draw image natively in rounded rectangle
                bool result = base.DrawChild(canvas, child, drawingTime);

                path.Dispose();

                // The clip is removed before the border is drawn, because the outer half of the
                // stroke lies outside the circle and would otherwise be cut off.
                canvas.Restore();

                // https://forums.xamarin.com/discussion/2006/draw-a-circle-on-native-canvas
                path = new Path();
                path.AddCircle(this.Width / 2f, this.Height / 2f, radius, Path.Direction.Ccw);

                // border
                if (strokeWidth > 0f)
                {
                    var borderPaint = new Paint { AntiAlias = true, StrokeWidth = strokeWidth };
                    borderPaint.SetStyle(Paint.Style.Stroke);
                    borderPaint.Color = ((TelralorCircleImage)this.Element).BorderColor.ToAndroid();
                    canvas.DrawPath(path, borderPaint);
                    borderPaint.Dispose();
                }

                path.Dispose();

                return result;
            }
            catch (Exception)
            {
            }

            return base.DrawChild(canvas, child, drawingTime);
        }
    }
}
