/*
 * Measures the size a text would take by laying it out in a throwaway TextView built on the
 * application context, with the given font, pixel font size and maximum width. The returned Size
 * is in pixels.
 */
using System;
using Android.Content;
using Android.Text;
using Android.Widget;
using ValtaNor.Xamarin.Forms;

namespace ValtaNor.Xamarin.Droid
{
	public class TextRendering : ITextRendering
	{
		private readonly TextPaint Paint = new TextPaint();

		public global::Xamarin.Forms.Size MeasureTextSize(string text, double width, double fontSize, string fontName = null)
		{
			Context context = Android.App.Application.Context;
			var textView = new TextView(context);
			textView.Typeface = fontName == null ? Android.Graphics.Typeface.Default : Android.Graphics.Typeface.Create(fontName, Android.Graphics.TypefaceStyle.Normal);
			textView.SetText(text, TextView.BufferType.Normal);
			// The size unit is Px, so fontSize is treated as raw pixels and not as scaled sp.
			textView.SetTextSize(Android.Util.ComplexUnitType.Px, (float)fontSize);
			// The width is clamped to int.MaxValue before the cast, so an infinite or very large
			// width does not overflow. AtMost lets the text wrap at that width.
			var widthMeasureSpec = Android.Views.View.MeasureSpec.MakeMeasureSpec((int)Math.Min(width, int.MaxValue), Android.Views.MeasureSpecMode.AtMost);
			// An unspecified height lets the text take as many lines as it needs.
			var heightMeasureSpec = Android.Views.View.MeasureSpec.MakeMeasureSpec(0, Android.Views.MeasureSpecMode.Unspecified);
			textView.Measure(widthMeasureSpec, heightMeasureSpec);

			return new global::Xamarin.Forms.Size(textView.MeasuredWidth, textView.MeasuredHeight);
		}
	}
}
